/*
 * Code-behind for an app bar control that uses a nested view model as its data context. The view
 * model's escape command calls GlobalEvents.ClosePickerNow, and its exit label is set at
 * construction and again on every AlternativeEscKeyChanged event.
 */
#nullable enable

using Efk.Common.Wpf;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ProgramPicker
{
    public partial class AppBarView : UserControl
    {
        ViewModel viewModel = new ViewModel();

        public AppBarView()
        {
            InitializeComponent();
            // This is set after InitializeComponent, so bindings declared in the markup resolve
            // against this view model instance.
            this.DataContext = viewModel;
        }

        public class ViewModel : NotifyPropertyChangedBase
        {
            public ICommand EscapeCommand { get; private set; }
            public ICommand QuitCommand { get; private set; }

            public Visibility IsEscapeVisible { get; private set; }

            public Cursor TitleCursor { get; private set; }

            public string EscExitLabel
            {
                get { return escExitLabel; }
                set 
                {
                    if (escExitLabel != value)
                    {
                        escExitLabel = value;
                        OnPropertyChanged(nameof(EscExitLabel));
                    }
                }
            }
            /// <summary>
            /// Starting empty means the first assignment of "&lt; ESC" differs, so the setter
            /// raises PropertyChanged.
            /// </summary>
            private string escExitLabel = "";

            public ViewModel()
            {
                EscapeCommand = new RelayCommand(() =>
                {
                    Escape();
                });
                IsEscapeVisible = Visibility.Visible;
                GlobalEvents.AlternativeEscKeyChanged += globalEvents_AlternativeEscKeyChanged;
                // Calling the handler directly sets the label right away instead of waiting for
                // the first event.
                globalEvents_AlternativeEscKeyChanged(this, EventArgs.Empty);

            }

            private void Escape()
            {
                GlobalEvents.ClosePickerNow(null);
            }

            private void globalEvents_AlternativeEscKeyChanged(object sender, EventArgs e)
            {
                // This is the same text on every call, so repeated events raise no further change
                // notifications.
                EscExitLabel = "< ESC";
            }
        }
    }
}
