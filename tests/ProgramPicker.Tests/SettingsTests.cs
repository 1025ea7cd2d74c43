using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class SettingsTests : ProgramPickerTestBase
    {
        [Fact]
        public void LaunchModeIsWrittenAndAnnouncedOnlyWhenItChanges()
        {
            var settings = Settings.getInstance();
            int changed = 0;
            settings.Changed += (s, e) => changed++;

            settings.UpdateLaunchMode(!settings.IsLaunchMode);
            bool mode = settings.IsLaunchMode;
            Assert.Equal(1, changed);
            Assert.Equal(mode, OptionFile<Settings>.Load("settings").Value.IsLaunchMode);

            settings.UpdateLaunchMode(mode);
            Assert.Equal(1, changed);
        }

        [Fact]
        public void TheSettingsWindowsSaveAndCloseStoresItsValues()
        {
            var viewModel = new SettingsViewModel();
            bool closed = false;
            viewModel.Closed += (s, e) => closed = true;
            viewModel.LaunchKey = LaunchKey.PauseBreak;

            viewModel.SaveAndExitCommand.Execute(null);

            Assert.True(closed);
            Assert.Equal(LaunchKey.PauseBreak, Settings.getInstance().LaunchKey);
            Assert.Equal(LaunchKey.PauseBreak, OptionFile<Settings>.Load("settings").Value.LaunchKey);
        }
    }
}
