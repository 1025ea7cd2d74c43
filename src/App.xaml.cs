/*
 * Starts the WPF application. It allows one running instance per machine name, shows a license
 * dialog when the license is invalid, and opens the main window, optionally pinning a file passed
 * as the first argument and starting minimised. It then checks a remote JSON feed for a newer
 * release. A later launch saves its first argument to a shared option file and signals a named
 * event, which makes the running instance pin that file and bring its window forward. Unhandled
 * dispatcher exceptions are appended to a local text file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Threading;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;

using Efk.Common.Wpf;

namespace ProgramPicker
{
	public partial class App : Application
	{
		private const string DownloadsUrl = "https://www.vendor-downloads.example/downloads/downloads.json";

		public App()
		{
			this.Startup += new StartupEventHandler(app_Startup);
			this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
		}

		void app_Startup(object sender, StartupEventArgs e)
		{
			var minimised = false;
			if (e.Args != null && e.Args.Any(a => a == "minimised")) minimised = true;

			// This must run before any window is created, because a second instance ends the
			// process inside Make and never reaches the code below.
			WpfSingleInstance.Make("ProgramPicker", this, e.Args);

			//license check
			var check = new ActivateWindow();
			if (!check.License.IsValid)
			{
				// An invalid license forces a visible start. OnExplicitShutdown stops the app from
				// ending when the dialog closes, before the main window exists.
				minimised = false;
				ShutdownMode = ShutdownMode.OnExplicitShutdown;
				if (!check.ShowDialog().GetValueOrDefault())
				{
					Application.Current.Shutdown();
					return;
				}
			}

			// This is restored after the dialog so that closing the main window ends the app.
			ShutdownMode = ShutdownMode.OnMainWindowClose;

			//start normal
			var main = new MainWindow();
			this.MainWindow = main;

			if (e.Args.Length >= 1)
			{
				main.PinFileToLauncher(e.Args[0]);
			}
			main.Show();

			if (minimised)
			{
				main.WindowState = WindowState.Minimized;
				main.TaskBarOrSysTray();
			}

			CheckForNewVersion();
		}

		/// <summary>
		/// This is async void and fire-and-forget: any failure, whether network, parse or version,
		/// is caught and only written to debug output, so startup is never interrupted.
		/// </summary>
		private async void CheckForNewVersion()
		{
			try
			{
				// SystemDefault lets the OS pick the protocol; TLS 1.2 is added only to a fixed set.
				if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
					ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

				using (var client = new WebClient())
				{
					var json = await client.DownloadDataTaskAsync(new Uri(DownloadsUrl));
					Downloads downloads;
					using (var stream = new MemoryStream(json))
					{
						var serializer = new DataContractJsonSerializer(typeof(Downloads));
						downloads = (Downloads)serializer.ReadObject(stream);
					}

					if (downloads?.ProgramPicker != null &&
						Version.TryParse(downloads.ProgramPicker.Version?.Trim(), out var latest))
					{
						var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
						var current = new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
						if (latest.CompareTo(current) > 0)
						{
							var newVersionWindow = new NewVersionWindow();
							newVersionWindow.Show();
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine($"Version check failed: {ex}");
			}
		}

		void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// The path is relative, so the file lands in the current working directory. Because
			// e.Handled is not set, the exception still propagates after it is logged.
			using (StreamWriter sw = File.AppendText("errors.txt"))
			{
				var ex = e.Exception.ToString();
				sw.WriteLine(DateTime.Now.ToString());
				sw.WriteLine(ex);
				sw.WriteLine("-------------------------------------------------------");
			}
		}

		[DataContract]
		private class Downloads
		{
			[DataMember(Name = "pp")]
			public DownloadEntry ProgramPicker { get; set; }
		}

		[DataContract]
		private class DownloadEntry
		{
			[DataMember(Name = "file")]
			public string File { get; set; }

			[DataMember(Name = "version")]
			public string Version { get; set; }
		}

		public static class WpfSingleInstance
		{
			static internal void Make(string name, Application app, string[] args)
			{
				EventWaitHandle evt = null;
				string evtName = Environment.MachineName + "-" + name;
				bool created = false;

				// OpenExisting throws when no event of this name exists, and any failure is
				// treated as being the first instance.
				try { evt = EventWaitHandle.OpenExisting(evtName); }
				catch { created = true; }

				if (created)
				{
					// The first instance clears a filename left over from an earlier run.
					OptionFile<CommandLineParams> file = OptionFile<CommandLineParams>.Load(CommandLineParams.UniqueName);
					file.Value.Filename = "";
					file.Save();

					// With AutoReset, each Set releases one wait and then resets, so each later
					// launch produces one callback.
					evt = new EventWaitHandle(false, EventResetMode.AutoReset, evtName);

					ThreadPool.RegisterWaitForSingleObject(evt, waitOrTimerCallback, app, Timeout.Infinite, false);
					evt.Close();
				}
				else
				{
					string param = "";

					if (args.Length >= 1)
					{
						param = args[0];
					}

					OptionFile<CommandLineParams> file = OptionFile<CommandLineParams>.Load(CommandLineParams.UniqueName);
					// The filename must be saved before Set so the woken instance can read it.
					file.Value.Filename = param;
					file.Save();

					evt.Set();
					//cannot call shutdown here since we are not yet in the running message loop

					Environment.Exit(0);
				}
			}

			private delegate void dispatcherInvoker();
			private static void waitOrTimerCallback(object state, bool timedOut)
			{
				var app = (Application)state;
				// The callback runs on a thread-pool thread, so the UI work is posted to the
				// dispatcher.
				app.Dispatcher.BeginInvoke((dispatcherInvoker)
					(() =>
					{
						var main = Current.MainWindow as MainWindow;
						if (main == null) return;

						OptionFile<CommandLineParams> file = OptionFile<CommandLineParams>.Load(CommandLineParams.UniqueName);
						if (!string.IsNullOrEmpty(file.Value.Filename))
						{
							main.PinFileToLauncher(file.Value.Filename);
						}
						// The filename is cleared after use so that a later launch with no
						// arguments does not pin the same file again.
						file.Value.Filename = "";
						file.Save();

						// Show is needed for a window hidden to the tray, and setting Normal
						// restores a minimised one.
						if (main.WindowState == WindowState.Minimized || main.Visibility == Visibility.Hidden)
						{
							main.Show();
							main.WindowState = WindowState.Normal;
						}
						main.Activate(); // This also works when it was hidden
						main.Focus();
					})
				);
			}
		}
	}
}
