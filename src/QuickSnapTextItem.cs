/*
 * Represents a titled list item with an optional icon and a bound keyboard key. FKey turns that
 * key into display text. Setting Title raises PropertyChanged only when the value actually
 * changes. The key is set through the constructor or SetKey, and neither it nor Icon raises any
 * notification.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ProgramPicker
{
    public class QuickSnapTextItem : QuickSnapItem
    {
        private string title;

        private Key key = Key.None;

        public override Key Key
        {
            get
            {
                return this.key;
            }
        }

        public override string FKey
        {
            get
            {
                // Comma, period and Oem2 show their shifted symbols, and either shift key shows
                // "SHIFT". Any other key falls back to its enum name, so Key.A shows "A".
                if (key == Key.OemComma)
                    return "<";
                else if (key == Key.OemPeriod)
                    return ">";
                else if (key == Key.Oem2)
                    return "?";
                else if (key == Key.RightShift || key == Key.LeftShift)
                    return "SHIFT";
                else
                    return Key.ToString();
            }
        }

        public bool IsEnabled { get; set; }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                // Assigning the same title again sends no change event.
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Title"));
                }
            }
        }

        public BitmapSource Icon { get; set; }

        /// <summary>
        /// Computed from Icon on every read, and never announced as a property change.
        /// </summary>
        public bool HasIcon
        {
            get
            {
                return Icon != null;
            }
        }

        public QuickSnapTextItem()
        {
        }

        public QuickSnapTextItem(string title, Key key)
        {
            this.Title = title;
            this.key = key;
        }

        /// <summary>
        /// Unlike Title, this change raises no PropertyChanged.
        /// </summary>
        public void SetKey(Key key)
        {
            this.key = key;
        }
    }
}
