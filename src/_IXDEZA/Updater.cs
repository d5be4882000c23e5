/*
 * Checks for a newer release, downloads and verifies the installer zip, extracts it and launches
 * its installer, and upgrades user settings after an update. The version seen in the last run is
 * kept in a small file in the temp folder. UpdateSettings compares it with the running assembly
 * version and CheckUpdate then overwrites it, so UpdateSettings has to run first. CheckUpdate
 * works on the thread pool, Download shows a modal progress window on the UI thread, and the
 * completion handler checks the file against the MD5 saved in installerMd5 before installing.
 */
using _IXDEZA.Net;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace _IXDEZA
{
    public class Updater
    {
        /// <summary>
        /// Assembly versions print as four dot-separated numbers, which is the form
        /// Tools.CompareVersion needs.
        /// </summary>
        public static readonly string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();
        /// <summary>
        /// Set by CheckUpdate and read later by the download completion handler, it ties the
        /// downloaded file to the checksum of that release.
        /// </summary>
        string installerMd5;

        static Properties.Settings settings = Properties.Settings.Default;

        static string installerZipName = Path.Combine(ConstValues.TempPath, "installer.zip");
        static string installerExtractPath = Path.Combine(ConstValues.TempPath, "installer");
        static string lastVersionPath = Path.Combine(ConstValues.TempPath, "LastVersion");

        public static string LastVersion
        {
            get
            {
                // Returns null when the file is missing or cannot be read, because errors are
                // logged and swallowed.
                string lastVersion = null;
                Tools.TryCatchShell(() =>
                {
                    if (File.Exists(lastVersionPath))
                    {
                        lastVersion = File.ReadAllText(lastVersionPath);
                    }
                });
                return lastVersion;
            }
            private set
            {
                Tools.TryCatchShell(() =>
                {
                    File.WriteAllText(lastVersionPath, value);
                });
            }
        }

        /// <summary>
        /// 当新版中settings.settings添加的有新的用户级的属性时，看属性是否真的被创建，如果没有被创建执行Upgrade方法
        /// </summary>
        public static void UpdateSettings()
        {
            Tools.TryCatchShell(() =>
            {
                if (!string.IsNullOrEmpty(LastVersion) && Tools.CompareVersion(currentVersion, LastVersion))
                {
                    Updater.settings.Upgrade();
                    Updater.settings.Save();
                }
            });
        }

        /// <summary>
        /// 检测新版本，如果有新版本，提示更新，then 下载新版本，then 解压缩，then 去执行程序
        /// </summary>
        public void CheckUpdate()
        {
            // Recorded before the check, so the next start knows which version last ran whatever
            // the check's outcome.
            LastVersion = currentVersion;
            Tools.ThreadPoolTryCatch(() =>
            {
                var info = cookiedHttp.CheckUpdate();
                // Stops unless the server's version is strictly newer than the running one.
                if (!Tools.CompareVersion(info.version, currentVersion))
                {
                    return;
                }
                var res = MessageBox.Show($"检查到新版本，点击确认键更新\n当前版本：{currentVersion}\n最新版本：{info.version}\n更新内容：\n{info.description}", "检查到新版本", MessageBoxButton.YesNo);
                if (res == true)
                {
                    installerMd5 = info.md5;
                    // A zip left from an earlier download is reused when its MD5 matches the
                    // release's, compared without regard to case.
                    if (File.Exists(installerZipName) && Tools.MD5Stream(installerZipName).ToLower() == info.md5.ToLower())
                    {
                        ExtractAndInstall(installerZipName, installerExtractPath);
                    }
                    else
                    {
                        Download(info.url);
                    }
                }
            });
        }

        private void Download(string url)
        {
            // The window must be created on the UI thread, and Invoke waits there until the modal
            // window closes.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var dw = new DownloadWindow(false);
                var mainWindow = (Application.Current as App)?.ProcessWindow;
                if (mainWindow != null)
                {
                    dw.Owner = mainWindow;
                    dw.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                }
                dw.LastFileCompleted += DownloadWindow_LastFileCompleted;
                dw.TransferFiles(new System.Collections.Generic.List<TransferFileInfo>() { new TransferFileInfo() { Url = url, Filename = installerZipName } });
                dw.ShowDialog();
            });
        }

        private void DownloadWindow_LastFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Cancelled or failed downloads do nothing. A completed file that fails the checksum
            // is deleted, so it is not reused next time.
            if (!e.Cancelled && e.Error == null)
            {
                Tools.TryCatchShell(() =>
                {
                    if (!string.IsNullOrEmpty(installerMd5) && File.Exists(installerZipName)
                        && string.Equals(Tools.MD5Stream(installerZipName), installerMd5, StringComparison.OrdinalIgnoreCase))
                    {
                        ExtractAndInstall(installerZipName, installerExtractPath);
                    }
                    else
                    {
                        Logger.Log("安装包校验失败");
                        if (File.Exists(installerZipName))
                        {
                            File.Delete(installerZipName);
                        }
                    }
                });
            }
        }

        private void ExtractAndInstall(string installerZipName, string installerExtractPath)
        {
            FastZip fastZipObj = new FastZip();
            // Existing files in the extract folder are overwritten.
            fastZipObj.ExtractZip(installerZipName, installerExtractPath, FastZip.Overwrite.Always, null, null, null, false);
            var files = Directory.GetFiles(installerExtractPath);
            foreach (var file in files)
            {
                // Only the top level of the extracted folder is searched. Each .exe found is
                // started after a confirmation box, and the application is then asked to shut
                // down.
                if (file.EndsWith(".exe"))
                {
                    MessageBox.Show("点击确认将关闭本程序，并开始安装", "下载完成");
                    Process.Start(file);
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown();
                    });
                }
            }
        }

        public static void DeleteUpdateFile()
        {
            // Runs in the background and removes the cached zip and the whole extracted folder if
            // they exist.
            Tools.ThreadPoolTryCatch(() => {
                if (File.Exists(installerZipName))
                {
                    File.Delete(installerZipName);
                }
                if (Directory.Exists(installerExtractPath))
                {
                    Directory.Delete(installerExtractPath, true);
                }
            });
        }
    }
}
