using System;
using System.Windows;
using System.Windows.Controls;

namespace ProgramPicker
{
    /// <summary>
    /// A button showing a key, a setting's name and its enum value. A click or ToggleNext() moves
    /// Value to the next member of its enum, wrapping round to the first.
    /// </summary>
    public class SettingToggle : Button
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(SettingToggle),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty KeyNameProperty = DependencyProperty.Register(
            "KeyName", typeof(string), typeof(SettingToggle), new PropertyMetadata("", OnTextChanged));

        public static readonly DependencyProperty SettingNameProperty = DependencyProperty.Register(
            "SettingName", typeof(string), typeof(SettingToggle), new PropertyMetadata("", OnTextChanged));

        /// <summary>
        /// Display names of the enum's members in declaration order, separated by '|'; a member
        /// without one shows its enum name.
        /// </summary>
        public static readonly DependencyProperty ValueNamesProperty = DependencyProperty.Register(
            "ValueNames", typeof(string), typeof(SettingToggle), new PropertyMetadata("", OnTextChanged));

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string KeyName
        {
            get { return (string)GetValue(KeyNameProperty); }
            set { SetValue(KeyNameProperty, value); }
        }

        public string SettingName
        {
            get { return (string)GetValue(SettingNameProperty); }
            set { SetValue(SettingNameProperty, value); }
        }

        public string ValueNames
        {
            get { return (string)GetValue(ValueNamesProperty); }
            set { SetValue(ValueNamesProperty, value); }
        }

        private readonly TextBlock keyText = new TextBlock { FontWeight = FontWeights.Bold, Width = 40 };
        private readonly TextBlock nameText = new TextBlock { Width = 180 };
        private readonly TextBlock valueText = new TextBlock { FontWeight = FontWeights.Bold };

        public SettingToggle()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(keyText);
            panel.Children.Add(nameText);
            panel.Children.Add(valueText);
            Content = panel;
            HorizontalContentAlignment = HorizontalAlignment.Left;
        }

        public void ToggleNext()
        {
            if (Value == null)
                return;

            Array values = Enum.GetValues(Value.GetType());
            int index = Array.IndexOf(values, Value);
            Value = values.GetValue((index + 1) % values.Length);
        }

        protected override void OnClick()
        {
            base.OnClick();
            ToggleNext();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SettingToggle)d).UpdateText();
        }

        private void UpdateText()
        {
            keyText.Text = KeyName;
            nameText.Text = SettingName;

            if (Value == null)
            {
                valueText.Text = "";
                return;
            }

            int index = Array.IndexOf(Enum.GetValues(Value.GetType()), Value);
            string[] names = (ValueNames ?? "").Split('|');
            valueText.Text = index >= 0 && index < names.Length && names[index] != "" ? names[index] : Value.ToString();
        }
    }
}
