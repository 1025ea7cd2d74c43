using Efk.Common.Wpf;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows.Input;

namespace ProgramPicker
{
    /// <summary>
    /// The settings window's values, taken from the saved settings; SaveAndExitCommand writes them
    /// back and saves them.
    /// </summary>
    public class SettingsViewModel : NotifyPropertyChangedBase
    {
        public TileOrder TileOrder { get; set; }
        public TilePerRow TilePerRow { get; set; }
        public LaunchKey LaunchKey { get; set; }
        public SwitcherDelay SwitcherDelay { get; set; }
        public MinimiseOption MinimiseOption { get; set; }

        public ICommand SaveAndExitCommand { get; private set; }

        public event EventHandler Closed;

        public SettingsViewModel()
        {
            Settings settings = Settings.getInstance();
            TileOrder = settings.TileOrder;
            TilePerRow = settings.TilePerRow;
            LaunchKey = settings.LaunchKey;
            SwitcherDelay = settings.SwitcherDelay;
            MinimiseOption = settings.MinimiseOption;

            SaveAndExitCommand = new RelayCommand(SaveAndExit);
        }

        private void SaveAndExit()
        {
            Settings settings = Settings.getInstance();
            settings.UpdateSettings(TileOrder, TilePerRow, settings.Mode, LaunchKey, SwitcherDelay, MinimiseOption);
            Settings.Save();
            OnClosed();
        }

        protected virtual void OnClosed()
        {
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }
    }
}
