/*
 * Starts the application as a single instance, shows unhandled exceptions in a message box and
 * opens the main window. After the window loads, it looks for a running process whose main module
 * path contains the saved JaneStyleExePath. If one is found, that process is asked to close and a
 * wait dialog stays up until it exits. MainWindowVm becomes the data context only after that wait
 * ends, or at once when no such process is running, and settings are saved on exit.
 */
using System;
using System.Windows;
using System.Threading;
using JaneStyleSync2ch.ViewModels;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization.Json;

namespace JaneStyleSync2ch
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
		private string _processFileName;

		static Object _syncObject = new Object();

		public static Object SyncObject
		{
			get { return App._syncObject; }
		}
		

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// Counts processes with this executable's process name, the current one included, so a
			// count above one means another instance is already running.
			if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
			{
				System.Windows.MessageBox.Show("すでに他のJane Style Syncアプリケーションが起動中です。");
				Shutdown();
				return;
			}

			//Unhandled(アプリケーション共通処理)例外通知
			DispatcherUnhandledException += App_DispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			this.MainWindow = new MainWindow();
			this.MainWindow.Loaded +=new RoutedEventHandler(mainWindow_Loaded);
			this.MainWindow.Show();
		}

		void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Marking the exception handled stops WPF from ending the process itself, so the
			// message is shown and shutdown goes through Shutdown.
			e.Handled = true;

			MessageBoxResult ret = ShowMessageExeption(e.Exception, "エラー");
			//メッセージボックスが終了ボタンならアプリケーションを終了する
			if (ret == MessageBoxResult.OK)
				Shutdown();
		}

		void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			ShowMessageExeption((Exception)e.ExceptionObject, "エラー");
			Environment.Exit(-1);
		}

		private MessageBoxResult ShowMessageExeption(Exception e, string message)
		{
			return MessageBox.Show(e.GetType().Name + ":\n" + e.Message + "\n\nスタックトレース:\n" + e.StackTrace + "\n\n(Ctrl + Cでコピー)",
				message, 
				MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			JaneStyleSync2ch.Properties.Settings.Default.Save();
			base.OnExit(e);
		}

		/// <summary>
		/// メインウィンドウを表示したらJaneStyleが起動中か確認し、起動中なら終了を待つ
		/// </summary>
		void mainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			var thread = new System.Threading.Thread(() =>
			{
				// The whole body is marshalled back onto the UI thread, so the process scan below
				// runs on the dispatcher.
				this.Dispatcher.Invoke(new Action(() =>
				{
					var saveData = SaveData.OpenSaveData();
					Process targetProcess = null;

					if (!String.IsNullOrEmpty(saveData.JaneStyleExePath)
						 && File.Exists(saveData.JaneStyleExePath))
					{
						foreach (var p in Process.GetProcesses())
						{
							// Reading MainModule throws for processes whose modules cannot be
							// read; the empty catch skips those processes and the scan continues.
							try
							{
								if (p.MainModule.FileName.Contains(saveData.JaneStyleExePath))
								{
									targetProcess = p;
									break;
								}
							}
							catch (Exception)
							{
							}
						}
					}

					if (targetProcess != null)
					{
						showWaitDialog(targetProcess);
					}
					else
					{
						this.MainWindow.DataContext = new MainWindowVm();
					}
				}));
			});

			thread.Start();
		}

		/// <summary>
		/// JaneStyleを終了させ、終了するまで待つダイアログを表示する。
		/// </summary>
		/// <param name="targetProcess"></param>
		void showWaitDialog(Process targetProcess)
		{
			_processFileName = targetProcess.MainModule.FileName;
			var dialog = new JaneStyleSync2ch.Views.StartWaitDialog();
			
			Window MainWindow = Application.Current.MainWindow;
			
			dialog.Owner = MainWindow;
			dialog.Left = MainWindow.Left + ((MainWindow.Width / 2) - (dialog.Width / 2));
			dialog.Top = MainWindow.Top + ((MainWindow.Height / 2) - (dialog.Height / 2));
			// The data context is set here because the dialog is closed only after the target
			// process has exited.
			dialog.Closed += (s, ae) =>
			{
				this.MainWindow.DataContext = new MainWindowVm();
			};

			var thread = new System.Threading.Thread(() =>
			{
				_processFileName = targetProcess.MainModule.FileName;
				targetProcess.CloseMainWindow();
				// Blocks this background thread, not the UI, until the process ends;
				// CloseMainWindow only requests that it close.
				targetProcess.WaitForExit();

				this.Dispatcher.Invoke(new Action(() =>
				{
					dialog.Close();
				}));

			});
			// The dialog is shown before the waiting thread starts, so the thread's Close call
			// always comes after Show.
			dialog.Show();

			thread.Start();
		}

		internal static string CreateFolder()
		{
			DirectoryInfo appdataDir = new DirectoryInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
			DirectoryInfo janestyleDir = appdataDir.CreateSubdirectory(@"Jane Style Sync");
			return janestyleDir.FullName;
		}
	}
}
