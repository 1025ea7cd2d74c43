using System.Windows;

namespace ProgramPicker
{
    /// <summary>
    /// Tells the user that a newer version of the program has been published.
    /// </summary>
    public partial class NewVersionWindow : Window
    {
        public NewVersionWindow()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
