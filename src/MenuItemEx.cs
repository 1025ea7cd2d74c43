using System.Windows.Input;

namespace ProgramPicker
{
    public enum MenuItemType { AddEditPageTitle, ClearPageTitle, PinFromNormalMode, PinFile, MoveApp, RemoveApp, Expand, Collapse }

    /// <summary>
    /// One line of a tile's menu: the key that runs it and its text, which the menu shows.
    /// </summary>
    public class MenuItemEx
    {
        public Key FKey { get; private set; }
        public string Text { get; private set; }
        public MenuItemType MenuItemType { get; private set; }

        public MenuItemEx(Key fKey, string text, MenuItemType type)
        {
            FKey = fKey;
            Text = text;
            MenuItemType = type;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
