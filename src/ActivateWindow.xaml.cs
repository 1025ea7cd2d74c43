/*
 * A licence gate dialog. The window builds a view model that owns a License, stays collapsed until
 * Loaded, and closes itself with DialogResult true without ever appearing when the licence is
 * already valid; otherwise it shows maximized. The view model switches between an evaluation
 * screen and a key-entry screen and decides the outcome: Exit and Trial set DialogResult and close
 * the window directly, while a successful activation raises Closed, which the window turns into
 * DialogResult true. On every close path the window disposes the view model's License.
 */
using System;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Input;
using Efk.Common.Wpf;

namespace ProgramPicker
{
    /// <summary>
    /// Interaction logic for ActivateWindow.xaml
    /// </summary>
    public partial class ActivateWindow : Window
    {
        /// <summary>
        /// Created in the constructor before anything else touches it; the License property reads
        /// straight through to it.
        /// </summary>
        private ViewModel viewModel;
        public License License
        {
            get
            {
                return viewModel.License;
            }
        }

        public ActivateWindow()
        {
            InitializeComponent();

            viewModel = new ViewModel(this);
            // When this dialog is the first window created, WPF makes it the main window, so that
            // role is cleared here for a later window to take.
            if (Application.Current.MainWindow == this)
                Application.Current.MainWindow = null;

            this.DataContext = viewModel;
            // Kept collapsed until the Loaded handler decides whether the dialog needs to be seen
            // at all.
            this.Visibility = Visibility.Collapsed;

            this.Loaded += new RoutedEventHandler(activateWindow_Loaded);
            this.Visibility = Visibility.Collapsed;
            viewModel.Closed += new EventHandlerT<bool>(viewModel_Closed);
        }

        void viewModel_Closed(object sender, EventArgs<bool> e)
        {
            // The value is true only from a successful activation, because Closed is raised
            // nowhere else.
            DialogResult = e.Value;
            Close();
        }

        void activateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
            // An already valid licence ends the dialog immediately with a positive result, so the
            // user never sees it.
            if (viewModel.License.IsValid)
            {
                DialogResult = true;
                Close();
            }
            else
                this.Visibility = Visibility.Visible;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The window owns the licence created by its view model and disposes it whichever path
            // closed the window.
            viewModel.License.Dispose();
        }

        public class ViewModel : NotifyPropertyChangedBase
        {
            private ActivateWindow window;

            /// <summary>
            /// This flag and ShowActivateScreen are never both true; Activate clears both while it
            /// works, with IsBusy set.
            /// </summary>
            public bool ShowEvaluationScreen { get; private set; }
            public bool ShowActivateScreen { get; private set; }
            public License License { get; private set; }
            /// <summary>
            /// Acts as a one-shot focus request, see ShowEnterLicense.
            /// </summary>
            public bool IsLicenseKeyFocused { get; private set; }
            public bool IsBusy { get; private set; }
            public bool CanActivate
            {
                get
                {
                    return !String.IsNullOrEmpty(LicenseKey);
                }
            }
            public ICommand PurchaseProgramPickerCommand { get; private set; }
            public ICommand ExitCommand { get; private set; }
            public ICommand TrialCommand { get; private set; }
            public ICommand ShowEnterLicenseCommand { get; private set; }
            public ICommand BackCommand { get; private set; }
            public ICommand ActivateCommand { get; private set; }
            public event EventHandlerT<bool> Closed;
            /// <summary>
            /// Returns empty for a valid licence or unknown trial days; otherwise, for example,
            /// TrialDays 5 on a later run yields "You have 5 days remaining of your free trial",
            /// and 0 yields the expiry message.
            /// </summary>
            public string EvaluationText
            {
                get
                {
                    if (License.IsValid)
                        return "";
                    else if (License.IsOtherProductLicense)
                        return "Your saved licence key is for a different product. Please activate your Program Picker (or Complete Bundle) licence key.";
                    else
                    {
                        short? trialDays = License.TrialDays;
                        if (trialDays != null)
                        {
                            if (License.FirstTime)
                                return "You can trial the fully featured version for 90 days or activate your licence key to unlock Program Picker";
                            else if (trialDays == 0)
                                return "Your trial has expired";
                            else if (trialDays == 1)
                                return "You have 1 day remaining of your free trial";
                            else
                                return String.Format("You have {0} days remaining of your free trial", trialDays);
                        }
                        else
                            return "";
                    }
                }
            }
            /// <summary>
            /// Starts empty so CanActivate is false until something is typed.
            /// </summary>
            private string licenseKey = "";
            public string LicenseKey
            {
                get
                {
                    return licenseKey;
                }
                set
                {
                    if (licenseKey != value)
                    {
                        licenseKey = value;
                        OnPropertyChanged("LicenseKey");
                        // CanActivate is computed from LicenseKey, so bindings must be told it
                        // changed too.
                        OnPropertyChanged("CanActivate");
                    }
                }
            }
            /// <summary>
            /// Uses the same condition Trial checks before starting a trial.
            /// </summary>
            public bool IsTrialEnabled
            {
                get
                {
                    return License.IsValidEvaluation || License.FirstTime;
                }
            }

            public ViewModel(ActivateWindow window)
            {
                this.window = window;
                License = new License();

                ShowEvaluationScreen = true;
                ShowActivateScreen = false;
                IsLicenseKeyFocused = false;
                IsBusy = false;

                // The commands have no CanExecute predicates; each guard lives inside the method
                // it calls.
                PurchaseProgramPickerCommand = new RelayCommand(() =>
                {
                    PurchaseProgramPicker();
                });

                ExitCommand = new RelayCommand(() =>
                {
                    Exit();
                });

                TrialCommand = new RelayCommand(() =>
                {
                    Trial();
                });

                ShowEnterLicenseCommand = new RelayCommand(() =>
                {
                    ShowEnterLicense();
                });

                BackCommand = new RelayCommand(() =>
                {
                    Back();
                });

                ActivateCommand = new RelayCommand(() =>
                {
                    Activate();
                });
            }

            private void PurchaseProgramPicker()
            {
                System.Diagnostics.Process.Start("http://www.vendor.example"); 
            }

            private void Exit()
            {
                window.DialogResult = false;
                window.Close();
            }

            private void Trial()
            {
                // Anything else, such as an expired trial, leaves the dialog open and does
                // nothing.
                if (License.FirstTime || License.IsValidEvaluation)
                {
                    License.StartTrial();
                    window.DialogResult = true;
                    window.Close();
                }
            }

            public void ShowEnterLicense()
            {
                ShowEvaluationScreen = false;
                ShowActivateScreen = true;
                // A null property name tells bindings every property changed, refreshing both
                // screen flags in one notification.
                OnPropertyChanged((string)null);
                // Set true only long enough to notify, then reset without notifying, so each later
                // call again raises a change to true.
                IsLicenseKeyFocused = true;
                OnPropertyChanged("IsLicenseKeyFocused");
                IsLicenseKeyFocused = false;
            }

            private void Back()
            {
                ShowActivateScreen = false;
                ShowEvaluationScreen = true;
                OnPropertyChanged((string)null);
            }

            public void Activate()
            {
                if (String.IsNullOrEmpty(LicenseKey))
                    return;

                // The trimmed key goes back through the setter, so " ABC " becomes "ABC" and
                // bindings are notified.
                LicenseKey = LicenseKey.Trim();

                IsBusy = true;
                ShowEvaluationScreen = false;
                ShowActivateScreen = false;
                // Both screens are hidden while busy, so neither the buttons nor the key box are
                // shown during the call.
                OnPropertyChanged((string)null);
                string message;
                // On success the Closed event lets the window end with DialogResult true.
                if (License.Activate(LicenseKey, out message))
                    OnClosed(true);
                else
                {
                    // Falls back to a generic message when the licence returns none.
                    MessageBox.Show(String.IsNullOrEmpty(message) ? "The licence key was not valid.  Please check your key and try again." : message,
                        "licence Key Invalid", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    IsBusy = false;
                    // Returns to the evaluation screen rather than key entry; the entered key is
                    // kept in LicenseKey.
                    Back();
                }
            }

            protected virtual void OnClosed(bool success)
            {
                if (Closed != null)
                    Closed(this, new EventArgs<bool>(success));
            }
        }
    }
}
