/*
 * A WPF window that moves a batch of files one after another over a single WebClient, downloading
 * or uploading each by HTTP PUT, with a progress bar and a tip line. TransferFiles starts the
 * first file, and each completion starts the next. Upload completions are routed into the download
 * completion handler, so both directions share one count of successes and failures. At the end of
 * a batch the window either raises LastFileCompleted and closes, or offers to retry the failed
 * files in a new window. DownloadFromAsyncTask first fetches one file's info on a background
 * thread. The transfering flag blocks a second batch and tells Window_Closing whether closing must
 * cancel a transfer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows;


namespace _IXDEZA.Net
{
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Invoked on a background thread by DownloadFromAsyncTask, so it may block, for example
        /// while fetching a link.
        /// </summary>
        public delegate TransferFileInfo FileInfoProvider();

        /// <summary>
        /// Raised only when every file in the batch succeeded, just before the window closes; retry
        /// windows receive the same subscribers.
        /// </summary>
        public event AsyncCompletedEventHandler LastFileCompleted;

        public bool TransferSucceeded
        {
            get { return transferSucceeded; }
            set { transferSucceeded = value; }
        }
        /// <summary>
        /// Set by TransferFiles and indexed by fileIndex; null until a batch starts.
        /// </summary>
        public List<TransferFileInfo> FileInfos;            // 本次任务的文件信息
        /// <summary>
        /// Points at the file in flight; it advances after each completion, whether that file
        /// succeeded or failed.
        /// </summary>
        private int fileIndex;
        /// <summary>
        /// The batch counts as successful only when this equals FileInfos.Count.
        /// </summary>
        private int completedCount;
        private Thread asyncThread;
        /// <summary>
        /// True from the start of a batch or link fetch until it ends; while true, new batches are
        /// ignored and closing asks for confirmation.
        /// </summary>
        private bool transfering;
        private bool transferSucceeded;

        /// <summary>
        /// A WebClient runs one async operation at a time, which is why files are chained from the
        /// completion handler rather than started together.
        /// </summary>
        public WebClient Downloader = new WebClient();

        /// <summary>
        /// Holds the failed entries, which become the batch of a retry window.
        /// </summary>
        private List<TransferFileInfo> errorFileInfos = new List<TransferFileInfo>(); // 传输出现问题的文件

        private static Properties.Settings settings = Properties.Settings.Default;

        /// <summary>
        /// When true, the folder is not opened after success; this is copied to retry windows.
        /// </summary>
        public bool update = false;

        public DownloadWindow(bool? openDirectory = null)
        {
            InitializeComponent();
            // A null argument keeps the checkbox state set in the markup.
            openDirCB.IsChecked = openDirectory ?? openDirCB.IsChecked;

            Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
            Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;
            Downloader.UploadProgressChanged += Downloader_UploadProgressChanged;
            Downloader.UploadDataCompleted += Downloader_UploadDataCompleted;
        }

        public void SetTip(string tip)
        {
            // Goes through the dispatcher so background threads can call it; does nothing if there
            // is no current Application.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                tipTB.Text = tip;
            });
        }

        public void DownloadFromAsyncTask(FileInfoProvider fileInfoGetter)
        {
            if (transfering) return;
            // Set before the thread starts, so a second call made while the link is being fetched
            // returns at once.
            transfering = true;
            asyncThread = new Thread(() =>
            {
                Tools.TryCatchShell(() =>
                {
                    SetTip("正在获取下载链接");
                    TransferFileInfo info = fileInfoGetter();
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // Must be cleared first, because TransferFiles returns without doing
                        // anything while transfering is true.
                        transfering = false;
                        TransferFiles(new List<TransferFileInfo>() { info });
                    });
                }, ex =>
                {
                    // An abort from Window_Closing may also land here; this thread is then being
                    // aborted, so closing shows no failure tip.
                    if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                    {
                        SetTip("下载失败：" + ex.Message);
                    }
                    transfering = false;
                }, true);
            })
            { IsBackground = true };
            asyncThread.Start();
        }

        public void TransferFiles(List<TransferFileInfo> fileInfos)
        {
            // An empty list does nothing and leaves transfering unchanged.
            if (fileInfos.Count == 0) return;
            if (transfering) return;
            transfering = true;
            FileInfos = fileInfos;
            totalCountTB.Text = fileInfos.Count.ToString();
            TransferFileAsync(fileInfos[0]);
        }

        private void TransferFileAsync(TransferFileInfo info)
        {
            if (info.Type == TransferType.download)
            {
                tipTB.Text = $@"正在下载：{Path.GetFileName(info.Filename)}";
                // info travels as the user state and comes back in e.UserState for the failure
                // log.
                Downloader.DownloadFileAsync(new Uri(info.Url), info.Filename, info);
            }
            else
            {
                tipTB.Text = $@"正在上传：{Path.GetFileName(info.Filename)}";
                // The whole file is read into memory and sent as the PUT body; a read error throws
                // here, before any completion event.
                Downloader.UploadDataAsync(new Uri(info.Url), "PUT", System.IO.File.ReadAllBytes(info.Filename), info);
            }
        }

        private void Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            processBar.Value = e.ProgressPercentage;
        }

        private void Downloader_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            processBar.Value = e.ProgressPercentage;
        }

        private void Downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {

            try {
                // Cancellation comes from Window_Closing's CancelAsync while the window is already
                // closing.
                if (e.Cancelled)
                {
                    Close();
                    return;
                }
                if (e.Error == null)
                    completedCount++;
                else
                {
                    // fileIndex still points at the finished file here, because it is advanced
                    // only after this.
                    errorFileInfos.Add(FileInfos[fileIndex]);
                    SetTip("下载失败" + e.Error.Message);
                    TransferFileInfo tmp = (TransferFileInfo)e.UserState;
                    Logger.Log(string.Format("下载文件{0}到{1}失败", tmp.Url, tmp.Filename), e.Error);
                }
                ++fileIndex;
                // Example with 3 files where the second fails: after the third, completedCount is
                // 2 and fileIndex is 3, so this test fails and the retry branch below runs.
                if (FileInfos.Count == completedCount)
                {
                    LastFileCompleted?.Invoke(this, e);
                    transfering = false;
                    transferSucceeded = true;
                    bool? openDir = openDirCB.IsChecked;
                    if (openDir == true && !update)
                    {
                        // Only the first download's folder is opened, and only once.
                        foreach (TransferFileInfo i in FileInfos)
                        {
                            if (i.Type == TransferType.download)
                            {
                                Tools.OpenDirectory(i.Filename, true);
                                break;
                            }
                        }
                    }
                    Close();
                }
                else if (fileIndex == FileInfos.Count)  // 失败重试
                {
                    // fileIndex equals the file count here, so this difference is the number of
                    // failures.
                    bool? res = MessageBox.Show(this, $@"有{fileIndex - completedCount}个文件传输失败，是否重试？", "确认", MessageBoxButton.YesNo);
                    if (res == true)
                    {
                        // Failed files are retried in a new window while this one closes. It takes
                        // over this window's settings and LastFileCompleted subscribers.
                        DownloadWindow retryWindow = new DownloadWindow(openDirCB.IsChecked);
                        retryWindow.LastFileCompleted += LastFileCompleted;
                        retryWindow.update = update;
                        retryWindow.TransferFiles(errorFileInfos);
                        retryWindow.Show();
                    }
                    // Cleared before Close so Window_Closing closes without asking for
                    // confirmation.
                    transfering = false;
                    Close();
                }
                else
                {
                    completedCountTB.Text = completedCount.ToString();
                    TransferFileAsync(FileInfos[fileIndex]);
                }
            } catch (Exception ex)
            {
                // Any error in this chain shows a box and is logged; the window stays open, and no
                // further file is started.
                MessageBox.Show(this, $"文件传输出现问题:{ex.Message}\n{ex.StackTrace}");
                Logger.Log($"Downloader_DownloadFileCompleted", ex);
            }

        }

        private void Downloader_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            // Rewrapped so uploads go through the same counting, retry and close logic as
            // downloads.
            Downloader_DownloadFileCompleted(sender, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Tools.TryCatchShell(() =>
            {
                if (!transfering) return;
                bool? drt = MessageBox.Show(this, "关闭此窗口将取消文件传输，确定？", "警告", MessageBoxButton.OKCancel);
                if (drt == true)
                {
                    // The cancel also raises a Cancelled completion, which calls Close again.
                    Downloader.CancelAsync();
                    Downloader.Dispose();
                    try { asyncThread?.Abort(); } catch (Exception) { }
                    // Read before the background loop, because fileIndex may change after closing.
                    // Only a partial download is deleted: an upload's file is the user's own, and
                    // while the link is still being fetched there is no file yet.
                    string currentFileName = FileInfos?[fileIndex].Type == TransferType.download ? FileInfos[fileIndex].Filename : null;
                    Tools.ThreadPoolTryCatch(() =>
                    {
                        for (int i = 0; i < 50; i++)// 阻塞50次，200ms一次
                        {
                            Thread.Sleep(200);
                            // File.Exists returns false for null, so without a partial download
                            // the loop ends after the first wait.
                            if (!File.Exists(currentFileName)) break;
                            // Deletion can fail while the WebClient still holds the file; the loop
                            // retries every 200 ms for up to about 10 seconds.
                            try { File.Delete(currentFileName); } catch (IOException) { }
                        }
                    });
                }
                else
                {
                    // Keeps the window open, and the transfer carries on.
                    e.Cancel = true;
                }
            }, saveLog: true);
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Tools.TryCatchShell(() =>
            {
                // Lets the user drag the window by pressing anywhere on it.
                DragMove();
            }, saveLog: true);
        }
    }

}
