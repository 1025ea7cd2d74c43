using Efk.Common.Wpf;
using LogicNP.CryptoLicensing;
using System;

namespace ProgramPicker
{
    /// <summary>
    /// What License keeps in its option file.
    /// </summary>
    public class LicenseState
    {
        public string LicenseKey { get; set; }
        public DateTime? TrialStart { get; set; }
    }

    /// <summary>
    /// The licence key and the 90-day trial. Only a key the validator accepts, or a trial with
    /// days left, lets the program run.
    /// </summary>
    public class License : IDisposable
    {
        private const int TrialLength = 90;

        private OptionFile<LicenseState> stateFile;
        // The validator's view of the stored key; null when no key is stored.
        private CryptoLicense storedLicense;

        public License()
        {
            stateFile = OptionFile<LicenseState>.Load("License");
            if (!String.IsNullOrEmpty(stateFile.Value.LicenseKey))
                storedLicense = new CryptoLicense(stateFile.Value.LicenseKey);
        }

        public bool IsValid
        {
            get
            {
                return storedLicense != null && storedLicense.Status == LicenseStatus.Valid;
            }
        }

        public bool IsOtherProductLicense
        {
            get
            {
                return storedLicense != null && storedLicense.Status == LicenseStatus.OtherProduct;
            }
        }

        public bool FirstTime
        {
            get
            {
                return stateFile.Value.TrialStart == null && String.IsNullOrEmpty(stateFile.Value.LicenseKey);
            }
        }

        public bool IsValidEvaluation
        {
            get
            {
                return stateFile.Value.TrialStart != null && TrialDaysLeft() > 0;
            }
        }

        /// <summary>
        /// Days left of the trial: 90 before it starts, 0 once it has run out; null while IsValid.
        /// </summary>
        public short? TrialDays
        {
            get
            {
                if (IsValid)
                    return null;
                return (short)TrialDaysLeft();
            }
        }

        /// <summary>
        /// Records today as the trial's start, the first time only.
        /// </summary>
        public void StartTrial()
        {
            if (stateFile.Value.TrialStart == null)
            {
                stateFile.Value.TrialStart = DateTime.Today;
                stateFile.Save();
            }
        }

        /// <summary>
        /// Asks the validator about the key; only an accepted key is stored.
        /// </summary>
        public bool Activate(string key, out string message)
        {
            CryptoLicense candidate = new CryptoLicense(key);
            if (candidate.Status == LicenseStatus.Valid)
            {
                stateFile.Value.LicenseKey = key;
                stateFile.Save();
                if (storedLicense != null)
                    storedLicense.Dispose();
                storedLicense = candidate;
                message = "";
                return true;
            }
            message = candidate.StatusMessage;
            candidate.Dispose();
            return false;
        }

        public void Dispose()
        {
            if (storedLicense != null)
            {
                storedLicense.Dispose();
                storedLicense = null;
            }
        }

        private int TrialDaysLeft()
        {
            DateTime? start = stateFile.Value.TrialStart;
            if (start == null)
                return TrialLength;
            int daysUsed = (DateTime.Today - start.Value.Date).Days;
            // A start later than today was not written by StartTrial: the trial counts as run out.
            if (daysUsed < 0)
                return 0;
            return Math.Max(0, TrialLength - daysUsed);
        }
    }
}
