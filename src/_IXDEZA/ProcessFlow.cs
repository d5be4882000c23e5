/*
 * Takes one photo through a server-side ID-photo pipeline: the image is shrunk to an upload size,
 * uploaded, turned into a headshot for the chosen Spec, beautified for the chosen level and
 * background, and finally downloaded at full quality for saving or printing. Property setters,
 * which may run on the UI thread, only record new inputs and raise flags such as needUpload,
 * needGetIDPhoto and needBeautify. A background thread started in the constructor polls those
 * flags in Process and does the network work in that order. Results come back through setters that
 * build WPF BitmapSource previews and raise PropertyChanged, while ProcessEvent reports busy
 * state, saves, prints and errors. PreSave, Save and Print run GetFinalIDPhoto on the thread pool,
 * using the ossKey from the upload and the crop rectangle from the headshot step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Windows;
using _IXDEZA.Net;
using _IXDEZA.Print;
using _IXDEZA.ImageUtils;
namespace _IXDEZA
{
    /// <summary>
    /// Implements IDisposable to stop the worker thread and release the GDI+ bitmaps it holds, so
    /// the owner must call Dispose when the photo is closed.
    /// </summary>
    class ProcessFlow : INotifyPropertyChanged, IDisposable
    {
        #region Properties
        /// <summary>
        /// Parallel lists shared by every instance: entry i of ListFblevel and entry i of
        /// ListBackgroudColor together name the beautify request whose image is cached as
        /// cache\i.png. Both are guarded by locking ListFblevel and are emptied together when a
        /// Spec is set.
        /// </summary>
        public static List<FBLevel> ListFblevel = new List<FBLevel>();
        public static List<BackgroundColor> ListBackgroudColor = new List<BackgroundColor>();
        private CookiedHttp cookiedHttp;

        /// <summary>
        /// Preview bounds in device pixels, scaled from fixed sizes by the screen scale; with
        /// ScreenScaleX of 1.5 the width is (int)544.5 = 544.
        /// </summary>
        public static int IDPPreviewMaxWidth { get; set; } = (int)(363 * ConstValues.ScreenScaleX);
        public static int IDPPreviewMaxHeight { get; set; } = (int)(507 * ConstValues.ScreenScaleY);
        /// <summary>
        /// Written under LargeIDPhotoLock in GetIDPhotoWM from the downloaded foreground and mask,
        /// then merged into beautifulpic.
        /// </summary>
        private BitmapBytesCache LargeIDPhotoBBC;//人像图拆分背景模特和描边得到的BGR和mask

        /// <summary>
        /// 合成最终大图
        /// </summary>
        private Bitmap orgCutBmpFinal;

        /// <summary>
        /// Set by GetFinalIDPhoto and cleared by the Spec setter; PreSave skips its server round
        /// trip while it is true, but Save and Print fetch again every time.
        /// </summary>
        public bool OnceSaved { get; private set; }
        #endregion
        #region ctor
        /// <summary>
        /// Both argument checks run before any state is set. Assigning OriginalImagePath already
        /// queues the resize on the thread pool, so the upload may be flagged before or after the
        /// worker starts; canProcess is set before Start because the loop ends at once if it reads
        /// false.
        /// </summary>
        public ProcessFlow(string imagePath, CookiedHttp cookiedHttp, FBLevel defaultFBLevel)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                throw new ArgumentNullException("imagePath");
            }
            this.cookiedHttp = cookiedHttp ?? throw new ArgumentNullException("cookiedHttp");
            OriginalImagePath = imagePath;
            FBLevel = defaultFBLevel;


            ProcessThread = new Thread(Process);
            // A background thread does not keep the process alive when the application exits.
            ProcessThread.IsBackground = true;
            canProcess = true;
            ProcessThread.Start();
        }
        #endregion
        #region fields
        /// <summary>
        /// Server key of the uploaded image, written by the worker after upload; every step that
        /// calls the server waits while it is null.
        /// </summary>
        private string ossKey;
        /// <summary>
        /// Server picture name from the last beautify request; GetFinalIDPhoto overwrites it and
        /// passes it to GetFinalPics.
        /// </summary>
        private string picname;
        private string originalImagePath;
        private string resizedImagePath;
        private Spec spec;
        private FBLevel fBLevel;
        private BackgroundColor selectBackground;
        /// <summary>
        /// Headshot built by GetIDPhotoWM before beautifying; processChangecolor recolours it, and
        /// the beautify step waits while it is null.
        /// </summary>
        private Bitmap beautifulpic;
        /// <summary>
        /// Full-quality headshot from GetFinalIDPhoto, the source of every saved and printed JPEG.
        /// </summary>
        private Bitmap finalpic;
        readonly object SmallIDPhotoLock = new object();
        /// <summary>
        /// Taken in GetIDPhotoWM around building LargeIDPhotoBBC and publishing the headshot.
        /// </summary>
        readonly object LargeIDPhotoLock = new object();
        private BitmapSource originalImageThumb;
        private Bitmap originalCutBitmap;
        private BitmapSource originalCutThumb;
        private Bitmap iDPhotoBitmap;
        private BitmapSource iDPhotoPreviewBS;
        private BitmapSource largeIDPhotoPreviewBS;
        private Bitmap largeIDPhotoBitmap_OG;
        private BitmapSource largeIDPhotoPreviewBS_OG;

        private Thread ProcessThread;

        /// <summary>
        /// Loop condition of Process; Dispose sets it false.
        /// </summary>
        private bool canProcess;
        /// <summary>
        /// Latch for ThreadPoolTryCatch: once a thread-pool job has reported an error, later job
        /// failures run only their failed action, and nothing in this class clears it.
        /// </summary>
        private bool processFailed;
        /// <summary>
        /// Crop region returned with the headshot; GetFinalIDPhoto reuses it on its third image.
        /// </summary>
        private System.Drawing.Rectangle CropRectangle;
        private bool specChanged = true;
        /// <summary>
        /// Starts true so the first headshot is beautified; raised again by FBLevel,
        /// SelectBackground, GetIDPhotoWM and GetFinalIDPhoto, and cleared by the worker before it
        /// starts, so a change during the work causes another pass.
        /// </summary>
        private bool needBeautify = true;//是否需要再美化
        /// <summary>
        /// Only the Spec setter raises it, so no headshot is fetched until a Spec is assigned.
        /// </summary>
        private bool needGetIDPhoto;//是否需要取大头照
        private bool needOriginalCutThumb;//是否需要取原图抠图结果
        /// <summary>
        /// Raised by ResizedImagePath once the thumbnail is built; the worker clears it before
        /// uploading.
        /// </summary>
        private bool needUpload;//是否需要上传
        private bool maskVisible;


        /// <summary>
        /// Print sheet built by the IDPhotoBitmap setter from the headshot at the spec's pixel size
        /// and DPI.
        /// </summary>
        private Bitmap compositionBitmap;
        private BitmapSource compositionPreviewBS;
        #endregion
        #region property
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Carries busy state from MaskVisible, the PreSaved, Saved and Printed notices, and
        /// exceptions, raised on whichever thread did the work.
        /// </summary>
        public event EventHandler<ProcessEventArgs> ProcessEvent;
      
        /// <summary>
        /// Every set raises ProcessEvent with the value, even if it is unchanged; the worker and
        /// the thread-pool jobs set it true around long steps and false when they end or fail.
        /// </summary>
        public bool MaskVisible
        {
            get
            {
                return maskVisible;
            }
            set
            {
                maskVisible = value;
                ProcessEvent?.Invoke(this, new ProcessEventArgs(value));
            }
        }


        /// <summary>
        /// 原图路径
        /// </summary>
        public string OriginalImagePath
        {
            get
            {
                return originalImagePath;
            }
            // The resize runs on the thread pool, so this setter returns before ResizedImagePath
            // exists; a resize failure is reported through ThreadPoolTryCatch and leaves the
            // upload unflagged.
            set
            {
                originalImagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalImagePath"));
                ThreadPoolTryCatch(() =>
                {
                    Logger.Log("OriginalImagePath " + OriginalImagePath);
                    string tmpPath = TempFileManger.GetTempFileName(".tmp");
                    // Writes a copy limited by ConstValues.MaxUploadImageSize into the new temp
                    // file, which becomes the upload source.
                    ImageUtil.ChangeImgMaxSize(originalImagePath, tmpPath, ConstValues.MaxUploadImageSize, -1);
                    ResizedImagePath = tmpPath;
                });
            }
        }
        /// <summary>
        /// 上传path
        /// </summary>
        public string ResizedImagePath
        {
            get
            {
                return resizedImagePath;
            }
            // Runs on the thread pool, called from the OriginalImagePath job.
            private set
            {
                resizedImagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ResizedImagePath"));
                using (FileStream fs = new FileStream(ResizedImagePath, FileMode.Open))
                {
                    Bitmap bmp = new Bitmap(fs);
                    // Dispatcher.Invoke blocks until the UI thread has made the thumbnail, so bmp
                    // is disposed only after that use; with no Application the thumbnail is
                    // skipped but the upload is still flagged.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        OriginalImageThumb = ImageUtil.BitmapToTransformedBS(bmp);
                    });
                    bmp.Dispose();
                }
                // Set last, so a file that fails to open or decode is never uploaded.
                needUpload = true;
            }
        }

      
        /// <summary>
        /// 当前设置的证件规格
        /// </summary>
        public Spec Spec
        {
            get
            {
                return spec;
            }
            set
            {
                // A new spec makes every cached beautified image stale. The cache folder and both
                // static lists are cleared together so that list indexes and file names stay in
                // step. The worker's cache look-up and cache write take the same lock.
                lock (ListFblevel)
                {
                    if(System.IO.Directory.Exists(CachedPath))
                    {
                        DirectoryInfo direction = new DirectoryInfo(CachedPath);
                        direction.Delete(true);
                    }
                    ListFblevel.Clear();
                    ListBackgroudColor.Clear();
                }
                // With the headshot and previews cleared, the worker's beautify step waits until
                // GetIDPhotoWM fetches a headshot for the new spec.
                spec = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Spec"));
                // Shows the busy mask while the new headshot is fetched; the beautify step that
                // follows it, or the worker's error handler, hides it again.
                MaskVisible = true;
                IDPhotoPreviewBS = null;//大头照预览置空；
                beautifulpic = null;//待美化大头照置空；
                IDPhotoBitmap = null;
                LargeIDPhotoBitmap_OG = null;
                needGetIDPhoto = true;
                // Makes the next PreSave fetch final images for the new spec.
                OnceSaved = false;
                specChanged = true;
            }
        }
        /// <summary>
        /// 美化程度
        /// </summary>
        public FBLevel FBLevel
        {
            get
            {
                return fBLevel;
            }
            set
            {
                // Only flags the worker; the new level is read when the beautify step runs, and
                // SelectBackground works the same way.
                fBLevel = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FBLevel"));
                needBeautify = true;
            }
        }
        /// <summary>
        /// 当前背景
        /// </summary>
        public BackgroundColor SelectBackground
        {
            get
            {
                return selectBackground;
            }
            set
            {
                selectBackground = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectBackground"));
                needBeautify = true;
            }
        }
        /// <summary>
        /// 原图缩略图
        /// </summary>
        public BitmapSource OriginalImageThumb
        {
            get
            {
                return originalImageThumb;
            }
            private set
            {
                originalImageThumb = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalImageThumb"));
            }
        }
        /// <summary>
        /// 原图抠图结果
        /// </summary>
        Bitmap OriginalCutBitmap
        {
            get
            {
                return originalCutBitmap;
            }
            // A null value leaves the previous thumbnail in place.
            set
            {
                originalCutBitmap = value;
                if (originalCutBitmap != null)
                {
                    OriginalCutThumb = ImageUtil.BitmapToBitmapSource(originalCutBitmap);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalCutBitmap"));
            }
        }
       
        /// <summary>
        /// 原图抠图缩略图
        /// </summary>
        public BitmapSource OriginalCutThumb
        {
            get
            {
                return originalCutThumb;
            }
            private set
            {
                originalCutThumb = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalCutThumb"));
            }
        }
        /// <summary>
        /// 待美化大头照
        /// </summary>
        Bitmap IDPhotoBitmap
        {
            get
            {
                return iDPhotoBitmap;
            }
            set
            {
                // A non-null value rebuilds, in order, the small preview (which also replaces the
                // large preview), a copy scaled to the spec's PixelWidth by PixelHeight, and the
                // print sheet from that copy at the spec's DPI, after which the scaled copy is
                // disposed. Spec must be set whenever a non-null value arrives.
                iDPhotoBitmap = value;
                if (iDPhotoBitmap != null)
                {
                    IDPhotoPreviewBS = ImageUtil.BitmapToBitmapSource(iDPhotoBitmap);
                    Bitmap changedSizeAndDPI = ImageUtil.ChangeImgSize(iDPhotoBitmap, this.Spec.PixelWidth, this.Spec.PixelHeight, PixelFormat.Undefined, false);
                    CompositionBitmap = CompositionTool.Composition(changedSizeAndDPI, this.Spec.DPI);
                    changedSizeAndDPI.Dispose();
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IDPhotoBitmap"));
            }
        }
        /// <summary>
        /// 小图预览
        /// </summary>
        public BitmapSource IDPhotoPreviewBS
        {
            get
            {
                return iDPhotoPreviewBS;
            }
            private set
            {
                // Non-null values are mirrored into LargeIDPhotoPreviewBS; a null, as set on a
                // Spec change, leaves the large preview showing the old image.
                iDPhotoPreviewBS = value;
                if (iDPhotoPreviewBS != null)
                {
                    LargeIDPhotoPreviewBS = iDPhotoPreviewBS;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IDPhotoPreviewBS"));
            }
        }
        /// <summary>
        /// 大图预览
        /// </summary>
        public BitmapSource LargeIDPhotoPreviewBS
        {
            get
            {
                return largeIDPhotoPreviewBS;
            }
            private set
            {
                largeIDPhotoPreviewBS = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LargeIDPhotoPreviewBS"));
            }
        }
        /// <summary>
        /// 原生大头照
        /// </summary>
        Bitmap LargeIDPhotoBitmap_OG
        {
            get
            {
                return largeIDPhotoBitmap_OG;
            }
            set
            {
                // A null value keeps the old LargeIDPhotoPreviewBS_OG.
                largeIDPhotoBitmap_OG = value;
                if(largeIDPhotoBitmap_OG!=null)
                {
                    LargeIDPhotoPreviewBS_OG = ImageUtil.BitmapToBitmapSource(largeIDPhotoBitmap_OG);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LargeIDPhotoBitmap_OG"));
            }
        }
        /// <summary>
        /// 原生大头照大图预览
        /// </summary>
        public BitmapSource LargeIDPhotoPreviewBS_OG
        {
            get
            {
                return largeIDPhotoPreviewBS_OG;
            }
            private set
            {
                largeIDPhotoPreviewBS_OG = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LargeIDPhotoPreviewBS_OG"));
            }
        }
        

        Bitmap CompositionBitmap
        {
            get
            {
                return compositionBitmap;
            }
            set
            {
                compositionBitmap = value;
                if (compositionBitmap != null)
                {
                    CompositionPreviewBS = ImageUtil.BitmapToBitmapSource(compositionBitmap);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CompositionBitmap"));
            }
        }
        public BitmapSource CompositionPreviewBS
        {
            get
            {
                return compositionPreviewBS;
            }
            private set
            {
                compositionPreviewBS = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CompositionPreviewBS"));
            }
        }
        #endregion
        #region method
        /// <summary>
        /// Fetches the final images in the background without writing files; after one success it
        /// does nothing until the Spec changes. On failure the mask is hidden and the error goes
        /// through ThreadPoolTryCatch.
        /// </summary>
        public void PreSave()
        {
            if (OnceSaved)
            {
                return;
            }
            ThreadPoolTryCatch(() =>
            {
                MaskVisible = true;
                GetFinalIDPhoto();
                MaskVisible = false;
            }, ex => MaskVisible = false);
        }
        /// <summary>
        /// Fetches the final images again, then writes four files into selectDir: the cut-out PNG,
        /// the large JPEG at default quality, the JPEG at the spec's exact pixel size kept between
        /// its minimum and maximum byte sizes, and the print sheet built from that sized copy. The
        /// three JPEGs carry the spec's DPI, and every name needs Spec and SelectBackground set.
        /// </summary>
        public void Save(string selectDir)
        {
            Logger.Log("Save");
            ThreadPoolTryCatch(() =>
            {
                MaskVisible = true;
                GetFinalIDPhoto();
                ImageUtil.SaveToPng(orgCutBmpFinal, Path.Combine(selectDir, OrgCutImageName), -1);
                ImageUtil.SaveToJpeg(finalpic, Path.Combine(selectDir, LargeIDPhotoName), ConstValues.DefaultJpgQuality, dpi: spec.DPI);
                //变化的尺寸也有DPI值
                Bitmap changedSizeAndDPI = ImageUtil.ChangeImgSize(finalpic, this.Spec.PixelWidth, this.Spec.PixelHeight, PixelFormat.Undefined, false);
                ImageUtil.SaveToJpeg(changedSizeAndDPI, Path.Combine(selectDir, ActualIDphotoName), spec.MinFileSizeByte, spec.MaxFileSizeByte, spec.DPI);
                // Built from the sized copy with the same call the IDPhotoBitmap setter uses for
                // the preview sheet.
                Bitmap compositionBmp = CompositionTool.Composition(changedSizeAndDPI, spec.DPI);
                ImageUtil.SaveToJpeg(compositionBmp, Path.Combine(selectDir, CompositionedidPhotoName), ConstValues.DefaultJpgQuality, dpi: spec.DPI);
                changedSizeAndDPI.Dispose();
                compositionBmp.Dispose();
                MaskVisible = false;
                ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.Saved, selectDir));
            }, ex => MaskVisible = false);
        }
        public void Print(PrintDialog printDialog)
        {
            Logger.Log("Print");
            // Builds the same sized copy and print sheet as Save, without writing files. The
            // FixedDocument is a WPF element, so it is built and printed on the UI thread; Invoke
            // blocks, so the bitmaps are disposed only after the job is handed to the printer. The
            // job name is the original file name without extension followed by ActualIDphotoName.
            ThreadPoolTryCatch(() =>
            {
                MaskVisible = true;
                GetFinalIDPhoto();
                Bitmap changedSizeAndDPI = ImageUtil.ChangeImgSize(finalpic,  this.Spec.PixelWidth, this.Spec.PixelHeight, PixelFormat.Undefined, false);
                Bitmap compositionBmp = CompositionTool.Composition(changedSizeAndDPI, spec.DPI);
                BitmapSource bs = ImageUtil.BitmapToBitmapSource(compositionBmp);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    FixedDocument docment = PrintHelper.GenerateDocument(bs, printDialog, false);
                    printDialog.PrintDocument(docment.DocumentPaginator, Path.GetFileNameWithoutExtension(OriginalImagePath) + ActualIDphotoName);
                });

                changedSizeAndDPI.Dispose();
                compositionBmp.Dispose();
                MaskVisible = false;
                ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.Printed));
            }, ex => MaskVisible = false);
        }
        #endregion
        #region private
        /// <summary>
        /// 这个自动化工具方法会捕获异常，并且发出异常事件。使用时不需要额外的异常处理。
        /// </summary>
        /// <param name="todo"></param>
        /// <param name="failed">除抛出异常以外的处理</param>
        private void ThreadPoolTryCatch(Action todo, Action<Exception> failed = null)
        {
            // Hands Tools.ThreadPoolTryCatch a handler that runs the caller's failed action first
            // and raises ProcessEvent only while processFailed is false; with two failing jobs the
            // first is reported and the second only runs its failed action.
            Tools.ThreadPoolTryCatch(todo, (ex) =>
             {
                 failed?.Invoke(ex);
                 if (processFailed)
                 {
                     return;
                 }
                 processFailed = true;
                 ProcessEvent?.Invoke(this, new ProcessEventArgs(ex));
             });
        }
        private string OrgCutImageName
        {
            get
            {
                return ConstValues.OrgCutImageName;
            }
        }
        /// <summary>
        /// The three name properties format the spec and background names into ConstValues
        /// templates, so they throw if Spec or SelectBackground is null.
        /// </summary>
        private string LargeIDPhotoName
        {
            get
            {
                return string.Format(ConstValues.LargeIDPhotoName, spec.Name, SelectBackground.Name);
            }
        }
        private string ActualIDphotoName
        { 
            get 
            {
                return string.Format(ConstValues.ActualIDphotoName, spec.Name, SelectBackground.Name);
            }
        }
        private string CompositionedidPhotoName
        {
            get
            {
                return string.Format(ConstValues.CompositionedidPhotoName, spec.Name, SelectBackground.Name);
            }
        }
        private void GetOriginalCutThumb()
        {
            // Called on the thread pool by the worker once ossKey and Spec exist; the downloaded
            // cut-out is decoded straight into OriginalCutThumb, so OriginalCutBitmap is left
            // unset.
            string originalCutThumb = cookiedHttp.GetOriginalCutThumb(ossKey);//这个链接GetOriginalCutThumb抠图结果
            using (MemoryStream ms = new MemoryStream(new WebClient().DownloadData(originalCutThumb)))
            {
                OriginalCutThumb = ImageUtil.StreamToBitmapImage(ms);
            }
        }
        /// <summary>
        /// 获取带描边和水印的证件照预览图
        /// </summary>
        /// <returns></returns>
        private void GetIDPhotoWM()
        {
            Logger.Log("GetIDPhotoWM " + this.Spec.ID);
            //这个链接可得大头照预览以及它自己的拆分
            Tuple<string, string, Rectangle> returndata = cookiedHttp.GetIDPhotoWM(ossKey, this.Spec.ID, FBLevel);
            // The tuple holds the foreground address, the mask address and the crop rectangle, in
            // that order, for the current spec and FBLevel.
            string idpFgUrl = returndata.Item1;
            string maskUrl = returndata.Item2;
            byte[] idpFgBin = new WebClient().DownloadData(idpFgUrl);
            byte[] maskBin = new WebClient().DownloadData(maskUrl);
            CropRectangle = returndata.Item3;
            MemoryStream LargeIDPhotomsFg = new MemoryStream(idpFgBin);
            MemoryStream LargeIDPhotomsMask = new MemoryStream(maskBin);
            Bitmap LargeIDPhotoImgFg = new Bitmap(LargeIDPhotomsFg);
            // Copies of both downloads go to the temp folder under fixed names.
            ImageUtil.SaveToTempPath(LargeIDPhotoImgFg, "IDPFgBmpWM.jpg");
            Bitmap LargeIDPhotoImgMask = new Bitmap(LargeIDPhotomsMask);
            ImageUtil.SaveToTempPath(LargeIDPhotoImgMask, "IDPMaskBmp.jpg");

            //人像图拆分背景模特和描边得到的BGR和mask

            lock (LargeIDPhotoLock)
            {
                // The cache keeps foreground pixels and mask apart, and the merge combines them
                // into the single headshot bitmap.
                LargeIDPhotoBBC = new BitmapBytesCache(LargeIDPhotoImgFg, LargeIDPhotoImgMask);
                beautifulpic = ImageUtil.MergeFGAndMaskToPng(LargeIDPhotoBBC);//这是生成大头照预览
            }
            lock (LargeIDPhotoLock)
            {
                // The iDPhotoBitmap field is written directly, so the IDPhotoBitmap setter's preview
                // and composition sheet are not built yet. They are built once beautifying assigns
                // IDPhotoBitmap. LargeIDPhotoBitmap_OG goes through its setter so the unbeautified
                // large preview appears at once.
                iDPhotoBitmap = beautifulpic;
                LargeIDPhotoBitmap_OG = beautifulpic;
            }
            // The streams and decoded downloads are released only after the merge has used them.
            LargeIDPhotomsFg.Dispose();
            LargeIDPhotomsMask.Dispose();
            LargeIDPhotoImgFg.Dispose();
            LargeIDPhotoImgMask.Dispose();
            // The beautify check follows this step in Process, so the new headshot is beautified
            // in the same loop pass.
            needBeautify = true;
            if ((ProcessThread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
            {
                ProcessThread.Start();
                canProcess = true;
            }
        }
        /// <summary>
        /// 获取最终大头照和抠图结果
        /// </summary>
        private void GetFinalIDPhoto()
        {
            // Repeats the beautify request for the current level and background to get the
            // server's picture name, then asks for the final set and reads four entries by
            // position: 0 foreground and 1 mask for the cut-out, then 2 and 3, the last being the
            // final headshot. A shorter list throws ArgumentOutOfRangeException, which the calling
            // job reports.
            List<string> listUrl = cookiedHttp.GetbeautifulPic(ossKey, fBLevel, SelectBackground);
            picname = listUrl[1];
            List<string> listfinalurl = cookiedHttp.GetFinalPics(ossKey, picname);
            MemoryStream ms = new MemoryStream(new WebClient().DownloadData(listfinalurl[0]));
            Bitmap tempbmp = new Bitmap(ms);
            int width = tempbmp.Width;
            int height = tempbmp.Height;
            // Both buffers are taken with the flag true and merged using the foreground's width
            // and height.
            byte[] tempbytes = ImageUtil.GetBGR24Buffer(tempbmp, true);
            ms.Close();

            MemoryStream ms2 = new MemoryStream(new WebClient().DownloadData(listfinalurl[1]));
            Bitmap tempbmp2 = new Bitmap(ms2);
            byte[] tempbytes2 = ImageUtil.GetMaskBuffer(tempbmp2, true);
            ms2.Close();



            // The previous final cut-out is disposed just before it is replaced; Save writes this
            // one as the PNG.
            orgCutBmpFinal?.Dispose();
            orgCutBmpFinal = ImageUtil.MergeFGAndMaskToPng(tempbytes, tempbytes2, width, height);//这个结果留着预览

            //去掉描边
            MemoryStream ms3 = new MemoryStream(new WebClient().DownloadData(listfinalurl[2]));
            Bitmap tempbmp3 = new Bitmap(ms3);
            ImageUtil.CropImage(tempbmp3, CropRectangle, true).Dispose();
            ms3.Close();
            //得到大头照
            MemoryStream ms4 = new MemoryStream(new WebClient().DownloadData(listfinalurl[3]));
            // The previous final headshot is disposed just before it is replaced.
            finalpic?.Dispose();
            finalpic = new Bitmap(ms4);

            // Raising needBeautify makes the worker rerun its beautify step with the current level
            // and background.
            needBeautify = true;
            OnceSaved = true;
            ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.PreSaved));
        }

        /// <summary>
        /// 内部处理循环
        /// </summary>
        private void Process()
        {
            // Runs on the worker thread until canProcess is false. Each pass checks the flags in a
            // fixed order: upload, cut-out thumbnail, headshot, beautify. Each step clears its
            // flag before working, so a setter that raises it meanwhile causes a rerun. A pass
            // that skips the beautify step sleeps 10 ms, so an idle loop polls about a hundred
            // times a second.
            while (canProcess)
            {
                try
                {
                    #region 若需要上传
                    if (needUpload)
                    {
                        needUpload = false;
                        ossKey = cookiedHttp.UploadPictrue(ResizedImagePath);//如果重复上传同一张图片，返回已上传到服务器上的这个图片的信息
                        // A new upload also asks for a new cut-out thumbnail, which still waits
                        // for a Spec.
                        needOriginalCutThumb = true;
                    }
                    #endregion
                    #region  若需要抠图结果
                    if (needOriginalCutThumb && ossKey != null && Spec != null)
                    {
                        needOriginalCutThumb = false;
                        // Fetched on the thread pool so the headshot step is not delayed; its
                        // errors go through ThreadPoolTryCatch rather than the catch below.
                        ThreadPoolTryCatch(() =>
                        {
                            GetOriginalCutThumb();
                        });
                    }
                    #endregion
                    #region 若需要获取大头照
                    if (needGetIDPhoto && ossKey != null)
                    {
                        needGetIDPhoto = false;
                        // Runs inline; an exception here is caught below with needGetIDPhoto
                        // already false, so the headshot is not retried until Spec is set again.
                        GetIDPhotoWM();
                    }
                    #endregion
                    #region  若需要美化

                    // beautifulpic and iDPhotoBitmap are both set only by GetIDPhotoWM and cleared by
                    // a spec change. Beautifying therefore waits for a headshot for the current spec.
                    if (needBeautify && beautifulpic != null && iDPhotoBitmap != null)
                    {
                        needBeautify = false;
                        Logger.Log("Beautify");
                        MaskVisible = true;
                        // ProcessIDPhoto loads Beautiful_Bitmap from the server or the cache, and
                        // processChangecolor then publishes it, so the two calls must stay in this
                        // order.
                        ProcessIDPhoto(SelectBackground, fBLevel, ossKey);
                        processChangecolor(SelectBackground);                      
                        if (iDPhotoBitmap != null)
                        {
                            ImageUtil.SaveToTempPath(iDPhotoBitmap, "BeautifiedIDPhotoImage.jpg");
                        }
                        MaskVisible = false;
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                    #endregion
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    MaskVisible = false;
                    ProcessEvent?.Invoke(this, new ProcessEventArgs(ex));
                }

            }
        }
        //美化结果命令
        private void ProcessIDPhoto(BackgroundColor color,FBLevel fBLevel,string occkey)
        {
            // Looks up the level and colour pair in the shared cache lists, keeping the last
            // matching index. Example: with (A, white) and (B, blue) listed, asking for (B, blue)
            // reads cache\1.png with no request, while (C, white) is appended at index 2, fetched
            // from the server and saved as cache\2.png. The pair is listed before the download, so
            // a failed download leaves it listed without a file.
            bool isneedRequest=true;
            int index=0;
            lock (ListFblevel)
            {
                for (int i = 0; i < ListFblevel.Count; i++)
                {
                    if(ListFblevel[i]==fBLevel&&ListBackgroudColor[i]==color)
                    {
                        isneedRequest = false;
                        index = i;
                    }
                }
                if (isneedRequest)
                {
                    ListFblevel.Add(fBLevel);
                    ListBackgroudColor.Add(color);
                }
            }
            if (isneedRequest)
            {
                Logger.Log("ProcessIdPhoto "+fBLevel.ToString());
                List<string> list_beautifulURL = cookiedHttp.GetbeautifulPic(occkey, fBLevel, color);//这个链接得到大头照美化结果
                byte[] bytes_beautifulbmp = new WebClient().DownloadData(list_beautifulURL[0]);
                picname = list_beautifulURL[1];
             
                MemoryStream ms_dic = new MemoryStream(bytes_beautifulbmp);
                Beautiful_Bitmap= new Bitmap(ms_dic);
                lock (ListFblevel)
                {
                    if (!Directory.Exists(CachedPath))
                    {
                        Directory.CreateDirectory(CachedPath);
                    }
                    // Named by the list position of the pair just appended, the index the look-up
                    // above returns for that pair later.
                    Beautiful_Bitmap.Save(CachedPath + "\\" + (ListFblevel.Count - 1) + ".png");
                }
            }
            else
            {
                // If the pair is listed but its file is gone, Beautiful_Bitmap keeps
                // whatever bitmap it held before.
                if (File.Exists(CachedPath + "\\" + index.ToString() + ".png"))
                {
                    MemoryStream  ms = new MemoryStream(File.ReadAllBytes(CachedPath + "\\" + index.ToString() + ".png"));
                    Beautiful_Bitmap = new Bitmap(ms);
                }
            }
        }

        /// <summary>
        /// Does nothing until GetIDPhotoWM has set beautifulpic. The headshot is brought to 32-bit
        /// ARGB when needed, split into foreground and mask, and recomposed over color.Brush at the
        /// same width and height.
        /// </summary>
        private void processChangecolor(BackgroundColor color)
        {
            
            if(beautifulpic!=null)
            {
                Bitmap temp = beautifulpic;
                if(temp.PixelFormat!= PixelFormat.Format32bppArgb)
                {
                  temp = ImageUtil.ConvertPixelFormat(temp, PixelFormat.Format32bppArgb, false);                
                }
                BitmapBytesCache tempbbc = new BitmapBytesCache(temp);

                int width = tempbbc.Width, height = tempbbc.Height;

                byte[] beautiful_bytes = ImageUtil.ComposeBackground(tempbbc.Foreground, color.Brush, tempbbc.Mask, width, height);//根据需要插入背景色的id，输出换完色后的图

                // LargeIDPhotoBitmap_OG receives beautifulpic composed on the selected colour.
                // IDPhotoBitmap receives the server's beautified image. Both are skipped while a spec
                // change has them cleared.
                if (LargeIDPhotoBitmap_OG != null && iDPhotoBitmap != null)
                {
                    // The replaced results are disposed, except the headshot itself, which both
                    // hold before the first beautify.
                    if (largeIDPhotoBitmap_OG != beautifulpic)
                        largeIDPhotoBitmap_OG?.Dispose();
                    if (iDPhotoBitmap != beautifulpic && iDPhotoBitmap != Beautiful_Bitmap)
                        iDPhotoBitmap?.Dispose();
                    // Assigning through the properties rebuilds the previews, and IDPhotoBitmap's
                    // setter also rebuilds the print sheet.
                    LargeIDPhotoBitmap_OG = ImageUtil.BytesToBitmapRgb24(beautiful_bytes, width, height);//原生大头照结果，不会有黑边
                    IDPhotoBitmap = Beautiful_Bitmap;
                }
            }           
        }

        private bool disposedValue;
        #region other                   
        private static void LogStackTrace()
        {
        }

        #endregion
        #region Dispose
        /// <summary>
        /// The folder is built from ConstValues.TempPath, so every instance uses the same one; the
        /// Spec setter deletes it and ProcessIDPhoto recreates it.
        /// </summary>
        string CachedPath = ConstValues.TempPath + "\\cache";
        /// <summary>
        /// Last beautified image, from the server or the cache, handed on by processChangecolor.
        /// </summary>
        Bitmap Beautiful_Bitmap;
        /// <summary>
        /// Runs its body once, as disposedValue blocks repeats. canProcess is cleared before the
        /// abort, so the loop would also end at its next check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    canProcess = false;
                    if (ProcessThread != null && ProcessThread.IsAlive)
                    {
                        ProcessThread.Abort();
                    }
                    // The previews' bitmaps are disposed through their properties, the others
                    // through their fields. The ProcessFlow must not be used after Dispose.
                    OriginalCutBitmap?.Dispose();
                    IDPhotoBitmap?.Dispose();
                    LargeIDPhotoBitmap_OG?.Dispose();
                    CompositionBitmap?.Dispose();
                    finalpic?.Dispose();
                    orgCutBmpFinal?.Dispose();
                    beautifulpic?.Dispose();
                    Beautiful_Bitmap?.Dispose();


                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(true);
        }
        #endregion
        #endregion
    }
}
