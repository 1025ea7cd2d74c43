using System;
using System.IO;
using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class LicenseTests : ProgramPickerTestBase
    {
        public LicenseTests()
        {
            File.Delete(Path.Combine(AppData, "ProgramPicker", "License.xml"));
        }

        [Fact]
        public void AFirstRunOffersTheTrialAndIsNotValid()
        {
            using (var license = new License())
            {
                Assert.True(license.FirstTime);
                Assert.False(license.IsValid);
                Assert.False(license.IsValidEvaluation);
                Assert.Equal((short)90, license.TrialDays);
            }
        }

        [Fact]
        public void AStartedTrialIsAValidEvaluationForTheNextStart()
        {
            using (var license = new License())
                license.StartTrial();

            using (var license = new License())
            {
                Assert.False(license.FirstTime);
                Assert.True(license.IsValidEvaluation);
                Assert.False(license.IsValid);
                Assert.Equal((short)90, license.TrialDays);
            }
        }

        [Fact]
        public void ATrialStarted91DaysAgoHasRunOut()
        {
            using (var license = new License())
                license.StartTrial();
            var state = OptionFile<LicenseState>.Load("License");
            state.Value.TrialStart = DateTime.Today.AddDays(-91);
            state.Save();

            using (var license = new License())
            {
                Assert.False(license.IsValidEvaluation);
                Assert.Equal((short)0, license.TrialDays);

                // Starting it again doesn't give the days back.
                license.StartTrial();
                Assert.False(license.IsValidEvaluation);
            }
        }

        [Fact]
        public void ActivateRefusesAKeyWithAMessage()
        {
            using (var license = new License())
            {
                string message;
                Assert.False(license.Activate("AAAA-BBBB-CCCC-DDDD", out message));
                Assert.False(string.IsNullOrEmpty(message));
                Assert.False(license.IsValid);
            }

            using (var license = new License())
            {
                Assert.False(license.IsValid);
                Assert.True(license.FirstTime);
            }
        }
    }
}
