/*
 * Shows sixteen tiles for system tools, bound to F1 through F12 and the digit keys 1 through 4,
 * and starts the chosen tool when a tile raises Launching or a caller passes a key. Every tile but
 * QuickSnap closes this window and the picker before acting. QuickSnap keeps the window open and
 * raises ShowQuickSnap for the owner to handle. Tools start as processes, one of them elevated,
 * while Search and Run are reached by simulating Windows-key shortcuts. LaunchExternally reaches
 * the same actions without showing the window by turning letter keys into tile keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Efk.Common.Wpf;
using WindowsInput;

namespace ProgramPicker
{
	// WinXWindow.xaml の相互作用ロジック
	public partial class WinXWindow : Window
	{
		public event EventHandler ShowQuickSnap;

		private List<ThumbView> thumbs = new List<ThumbView>();
		/// <summary>
		/// Sends synthetic keystrokes to the system for the Search and Run tiles.
		/// </summary>
		private KeyboardSimulator simulator = new KeyboardSimulator(new InputSimulator());

		public WinXWindow()
		{
			this.InitializeComponent();

			this.btnExit.Click += this.btnExit_Click;

			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.ProgramsAndFeatures, Key.F1));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.PowerOptions, Key.F2));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.EventViewer, Key.F3));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.System, Key.F4));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.DeviceManager, Key.F5));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.NetworkConnections, Key.F6));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.DiskManagement, Key.F7));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.ComputerManagenent, Key.F8));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.CommandPrompt, Key.F9));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.CommandPromptAdmin, Key.F10));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.QuickSnap, Key.F11));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.TaskManager, Key.F12));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.ControlPanel, Key.D1));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.FileExplorer, Key.D2));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Search, Key.D3));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Run, Key.D4));

			this.listBox.ItemsSource = this.thumbs;
			this.listBox.Focus();

			foreach (var thumbView in this.thumbs) {
				thumbView.Launching += thumbView_Launching;
			}
		}

		private void thumbView_Launching(object sender, EventArgs<ThumbView> e)
		{
			Launching(e.Value);
		}

		public bool CanLaunch(Key key)
		{
			// True when any tile carries this FKey; the tile itself is not run.
			var thumbView = this.thumbs.FirstOrDefault(x => x.ViewModel.Model.FKey == key);
			if (thumbView != null) {
				return true;
			}
			return false;
		}

		public bool Launching(Key key)
		{
			var thumbView = this.thumbs.FirstOrDefault(x => x.ViewModel.Model.FKey == key);
			if (thumbView != null) {
				Launching(thumbView);
				return true;
			}
			return false;
		}

		public static bool SupportedKeys(Key key, TilePerRow? tpr)
		{
			// Returns false for every key and row setting.
			return false;
		}

		public static void LaunchExternally(Key key)
		{
			// Z - F10
			//	X - F12

			switch (key) {
			// Letters map to tile keys: A through L give F1 through F9, Z gives F10, X gives F12,
			// and C through N give D1 through D4. No letter gives F11, and any other key passes
			// through unchanged to the lookup.
			case Key.A:
				key = Key.F1;
				break;
			case Key.S:
				key = Key.F2;
				break;
			case Key.D:
				key = Key.F3;
				break;
			case Key.F:
				key = Key.F4;
				break;
			case Key.G:
				key = Key.F5;
				break;
			case Key.H:
				key = Key.F6;
				break;
			case Key.J:
				key = Key.F7;
				break;
			case Key.K:
				key = Key.F8;
				break;
			case Key.L:
				key = Key.F9;
				break;
			case Key.Z:
				key = Key.F10;
				break;
			case Key.X:
				key = Key.F12;
				break;
			case Key.C:
				key = Key.D1;
				break;
			case Key.V:
				key = Key.D2;
				break;
			case Key.B:
				key = Key.D3;
				break;
			case Key.N:
				key = Key.D4;
				break;
			}

			// The window is built only to reuse the key lookup and is never shown; Launching
			// closes it for every tile but QuickSnap, and the QuickSnap tile or a key with no
			// tile leaves it to be closed here.
			var window = new WinXWindow();
			var closed = false;
			// Records whether Launching already closed the window, so the final Close runs only
			// when it did not.
			window.Closed += (sender, e) => closed = true;
			window.Launching(key);
			if (!closed)
				window.Close();
		}

		public void Launching(ThumbView thumbView)
		{
			var viewModel = thumbView.ViewModel;
			var model = viewModel.Model;

			// Tiles without a function key return here, before anything is closed.
			switch (model.FKey) {
			case Key.None:
				return;
			default:
				break;
			}
			// QuickSnap keeps this window open and only raises ShowQuickSnap. Every other tile
			// closes it and tells the picker to close before its action runs.
			if (model.Type != Thumb.ThumbType.QuickSnap) {
				this.Close();
				GlobalEvents.ClosePickerNow(null);
			}
			switch (model.Type) {
			case Thumb.ThumbType.TaskManager:
				StartProcess("taskmgr.exe", "");
				break;
			case Thumb.ThumbType.PowerOptions:
				StartProcess("control", "powercfg.cpl");
				break;
			case Thumb.ThumbType.EventViewer:
				StartProcess("eventvwr.exe", "");
				break;
			case Thumb.ThumbType.System:
				StartProcess("control", "/name Microsoft.System");
				break;
			case Thumb.ThumbType.DeviceManager:
				StartProcess("devmgmt.msc", "");
				break;
			case Thumb.ThumbType.NetworkConnections:
				StartProcess("control", "netconnections");
				break;
			case Thumb.ThumbType.DiskManagement:
				StartProcess("diskmgmt.msc", "");
				break;
			case Thumb.ThumbType.ComputerManagenent:
				StartProcess("compmgmt.msc", "");
				break;
			case Thumb.ThumbType.CommandPrompt:
				StartProcess("cmd", "");
				break;
			case Thumb.ThumbType.ControlPanel:
				StartProcess("control", "");
				break;
			case Thumb.ThumbType.QuickSnap:
				this.OnShowQuickSnap();
				break;
			case Thumb.ThumbType.ProgramsAndFeatures:
				StartProcess("appwiz.cpl", "");
				break;
			case Thumb.ThumbType.CommandPromptAdmin:
				StartProcessAsAdmin("cmd", "");
				break;
			case Thumb.ThumbType.FileExplorer:
				StartProcess("explorer", "");
				break;
			case Thumb.ThumbType.Search :
				// Win is pressed first and released last, so S arrives while Win is held and the
				// pair forms the Win+S shortcut; Run below follows the same order with R.
				this.simulator.KeyDown(WindowsInput.Native.VirtualKeyCode.LWIN);
				this.simulator.KeyDown(WindowsInput.Native.VirtualKeyCode.VK_S);
				this.simulator.KeyUp(WindowsInput.Native.VirtualKeyCode.VK_S);
				this.simulator.KeyUp(WindowsInput.Native.VirtualKeyCode.LWIN);
				break;
			case Thumb.ThumbType.Run:
				this.simulator.KeyDown(WindowsInput.Native.VirtualKeyCode.LWIN);
				this.simulator.KeyDown(WindowsInput.Native.VirtualKeyCode.VK_R);
				this.simulator.KeyUp(WindowsInput.Native.VirtualKeyCode.VK_R);
				this.simulator.KeyUp(WindowsInput.Native.VirtualKeyCode.LWIN);
				break;
			default:
				break;
			}
		}

		private static void StartProcess(string process, string arguments)
		{
			// Failures to start are swallowed, so a missing tool shows no error, unlike the
			// elevated start below.
			try {
				System.Diagnostics.Process.Start(process, arguments)?.Dispose();
			} catch (Exception) {
			}
		}

		private static void StartProcessAsAdmin(string process, string arguments)
		{
			try {
				// The using declaration disposes the Process object when the try block ends, not
				// the program it started.
				using var p = new System.Diagnostics.Process();
				p.StartInfo.FileName = process;
				// The runas verb takes effect only through the shell, which UseShellExecute turns
				// on. Declining the elevation prompt makes Start throw, and the message is then
				// shown to the user.
				p.StartInfo.UseShellExecute = true;
				p.StartInfo.Verb = "runas";
				p.StartInfo.Arguments = arguments;

				p.Start();

			} catch (Exception ex) {
				MessageBox.Show(ex.Message);
			}
		}

		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		protected virtual void OnShowQuickSnap()
		{
			// With no subscriber the request is dropped and nothing happens.
			if (this.ShowQuickSnap != null) {
				this.ShowQuickSnap(this, EventArgs.Empty);
			}
		}
	}
}
