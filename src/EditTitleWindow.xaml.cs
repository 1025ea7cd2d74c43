/*
 * Dialog whose title and text properties read and write their text boxes directly, so callers set
 * them before showing it and read them after it closes. On load and on each resize it moves itself
 * and leaves the text box focused with all of its text selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Efk.Common.Wpf;

namespace ProgramPicker
{
	// EditTitleWindow.xaml の相互作用ロジック
	public partial class EditTitleWindow : Window
	{
		public string WindowTitle
		{
			get {
				return this.txtTitle.Text;
			}
			set {
				this.txtTitle.Text = value;
			}
		}

		public string Text
		{
			get {
				return this.txtText.Text;
			}
			set {
				this.txtText.Text = value;
			}
		}

		public EditTitleWindow()
		{
			this.InitializeComponent();

			this.Loaded += EditTitleWindow_Loaded;
			this.SizeChanged += EditTitleWindow_SizeChanged;
		}

		private void EditTitleWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
				try {
					var area = SystemParameters.WorkArea;
					// Centred across the work area and placed a quarter of the way down the spare
					// height: a 400x200 window in a 1920x1040 area at 0,0 lands at Left 760, Top
					// 210.
					this.Left = (area.Width - e.NewSize.Width) / 2 + area.Left;
					this.Top = (area.Height - e.NewSize.Height) / 4 + area.Top;
					txtText.Focus();
					txtText.SelectAll();
				} catch (Exception) {
				}
		}

		private void EditTitleWindow_Loaded(object sender, RoutedEventArgs e)
		{

			var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			ThumbView.FocusWindow(hWnd, true);
			txtText.Focus();
			txtText.SelectAll();
		}

		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
