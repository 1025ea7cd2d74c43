using System.IO;
using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class SettingsTests : ProgramPickerTestBase
    {
        [Fact]
        public void AFirstRunWithoutASettingsFileHasTheDefaults()
        {
            File.Delete(Path.Combine(AppData, "ProgramPicker", "settings.xml"));

            var settings = OptionFile<Settings>.Load("settings").Value;

            Assert.Equal(TileOrder.AltTab, settings.TileOrder);
            Assert.Equal(TilePerRow.Tiles4, settings.TilePerRow);
            Assert.Equal(LaunchKey.AltGr, settings.LaunchKey);
            Assert.Equal(SwitcherDelay.HalfSec, settings.SwitcherDelay);
            Assert.Equal(MinimiseOption.TaskBar, settings.MinimiseOption);
            Assert.False(settings.IsLaunchMode);
        }

        [Fact]
        public void UpdatedSettingsAreReadBackAfterSave()
        {
            var settings = Settings.getInstance();
            int changed = 0;
            settings.Changed += (s, e) => changed++;

            settings.UpdateSettings(TileOrder.LaunchOrder, TilePerRow.Tiles48, Mode.Basic, LaunchKey.ScrollLock, SwitcherDelay.OneSec, MinimiseOption.SystemTray);

            Assert.Equal(1, changed);
            Assert.Equal(TileOrder.AltTab, OptionFile<Settings>.Load("settings").Value.TileOrder);

            Settings.Save();

            var stored = OptionFile<Settings>.Load("settings").Value;
            Assert.Equal(TileOrder.LaunchOrder, stored.TileOrder);
            Assert.Equal(TilePerRow.Tiles48, stored.TilePerRow);
            Assert.Equal(LaunchKey.ScrollLock, stored.LaunchKey);
            Assert.Equal(SwitcherDelay.OneSec, stored.SwitcherDelay);
            Assert.Equal(MinimiseOption.SystemTray, stored.MinimiseOption);
        }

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
