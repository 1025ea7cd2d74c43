/*
 * Shows twelve tiles, six session actions bound to F1 through F6 and six blank ones, and runs the
 * chosen action either when a tile raises Launching or when a caller passes a key. A key is
 * matched against each tile's FKey. A tile whose FKey is Key.None does nothing. Any other tile
 * closes this window and the picker first, then starts the system command or API call for its
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Efk.Common.Wpf;

namespace ProgramPicker
{
	// ShutdownWindow.xaml の相互作用ロジック
	public partial class ShutdownWindow : Window
	{
		private List<ThumbView> thumbs = new List<ThumbView>();

		public ShutdownWindow()
		{
			this.InitializeComponent();

			this.btnExit.Click += this.btnExit_Click;

			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Shutdown, Key.F1));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.SwitchUser, Key.F2));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.LogOff, Key.F3));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Lock, Key.F4));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Restart, Key.F5));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.Sleep, Key.F6));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));
			this.thumbs.Add(ThumbsView.Create(Thumb.ThumbType.None, null));

			this.listBox.ItemsSource = this.thumbs;
			this.listBox.Focus();

			foreach (var thumbView in this.thumbs) {
				thumbView.Launching += thumbView_Launching;
				var viewModel = thumbView.ViewModel;
				// Set on every tile, the blank ones included.
				viewModel.AllowNoFKeyBackground = true;
			}
		}

		private void thumbView_Launching(object sender, EventArgs<ThumbView> e)
		{
			Launching(e.Value);
		}

		public bool CanLaunch(Key key)
		{
			// Reports only whether some tile carries this FKey, not whether it would act, so a key
			// matching a Key.None tile still returns true.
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

		public void Launching(ThumbView thumbView)
		{
			var viewModel = thumbView.ViewModel;
			var model = viewModel.Model;

			switch (model.FKey) {
			case Key.None:
				return;
			default:
				break;
			}
			// Both closes happen before the action, so the command runs only after this window and
			// the picker have been told to go away.
			this.Close();
			GlobalEvents.ClosePickerNow(null);
			switch (model.Type) {
			case Thumb.ThumbType.Shutdown:
				//サインイン中のユーザーをログオフさせてシャットダウンする
				StartProcess("shutdown", "/s /t 00");
				break;
			case Thumb.ThumbType.SwitchUser:
				// Disconnecting the current session shows the sign-in screen and keeps its programs
				// running.
				WTSDisconnectSession(IntPtr.Zero, -1, false);
				break;
			case Thumb.ThumbType.LogOff:
				//サインイン中のユーザーをログオフさせる
				StartProcess("shutdown", "/l");
				break;
			case Thumb.ThumbType.Lock:
				//現在のセッションをロックする
				StartProcess("rundll32.exe", "user32.dll, LockWorkStation");
				break;
			case Thumb.ThumbType.Restart:
				//サインイン中のユーザーをログオフさせてから、再起動する
				StartProcess("shutdown", "/r /t 00");
				break;
			case Thumb.ThumbType.Sleep:
				//スリープ状態にする
				StartProcess("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0");
				break;
			case Thumb.ThumbType.Hibernate:
				//休止状態にする
				StartProcess("rundll32.exe", "PowrProf.dll,SetSuspendState");
				break;
			default:
				break;
			}
		}

		private static void StartProcess(string process, string arguments)
		{
			// Process.Start can return null when no new process is started, hence the
			// null-conditional. Dispose frees only the handle, and any exception from Start
			// reaches the caller because nothing here catches it.
			System.Diagnostics.Process.Start(process, arguments)?.Dispose();
		}

		/// <summary>
		/// SetLastError keeps the Win32 error code available to Marshal.GetLastWin32Error.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
