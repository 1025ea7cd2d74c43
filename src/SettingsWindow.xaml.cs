/*
 * Settings window bound to a SettingsViewModel. It closes itself when the view model raises
 * Closed, and it cycles the F1–F5 toggles for keys passed in by a caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ProgramPicker
{
	public partial class SettingsWindow : Window
	{
		/// <summary>
		/// Returns true only for F1–F5, after advancing the matching toggle, so it covers the same
		/// keys as SupportedKeys.
		/// </summary>
		public bool Launching(Key key)
		{
			if (key == Key.F1) { f1Toggle.ToggleNext(); return true; }
			else if (key == Key.F2) { f2Toggle.ToggleNext(); return true; }
			else if (key == Key.F3) { f3Toggle.ToggleNext(); return true; }
			else if (key == Key.F4) { f4Toggle.ToggleNext(); return true; }
			else if (key == Key.F5) { f5Toggle.ToggleNext(); return true; }
			else return false;
		}

		/// <summary>
		/// This is a static check of the same key set, so it can be used without a window instance.
		/// </summary>
		public static bool SupportedKeys(Key key)
		{
			return key == Key.F1
				|| key == Key.F2
				|| key == Key.F3
				|| key == Key.F4
				|| key == Key.F5;
		}

		SettingsViewModel viewModel = new SettingsViewModel();

		public SettingsWindow()
		{
			InitializeComponent();

			this.DataContext = viewModel;

			viewModel.Closed += new EventHandler(viewModel_Closed);
		}

		void viewModel_Closed(object sender, EventArgs e)
		{
			this.Close();
		}

		public void SaveAndExit()
		{
			// Closing goes through the view model's Closed event, which is handled above.
			viewModel.SaveAndExitCommand.Execute(null);
		}
	}
}
