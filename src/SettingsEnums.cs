namespace ProgramPicker
{
    public enum TileOrder { AltTab, LaunchOrder }

    public enum TilePerRow { Tiles4 = 0, Tiles48 }

    public enum Mode { Basic }

    public enum SwitcherDelay { HalfSec, ThreeQuartersSec, OneSec, OneHalfSecs }

    public enum LaunchKey { AltGr, Apostrophe, AltTabOnly, PauseBreak, Tilda, PrtSc, ScrollLock }

    public enum MinimiseOption { TaskBar, SystemTray }
}
