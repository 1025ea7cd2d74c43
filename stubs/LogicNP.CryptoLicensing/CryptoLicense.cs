// Stand-in for the LogicNP.CryptoLicensing licence-validation library. It refuses every key,
// always: Status is NotValid for any key, and no key counts as another product's. With it the
// program's only way in is the trial.
using System;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        NotValid,
        OtherProduct,
    }

    /// <summary>
    /// One licence key and the validator's answer about it.
    /// </summary>
    public class CryptoLicense : IDisposable
    {
        public CryptoLicense(string licenseCode)
        {
            // The stand-in has nothing to check the key against, so it does not keep it.
        }

        public LicenseStatus Status
        {
            get
            {
                // The stand-in knows no keys at all.
                return LicenseStatus.NotValid;
            }
        }

        public string StatusMessage
        {
            get
            {
                return "The licence key is not valid.";
            }
        }

        public void Dispose()
        {
        }
    }
}
