/*
 * Starts the application in one of two modes. With any command-line arguments it runs a single
 * debug command and shuts down without showing a window. Otherwise it refreshes settings, stores
 * the machine code and records the screen scale in ConstValues. It then picks a window type from
 * the work-area size, sizes it and shows it. Unhandled UI-thread exceptions are logged, the log is
 * uploaded, the error is shown and the process ends. An orderly exit sets normalexit, saves
 * settings and deletes temp files.
 */
using _IXDEZA.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using static _IXDEZA.ConstValues;
using static _IXDEZA.Updater;
using _IXDEZA.Net;

namespace _IXDEZA
{
	/// <summary>
	/// App.xaml 的交互逻辑
	/// </summary>
	public partial class App : Application
	{
		private Settings settings = Settings.Default;
		public Window ProcessWindow = null;
		/// <summary>
		/// Shared user info; RechargeWindow replaces it when it closes.
		/// </summary>
		public static UserBasicInfo userInfo = null;
		/// <summary>
		/// Work-area size in device-independent units, truncated to whole numbers, used to choose
		/// and size the main window.
		/// </summary>
		public static double WindowWidth;
		public static double WindowHeight;
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			#region 初始化
			Logger.Log(Environment.OSVersion.ToString());
			//处理命令行
			if (e.Args.Length != 0)
			{
				Logger.Log("cmd " + string.Join(" ", e.Args));
				HandleCmd(e.Args);
				Shutdown();
				return;
			}

			Updater.UpdateSettings();

			settings.machineCode = MachineCode.GetMachineCodeString();
			settings.Save();
			Logger.Log(settings.machineCode);

			// Graphics for the desktop handle gives the system DPI; dividing by 96 gives the
			// scale, e.g. 144 dpi gives 1.5. Only values strictly between 1 and 5 are stored, so
			// at 96 dpi (1.0) ConstValues keeps its own default.
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
			{
				double dpix = g.DpiX / 96;
				double dpiy = g.DpiY / 96;
				if ((dpix > 1) && (dpix < 5))
					ConstValues.ScreenScaleX = dpix;
				if ((dpiy > 1) && (dpiy < 5))
					ConstValues.ScreenScaleY = dpiy;
				Logger.Log("ScaleX:" + dpix);
				Logger.Log("ScaleY:" + dpiy);
			}
			#region 加载主窗口
			WindowWidth = (int)SystemParameters.WorkArea.Width;
			WindowHeight = (int)SystemParameters.WorkArea.Height;
			// Aspect strictly between 1.5 and 2: e.g. 1920x1040 gives 1.85, and width over 1800
			// picks MaxWindow at full work area. Otherwise, e.g. 1280x984 gives 1.30, so
			// MainWindow gets height 1280*9/16 = 720.
			if (WindowWidth / WindowHeight < 2 && WindowWidth / WindowHeight > 1.5)
			{
				if (WindowWidth > 1800)
				{
					ProcessWindow = new MaxWindow();
				}
				else
				{
					ProcessWindow = new MainWindow();
				}
				ProcessWindow.Width = WindowWidth;
				ProcessWindow.Height = WindowHeight;
			}
			else
			{
                ProcessWindow = new MainWindow();
				ProcessWindow.Width = WindowWidth;
				ProcessWindow.Height = WindowWidth * 9 / 16;
			}
			ProcessWindow.Show();
			#endregion
			#endregion
		}

		private void HandleCmd(string[] args)
		{
			// Any exception is swallowed so command mode still reaches Shutdown.
			try
			{
				// Only the first argument is read, case-insensitively; unknown words fall through
				// to the help text.
				switch (args[0].ToLower())
				{
					case "-r":
					case "reset":
						Tools.ResetSettings();
						break;
					case "-t":
					case "temp":
						if (!Tools.OpenDirectory(TempPath, false))
							Console.WriteLine("临时文件夹不存在");
						break;
					case "-s":
					case "settings":
						// Null when the variable is unset, in which case the not-found message is
						// printed.
						var tempPath = Environment.GetEnvironmentVariable("localappdata");
						if (tempPath == null || !Tools.OpenDirectory(Path.Combine(tempPath, "ExampleCompany"), false))
							Console.WriteLine("设置文件夹不存在");
						break;
					case "-h":
					case "help":
					default:
						Console.WriteLine(
@"此命令行工具主要用于调试
可用选项：
-r(reset)     重置所有设置
-t(temp)      打开临时文件夹（含日志）
-s(settings)  打开设置文件夹
-h(help)      显示此帮助
");
						break;
				}
			}
			catch { }
		}

		private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Logger.Log(e.Exception);
			Tools.UploadErrorFile(Logger.LogFilePath, true);
			System.Windows.MessageBox.Show(
			$"发生未知错误，请重启程序并重试，若问题持续出现，请联系我们。\n以下是错误信息：\n{e.Exception.Message}\n{e.Exception.StackTrace}");
			Environment.Exit(0);
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			settings.normalexit = true;
			settings.Save();
			TempFileManger.DeleteAll();
		}
	}
}
