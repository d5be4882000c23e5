/*
 * Static helpers shared across the program: running work on the thread pool with exceptions
 * logged, clipboard copy, background download, SHA-1 and MD5 hex digests, version comparison, JSON
 * wrappers over Newtonsoft.Json, picking a free folder name, error upload with settings reset, and
 * opening Explorer. TryCatchShell is the common wrapper. Most callers, here and in other classes,
 * pass their work to it so that exceptions are logged and reported to an optional callback instead
 * of propagating.
 */
using _IXDEZA.Net;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace _IXDEZA
{
    public static class Tools
    {
        /// <summary>
        /// Queues the action on the thread pool and returns at once, and failed, if given, runs on
        /// that pool thread.
        /// </summary>
        public static void ThreadPoolTryCatch(Action Todo, Action<Exception> failed = null)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                TryCatchShell(Todo, failed);
            });
        }

        /// <summary>
        /// The specific handlers must come before the general Exception one. A thread abort is only
        /// logged, and failed is not called for it.
        /// </summary>
        public static void TryCatchShell(Action Todo, Action<Exception> failed = null, bool saveLog = true)
        {
            try
            {
                Todo();
            }
            catch (ThreadAbortException e)
            {
                Logger.Log(e);
            }
            catch (LoginRequiredException e)
            {
                Logger.Log(e);
                // The login dialog has to be created on the UI thread. Invoke blocks the calling
                // thread until the modal dialog closes, and only then is failed called.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    new LoginWindow() { Owner = (Application.Current as App)?.ProcessWindow }.ShowDialog();
                });
                if (failed != null) failed(e);
            }
            catch (HttpException e)
            {
                Logger.Log(e);
                if (failed != null) failed(e);
            }
            catch (Exception e)
            {
                Logger.Log(e);
                if (failed != null) failed(e);
            }
        }

        public static void CopyString(string content, bool copy = true)
        {
            try
            {
                // The second argument decides whether the text stays on the clipboard after the
                // program exits. Clipboard errors are logged, not thrown.
                Clipboard.SetDataObject(content, copy);
            }
            catch (Exception e)
            {
                Logger.Log("CopyString", e);
            }
        }

        public static void SlientDownload(string url, string filename, bool openFile = false)
        {
            Logger.Log($"静默下载{url}到{filename}");
            // This runs on the pool, so the method returns before the download finishes, and
            // failures reach only the log.
            ThreadPoolTryCatch(() => {
                using (WebClient client = new WebClient())
                    client.DownloadFile(url, filename);
                if (openFile)
                {
                    Process.Start(filename);
                }
            });
        }

        public static byte[] GetHash(string inputString)
        {
            HashAlgorithm algorithm = SHA1.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Produces the uppercase hex of the SHA-1 digest, so 20 bytes become 40 characters.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// 比较源版本是否大于目标版本
        /// </summary>
        /// <param name="v1">源版本</param>
        /// <param name="v2">目标版本</param>
        /// <returns></returns>
        public static bool CompareVersion(string v1, string v2)
        {
            var vArr1 = v1.Split('.');
            var vArr2 = v2.Split('.');
            for (int i = 0; i < 4; i++)
            {
                if (Convert.ToInt32(vArr1[i]) > Convert.ToInt32(vArr2[i]))
                {
                    return true;
                }
                else if (Convert.ToInt32(vArr1[i]) < Convert.ToInt32(vArr2[i]))
                {
                    return false;
                }
            }
            return false;
        }

        public static string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }

        public static object DeserializeObject(string value)
        {
            return JsonConvert.DeserializeObject(value);
        }

        public static string MD5Stream(string filePath)
        {
            //文件读取
            using(FileStream fs = File.Open(filePath, FileMode.Open))
            {
                return MD5Stream(fs);
            }
        }

        public static string MD5Stream(Stream stream)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            md5.ComputeHash(stream);
            byte[] hash = md5.Hash;
            md5.Clear();

            // An MD5 digest is 16 bytes, so the hex string is 32 characters.
            StringBuilder sb = new StringBuilder(32);  //正常是32位
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string AddNumToFilename(string orgFilename)
        {
            // Only existing directories are checked, and a name that is still free comes back
            // unchanged.
            if (!Directory.Exists(orgFilename))
            {
                return orgFilename;
            }
            string newFilename = orgFilename + "(1)";
            while (Directory.Exists(newFilename))
            {
                // If out and out(1) exist, the right-to-left regex finds the trailing (1), whose
                // digits are parsed, incremented and put back, giving out(2). The loop repeats
                // until no directory has that name.
                var match = filenameNumReg.Match(newFilename);
                var group = match.Captures[match.Captures.Count - 1];
                var nowNum = Convert.ToInt32(group.Value.Substring(1, group.Value.Length - 2));
                newFilename = newFilename.Substring(0, group.Index) + "(" + ++nowNum + ")" + newFilename.Substring(group.Index + group.Length, newFilename.Length - group.Index - group.Length);
            }
            return newFilename;
        }
        // Right to left, so the number appended last is the one matched.
        private static Regex filenameNumReg = new Regex(@"\([0-9]{1,3}\)", RegexOptions.RightToLeft);

        public static void UploadErrorFile(string filePath, bool resetSetting = false)
        {
            ThreadPoolTryCatch(() =>
            {
                CookiedHttp.GetCookiedHttp().UploadErrorFile(filePath);
                // Settings are reset only after the upload call returns without throwing.
                if (resetSetting)
                {
                    ResetSettings();
                }
            });
        }

        public static void ResetSettings()
        {
            var settings = Properties.Settings.Default;
            settings.Reset();
            settings.Save();
        }

        /// <summary>
        /// 打开目录
        /// </summary>
        /// <param name="path">目录或文件路径</param>
        /// <param name="isFile">是否是文件，默认不是</param>
        /// <returns>打开成功返回true，失败返回false</returns>
        public static bool OpenDirectory(string path, bool isFile = false)
        {
            if (!isFile)
            {
                if (Directory.Exists(path))
                {
                    //打开文件夹
                    Process.Start("explorer.exe", path);
                    return true;
                }
            }
            else
            {
                // For a file, Explorer's /select switch opens the containing folder with the file
                // highlighted. A path that does not exist returns false without starting anything.
                if (File.Exists(path))
                {
                    //打开文件夹
                    Process.Start("explorer.exe", "/select," + path);
                    return true;
                }
            }
            return false;
        }
    }
}
