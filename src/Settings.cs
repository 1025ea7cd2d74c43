/*
 * Holds the user's display and launch options in one shared instance loaded from the option file
 * "settings". The constructor gives each option its default value. UpdateSettings replaces the six
 * main options together and raises Changed but does not save, so the caller must call Save.
 * UpdateLaunchMode both raises Changed and saves, and only when the value really changes.
 */
using Efk.Common.Wpf;
using System;

namespace ProgramPicker
{
    public class Settings
    {
        /// <summary>
        /// Loaded lazily by getInstance; Save checks it for null, so saving before any load does
        /// nothing.
        /// </summary>
        static OptionFile<Settings> settingsWrapper;

        public TileOrder TileOrder { get; set; }
        public TilePerRow TilePerRow { get; set; }
        public Mode Mode { get; set; }

        public SwitcherDelay SwitcherDelay { get; set; }
        public LaunchKey LaunchKey { get; set; }
        public bool IsLaunchMode { get; set; }
        public MinimiseOption MinimiseOption { get; set; }
        /// <summary>
        /// Defaults: Alt-Tab order, four tiles per row, basic mode, AltGr launch key, half-second
        /// switcher delay, taskbar minimising, launch mode off.
        /// </summary>
        public Settings()
        {
            TileOrder = TileOrder.AltTab;
            TilePerRow = TilePerRow.Tiles4;
            Mode = Mode.Basic;
            LaunchKey = LaunchKey.AltGr;
            SwitcherDelay = SwitcherDelay.HalfSec;
            IsLaunchMode = false;
            MinimiseOption = MinimiseOption.TaskBar;
        }

        public event EventHandler Changed;

        /// <summary>
        /// Raises Changed even if every value is the same as before, and leaves the file unsaved.
        /// </summary>
        public void UpdateSettings(TileOrder order, TilePerRow row, Mode mode, LaunchKey launchKeys, SwitcherDelay switcherDelay, MinimiseOption minimiseOption)
        {
            TileOrder = order;
            TilePerRow = row;
            Mode = mode;
            LaunchKey = launchKeys;
            SwitcherDelay = switcherDelay;
            MinimiseOption = minimiseOption;
            OnChanged();
        }

        public void UpdateLaunchMode(bool isLaunchMode)
        {
            // Toggling to the current value is a no-op: no event and no write.
            if (IsLaunchMode != isLaunchMode)
            {
                IsLaunchMode = isLaunchMode;
                OnChanged();
                Save();
            }
        }

        /// <summary>
        /// Loads on first call and returns the same instance on every later call.
        /// </summary>
        public static Settings getInstance()
        {
            if (settingsWrapper == null)
                settingsWrapper = OptionFile<Settings>.Load("settings");
            return settingsWrapper.Value;
        }

        public static void Save()
        {
            if (settingsWrapper != null)
                settingsWrapper.Save();

        }
        /// <summary>
        /// Unlike the launcher and page stores, raising Changed here never saves by itself.
        /// </summary>
        protected virtual void OnChanged()
        {
            if(Changed != null)
                Changed(this, EventArgs.Empty);
        }


    }
}
