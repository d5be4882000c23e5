/*
 * Turns one local photo into ID-photo outputs by sending it to a remote service over the
 * CookiedHttp session, then combining the downloaded foreground and mask images with a chosen
 * background colour and beautify level. Setting OriginalImagePath starts a pool task that shrinks
 * the file and sets ResizedImagePath, which raises a flag. A thread started in the constructor
 * polls this and the other bool flags, launching pool tasks for the upload, the cut-thumb download
 * and the Spec-specific bitmap download; the last two wait for the networkFilename the upload
 * sets. Downloaded pixels live in two BitmapBytesCache fields, one full size and one scaled for
 * preview, from which RebuildPreviewPhoto and RebuildLargePhoto compose bitmaps. Bindings learn of
 * changes through PropertyChanged, while progress, results and errors reach listeners through
 * ProcessEvent, and StartProcessing, SaveImagesAsync and PrintPhoto fetch the final images once
 * per Spec before saving or printing.
 */
using _IXDEZA;
using _IXDEZA.ImageUtils;
using _IXDEZA.Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace PhotoProcessing
{
    class PhotoProcessor : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Kept private so outside code subscribes only through AddProcessedHandler and
        /// RemoveProcessedHandler; it carries processing on/off changes, exceptions and the
        /// PreSaved, Saved and Printed notices.
        /// </summary>
        private event EventHandler<ProcessEventArgs> ProcessEvent;

        public PhotoProcessor(string imagePath, CookiedHttp http, FBLevel fbLevel)
        {
            previewLocker = new object();
            bitmapLocker = new object();
            // previewPending starts true so the first preview and cut thumb are announced together
            // by NotifyPreviewReady; previewChanged starts true so the first bbcPreview that
            // arrives triggers a rebuild without another request.
            previewPending = true;
            previewChanged = true;
            // A null or empty path and a null http both throw before any background work starts.
            if (string.IsNullOrEmpty(imagePath))
                throw new ArgumentNullException(GetResourceString(5072));
            this.http = http ?? throw new ArgumentNullException(GetResourceString(5094));
            // Assigning the property rather than the field queues ResizeOriginalImage on the
            // thread pool, so resizing is already under way when the polling thread starts.
            OriginalImagePath = imagePath;
            FBLevel = fbLevel;
            // A background thread does not keep the process alive on exit; Dispose ends its loop
            // by clearing isRunning.
            th = new Thread(UpdateBitmap);
            th.IsBackground = true;
            isRunning = true;
            th.Start();
        }

        #region Properties
        /// <summary>
        /// These flags are shared by pool tasks, UI calls and the polling thread. imageResized and
        /// each *Changed flag is a one-shot request that UpdateBitmap clears before launching the
        /// matching task.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Set by the first pool-task failure and never cleared here, so only that first error is
        /// raised through ProcessEvent.
        /// </summary>
        private bool errorReported;
        private bool imageResized;
        private bool originalCutThumbChanged;
        private bool bitmapChanged;
        private bool previewChanged;
        private bool previewPending;
        /// <summary>
        /// True once GenerateProcessedBitmap has built the final images for the current Spec; the
        /// Spec setter clears it so they are fetched again.
        /// </summary>
        private bool busy;
        private bool isProcessing;
        private bool disposed;

        /// <summary>
        /// Preview box size, 242 by 260 scaled by the screen factors, so a ScreenScaleX of 1.5
        /// gives a width of 363; being static, the values are shared by every instance.
        /// </summary>
        private static int scaledWidth = (int)(242d * ConstValues.ScreenScaleX);
        private static int scaledHeight = (int)(260d * ConstValues.ScreenScaleY);
        private readonly CookiedHttp http;
        /// <summary>
        /// bbcPreview holds the preview-sized pixels and bbcCache the full-size foreground and
        /// mask; both are replaced under bitmapLocker.
        /// </summary>
        private BitmapBytesCache bbcPreview;
        private BitmapBytesCache bbcCache;
        private Bitmap transparentPng;
        private Thread th;
        /// <summary>
        /// Crop area returned with the watermarked photo, reused to cut the beauty source in
        /// GenerateProcessedBitmap.
        /// </summary>
        private Rectangle cropRect;
        /// <summary>
        /// previewLocker serialises preview composition, and bitmapLocker guards cache replacement
        /// and large-photo composition.
        /// </summary>
        private readonly object previewLocker;
        private readonly object bitmapLocker;
        /// <summary>
        /// Stays null until the upload finishes; UpdateBitmap holds back the cut-thumb and bitmap
        /// requests until then.
        /// </summary>
        private string networkFilename;
        private FBLevel fbLevel;
        private BackgroundColor backgroundColor;
        private string originalImagePath;
        private string resizedImagePath;
        private Spec spec;
        private BitmapSource originalImageThumb;
        private BitmapSource originalCutThumb;
        private Bitmap idPhotoPreviewBmp;
        private Bitmap largeIDPhotoBmp;
        private BitmapSource idPhotoPreviewBS;
        private BitmapSource largeIDPhotoPreviewBS;
        private BitmapSource compositionPreviewBS;

        public void AddProcessedHandler(EventHandler<ProcessEventArgs> handler)
        {
            ProcessEvent += handler;
        }
        public void RemoveProcessedHandler(EventHandler<ProcessEventArgs> handler)
        {
            ProcessEvent -= handler;
        }
        public bool IsBusy()
        {
            return busy;
        }
        private void SetBusy(bool value)
        {
            busy = value;
        }
        public static int GetScaledWidth()
        {
            return scaledWidth;
        }
        /// <summary>
        /// Changing these affects how every instance scales its next preview, not previews already
        /// built.
        /// </summary>
        public static void SetScaledWidth(int value)
        {
            scaledWidth = value;
        }
        public static int GetScaledHeight()
        {
            return scaledHeight;
        }
        public static void SetScaledHeight(int value)
        {
            scaledHeight = value;
        }
        public bool GetIsProcessing()
        {
            return isProcessing;
        }
        /// <summary>
        /// Raises ProcessEvent on every call, even when the value has not changed.
        /// </summary>
        public void SetProcessing(bool value)
        {
            isProcessing = value;
            ProcessEvent?.Invoke(this, new ProcessEventArgs(isProcessing));
        }
        private string GetTransparentFileName()
        {
            return string.Format(GetResourceString(4464), new object[0]);
        }
        private string GetLargePhotoFileName()
        {
            // The three names below read spec.Name and the background colour's Name, so both must
            // be set before saving or printing.
            return string.Format(GetResourceString(4484), spec.Name, GetBackgroundColor().Name);
        }
        private string GetPhotoFileName()
        {
            return string.Format(GetResourceString(4520), spec.Name, GetBackgroundColor().Name);
        }
        private string GetCompositionFileName()
        {
            return string.Format(GetResourceString(4546), spec.Name, GetBackgroundColor().Name);
        }

        public string OriginalImagePath
        {
            get { return originalImagePath; }
            // Every assignment starts a new resize, and the resize then leads to a new upload.
            set
            {
                originalImagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalImagePath"));
                RunSafeTask(ResizeOriginalImage);
            }
        }
        public string ResizedImagePath
        {
            get { return resizedImagePath; }
            // The file is decoded to build the thumbnail first, and imageResized is set last, so
            // the polling thread uploads only a file whose thumbnail is done.
            private set
            {
                resizedImagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ResizedImagePath"));
                using (var stream = new FileStream(ResizedImagePath, FileMode.Open))
                {
                    Bitmap bitmap = new Bitmap(stream);
                    var app = Application.Current;
                    // Dispatcher.Invoke waits for the lambda to finish, so the bitmap is disposed
                    // only after the thumbnail is built; without a WPF Application the thumbnail
                    // is skipped.
                    if (app != null)
                        app.Dispatcher.Invoke(() =>
                        {
                            OriginalImageThumb = ImageUtil.BitmapToTransformedBS(bitmap);
                        });
                    bitmap.Dispose();
                }
                imageResized = true;
            }
        }
        public Spec Spec
        {
            get { return spec; }
            // Clearing the caches makes the rebuilds wait for the new Spec's download,
            // bitmapChanged asks UpdateBitmap for it, previewPending holds back notifications
            // until both results exist, and clearing busy forces the final images to be fetched
            // again.
            set
            {
                spec = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Spec"));
                SetProcessing(true);
                idPhotoPreviewBS = null;
                bbcPreview = null;
                bbcCache = null;
                bitmapChanged = true;
                SetBusy(false);
                previewPending = true;
            }
        }
        public FBLevel FBLevel
        {
            get { return fbLevel; }
            // Only the preview is flagged for rebuild; the large photo picks up the new level when
            // save or print calls RebuildLargePhoto.
            set
            {
                fbLevel = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FBLevel"));
                previewChanged = true;
            }
        }
        public BackgroundColor GetBackgroundColor()
        {
            return backgroundColor;
        }
        public void SetBackgroundColor(BackgroundColor value)
        {
            backgroundColor = value;
            previewChanged = true;
        }
        public BitmapSource OriginalImageThumb
        {
            get { return originalImageThumb; }
            private set { originalImageThumb = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalImageThumb")); }
        }
        public BitmapSource OriginalCutThumb
        {
            get { return originalCutThumb; }
            private set
            {
                originalCutThumb = value;
                // While previewPending is set the notification is withheld; NotifyPreviewReady
                // sends it later.
                if (!previewPending)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalCutThumb"));
            }
        }
        public Bitmap IDPhotoPreviewBmp
        {
            get { return idPhotoPreviewBmp; }
            // Runs inside RebuildPreviewPhoto's lock. It fills IDPhotoPreviewBS, then scales the
            // bitmap to the Spec's pixel size and lays it out with CompositionTool to fill
            // CompositionPreviewBS, so Spec must be non-null.
            private set
            {
                idPhotoPreviewBmp = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IDPhotoPreviewBmp"));
                Logger.Log(GetResourceString(4796));
                IDPhotoPreviewBS = ImageUtil.BitmapToBitmapSource(idPhotoPreviewBmp);
                Bitmap bitmap = ImageUtil.ChangeImgSize(idPhotoPreviewBmp, Spec.PixelWidth, Spec.PixelHeight, PixelFormat.Undefined, false);
                Bitmap bmpWithBG = (Bitmap)CompositionTool.Composition(bitmap, Spec.DPI);
                CompositionPreviewBS = ImageUtil.BitmapToBitmapSource(bmpWithBG);
                bmpWithBG.Dispose();
                bitmap.Dispose();
            }
        }
        public Bitmap LargeIDPhotoBmp
        {
            get { return largeIDPhotoBmp; }
            // Also converts the bitmap to LargeIDPhotoPreviewBS, so both change together.
            private set
            {
                largeIDPhotoBmp = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LargeIDPhotoBmp"));
                Logger.Log(GetResourceString(4884));
                LargeIDPhotoPreviewBS = ImageUtil.BitmapToBitmapSource(largeIDPhotoBmp);
            }
        }
        public BitmapSource IDPhotoPreviewBS
        {
            get { return idPhotoPreviewBS; }
            private set
            {
                idPhotoPreviewBS = value;
                if (!previewPending)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IDPhotoPreviewBS"));
            }
        }
        public BitmapSource LargeIDPhotoPreviewBS
        {
            get { return largeIDPhotoPreviewBS; }
            private set
            {
                largeIDPhotoPreviewBS = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LargeIDPhotoPreviewBS"));
            }
        }
        public BitmapSource CompositionPreviewBS
        {
            get { return compositionPreviewBS; }
            private set { compositionPreviewBS = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CompositionPreviewBS")); }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Looks up text by numeric id; log messages, format strings, file names and exception
        /// parameter names all come from here.
        /// </summary>
        private static string GetResourceString(int id)
        {
            return (string)KCeKCXh16umqsk6DaN.StringTable.z9FwwXV9uu(id);
        }

        /// <summary>
        /// The handler given to Tools.ThreadPoolTryCatch runs the caller's failed callback for each
        /// failure, but raises ProcessEvent only for the first error in this object's lifetime.
        /// </summary>
        private void RunSafeTask(Action action, Action<Exception> failed = null)
        {
            Tools.ThreadPoolTryCatch(action, ex =>
            {
                failed?.Invoke(ex);
                if (errorReported) return;
                errorReported = true;
                ProcessEvent?.Invoke(this, new ProcessEventArgs(ex));
            });
        }

        #region Update Bitmap
        #region UpdateBitmap
        /// <summary>
        /// Upload original image if missing
        /// retrieve idphoto bitmap from network
        /// retrieve original cut thumb from network if not ready
        /// update idphoto preview, original cut thumb
        /// </summary>
        private void UpdateBitmap()
        {
            // Each pass checks the requests in order: upload, cut thumb, network bitmap, preview
            // announcement, preview rebuild.
            while (isRunning)
            {
                try
                {
                    // The upload runs on the pool, so originalCutThumbChanged stays pending across
                    // passes until networkFilename appears.
                    if (imageResized)
                    {
                        imageResized = false;
                        RunSafeTask(UploadResizedImage);
                        originalCutThumbChanged = true;
                    }

                    if (originalCutThumbChanged && networkFilename != null)
                    {
                        originalCutThumbChanged = false;
                        RunSafeTask(GetOriginalCutThumb);
                    }
                    // bitmapChanged comes from the Spec setter; a Spec chosen before the upload
                    // finishes is fetched once networkFilename is set.
                    if (bitmapChanged && networkFilename != null)
                    {
                        bitmapChanged = false;
                        RunSafeTask(GetNetWorkBitmap);
                    }

                    // Both the preview and the cut thumb must exist; they are announced together
                    // on the UI thread, then the processing state the Spec setter began is ended.
                    if (previewPending && IDPhotoPreviewBS != null && OriginalCutThumb != null)
                    {
                        previewPending = false;
                        var app = Application.Current;
                        if (app != null)
                            app.Dispatcher.Invoke(new Action(NotifyPreviewReady));
                        SetProcessing(false);
                    }
                    // The flag stays set until bbcPreview exists. The 10 ms sleep is skipped after
                    // a rebuild, since the rebuild itself takes time.
                    if (previewChanged && bbcPreview != null)
                    {
                        previewChanged = false;
                        Logger.Log(GetResourceString(5176));
                        RebuildPreviewPhoto();
                    }
                    else
                        Thread.Sleep(10);
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    ProcessEvent?.Invoke(this, new ProcessEventArgs(ex));
                }
            }
        }
        #endregion
        private void UploadResizedImage()
        {
            // networkFilename is the key for every later request to the service.
            networkFilename = http.UploadPictrue(ResizedImagePath);
        }
        private void NotifyPreviewReady()
        {
            // Runs on the UI thread after previewPending is cleared, sending the two notifications
            // the setters held back.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IDPhotoPreviewBS"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OriginalCutThumb"));
        }
        #region GetOriginalCutThumb
        /// <summary>
        /// Get original cut thumb from network.
        /// </summary>
        private void GetOriginalCutThumb()
        {
            // The service returns a URL, which is downloaded and decoded; the setter notifies only
            // if previewPending is already clear.
            string res = http.GetOriginalCutThumb(networkFilename);
            MemoryStream stream = new MemoryStream(new WebClient().DownloadData(res));
            try
            {
                OriginalCutThumb = ImageUtil.StreamToBitmapImage(stream);
            }
            finally
            {
                if (stream != null) stream.Dispose();
            }
        }
        #endregion
        #region GetNetWorkBitmap
        private void GetNetWorkBitmap()
        {
            // The Spec is captured first so the check below can tell whether it changed during the
            // downloads.
            Spec requested = Spec;
            Logger.Log(GetResourceString(5146) + requested.ID);
            // Item1 and Item2 are the foreground and mask URLs, and Item3 is the crop area kept
            // for GenerateProcessedBitmap.
            Tuple<string, string, Rectangle> returnData = http.GetIDPhotoWM(networkFilename, requested.ID);
            byte[] foregroundData = new WebClient().DownloadData(returnData.Item1);
            byte[] maskData = new WebClient().DownloadData(returnData.Item2);
            // A download for a Spec that has since been replaced is dropped, so it cannot
            // overwrite the newer one's data.
            if (requested != Spec)
                return;
            cropRect = returnData.Item3;
            MemoryStream foregroundStream = new MemoryStream(foregroundData);
            MemoryStream maskStream = new MemoryStream(maskData);
            Bitmap foreground = new Bitmap(foregroundStream);
            Bitmap mask = new Bitmap(maskStream);
            Bitmap merged;
            // The full-size cache is built and merged under the lock, then the merged image is
            // scaled to the preview box outside it.
            lock (bitmapLocker)
            {
                bbcCache = new BitmapBytesCache(foreground, mask);
                merged = (Bitmap)ImageUtil.MergeFGAndMaskToPng(bbcCache);
            }
            Bitmap preview = ImageUtil.ChangeImgMaxSize(merged, scaledWidth, scaledHeight, true);
            lock (bitmapLocker)
            {
                bbcPreview = new BitmapBytesCache(preview);
            }
            preview.Dispose();
            foregroundStream.Dispose();
            maskStream.Dispose();
            foreground.Dispose();
            mask.Dispose();
            // Tells the polling thread to rebuild the preview from the new bbcPreview, which in
            // turn fills IDPhotoPreviewBS and lets the pending announcement fire.
            previewChanged = true;
            // Starts the polling thread only if it has never been started.
            if ((th.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
            {
                th.Start();
                isRunning = true;
            }
        }
        #endregion
        #endregion
        #region Rebuild Photos
        public void RebuildLargePhoto()
        {
            // Does nothing until a network bitmap has been downloaded; the old bitmap is disposed
            // before the new one replaces it.
            if (bbcCache == null) return;
            lock (bitmapLocker)
            {
                LargeIDPhotoBmp?.Dispose();
                LargeIDPhotoBmp = ComposeBitmap(bbcCache, GetBackgroundColor(), FBLevel);
            }
        }
        public void RebuildPreviewPhoto()
        {
            // Called by the polling thread when previewChanged is set; composes from the
            // preview-sized cache with the current colour and level.
            if (bbcPreview == null) return;
            lock (previewLocker)
            {
                IDPhotoPreviewBmp?.Dispose();
                IDPhotoPreviewBmp = ComposeBitmap(bbcPreview, GetBackgroundColor(), fbLevel);
            }
        }
        #endregion

        #region Create Resized Image
        private void ResizeOriginalImage()
        {
            Logger.Log(GetResourceString(5230) + OriginalImagePath);
            // The resized copy is written to a path from the helper, capped by ChangeImgMaxSize
            // with 2000; the ResizedImagePath setter then builds the thumbnail and flags the
            // upload.
            string resizedPath = elGjBkUjWlsNNOqHQ3.LRMtkju2emBwCSj0Sv.W2eVmBwCS(GetResourceString(358));
            ImageUtil.ChangeImgMaxSize(originalImagePath, resizedPath, 2000, -1);
            ResizedImagePath = resizedPath;
        }
        #endregion
        #region Beautify
        private static Bitmap ComposeBitmap(BitmapBytesCache bbc, BackgroundColor background, FBLevel fbl)
        {
            Logger.Log(GetResourceString(5196) + fbl.ToString());
            // Width and height are read from the input before beautifying; the background brush is
            // laid under the beautified foreground by its mask, and the RGB24 bytes are wrapped as
            // a Bitmap of that size. Being static, it touches no instance state.
            int width = bbc.Width;
            int height = bbc.Height;
            var beautified = (BitmapBytesCache)IdPhotoSdk.Beautify(bbc, fbl);
            return (Bitmap)ImageUtil.BytesToBitmapRgb24(
                ImageUtil.ComposeBackground(beautified.Foreground,
                    background.Brush,
                    beautified.Mask,
                    width, height),
                width, height);
        }
        #endregion
        #region GenerateProcessedBitmap
        public void StartProcessing()
        {
            // Skipped when the final images already exist for this Spec; the failed callback
            // clears the processing state if anything throws.
            if (!IsBusy())
                RunSafeTask(() =>
                {
                    SetProcessing(true);
                    GenerateProcessedBitmap();
                    SetProcessing(false);
                }, ex => SetProcessing(false));
        }

        private void GenerateProcessedBitmap()
        {
            // GetFinalPics must return at least three URLs: foreground, mask and beauty source, in
            // that order.
            Spec requested = spec;
            List<string> list = http.GetFinalPics(networkFilename);

            MemoryStream stream0 = new MemoryStream(new WebClient().DownloadData(list[0]));
            Bitmap original = new Bitmap(stream0);
            int width = original.Width;
            int height = original.Height;
            byte[] foreground = ImageUtil.GetBGR24Buffer(original, true);
            stream0.Close();

            MemoryStream stream1 = new MemoryStream(new WebClient().DownloadData(list[1]));
            byte[] mask = ImageUtil.GetMaskBuffer(new Bitmap(stream1), true);
            stream1.Close();

            // The previous transparent PNG is disposed before the new one replaces it.
            transparentPng?.Dispose();
            transparentPng = (Bitmap)ImageUtil.MergeFGAndMaskToPng(foreground, mask, width, height);

            MemoryStream stream2 = new MemoryStream(new WebClient().DownloadData(list[2]));
            Bitmap beautySource = new Bitmap(stream2);
            // Cropping with cropRect from GetNetWorkBitmap makes the beauty source match the size
            // of the mask already in bbcCache.
            beautySource = ImageUtil.CropImage(beautySource, cropRect, true);
            stream2.Close();

            Bitmap merged;
            lock (bitmapLocker)
            {
                // Only the foreground is replaced; the mask and size come from the earlier
                // bbcCache, so GetNetWorkBitmap must have finished first.
                bbcCache = new BitmapBytesCache(ImageUtil.GetBGR24Buffer(beautySource, true),
                    bbcCache.Mask, bbcCache.Width, bbcCache.Height);
                merged = (Bitmap)ImageUtil.MergeFGAndMaskToPng(bbcCache);
            }
            Bitmap outBmp = ImageUtil.ChangeImgMaxSize(merged, scaledWidth, scaledHeight, true);
            lock (bitmapLocker)
            {
                bbcPreview = new BitmapBytesCache(outBmp);
            }
            outBmp.Dispose();

            // Rebuilds the preview from the beauty-source foreground.
            previewChanged = true;
            // Marks the final images as built for this Spec, so save, print and StartProcessing
            // skip the downloads. The Spec setter clears it again, and a Spec set while they were
            // built leaves it clear.
            if (requested == spec)
                SetBusy(true);
            ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.PreSaved));
        }
        #endregion

        #region Print and Save
        #region SaveAs
        /// <summary>
        /// Writes four files into selectDir: the transparent PNG, the large JPEG, a Spec-sized JPEG
        /// limited by the Spec's minimum and maximum file size, and the composition sheet.
        /// </summary>
        public void SaveImagesAsync(string selectDir)
        {
            Logger.Log(GetResourceString(5120));
            RunSafeTask(() =>
            {
                SetProcessing(true);
                if (!IsBusy())
                    GenerateProcessedBitmap();
                ImageUtil.SaveToPng(transparentPng, Path.Combine(selectDir, GetTransparentFileName()), -1, false);
                // Rebuilt after GenerateProcessedBitmap so the large photo uses its new foreground
                // and the current colour and level.
                RebuildLargePhoto();
                ImageUtil.SaveToJpeg(LargeIDPhotoBmp, Path.Combine(selectDir, GetLargePhotoFileName()), 100, spec.DPI, false);

                Bitmap bitmap = ImageUtil.ChangeImgSize(LargeIDPhotoBmp, Spec.PixelWidth, Spec.PixelHeight, PixelFormat.Undefined, false);
                ImageUtil.SaveToJpeg(bitmap, Path.Combine(selectDir, GetPhotoFileName()),
                    spec.MinFileSizeByte, spec.MaxFileSizeByte, spec.DPI, false);

                // The Spec-sized bitmap is reused for the composition before both are disposed.
                Bitmap bitmapForComposition = (Bitmap)CompositionTool.Composition(bitmap, spec.DPI);
                ImageUtil.SaveToJpeg(bitmapForComposition, Path.Combine(selectDir, GetCompositionFileName()), 100, spec.DPI, false);
                bitmap.Dispose();
                bitmapForComposition.Dispose();

                SetProcessing(false);
                ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.Saved, selectDir));
            }, ex => SetProcessing(false));
        }
        #endregion

        #region Print
        /// <summary>
        /// Prepares the same composed bitmap as SaveImagesAsync. The document is built and printed
        /// inside Dispatcher.Invoke, which waits, so the bitmaps are disposed only after printing.
        /// Without an Application nothing prints, but Printed is still raised.
        /// </summary>
        public void PrintPhoto(PrintDialog printDialog)
        {
            Logger.Log(GetResourceString(5132));
            RunSafeTask(() =>
            {
                SetProcessing(true);
                if (!IsBusy())
                    GenerateProcessedBitmap();
                RebuildLargePhoto();

                Bitmap bitmap = ImageUtil.ChangeImgSize(LargeIDPhotoBmp, Spec.PixelWidth, Spec.PixelHeight, PixelFormat.Undefined, false);
                Bitmap bitmapWithbg = (Bitmap)CompositionTool.Composition(bitmap, spec.DPI);
                BitmapSource bitmapSource = ImageUtil.BitmapToBitmapSource(bitmapWithbg);
                var app = Application.Current;
                if (app != null)
                    app.Dispatcher.Invoke(() =>
                    {
                        FixedDocument document = zb0a8L708HjyRb4qRT.AK9AOKSpNHvkfKB4NC.EYBXLcEo6B(bitmapSource, printDialog, false);
                        printDialog.PrintDocument(document.DocumentPaginator,
                            Path.GetFileNameWithoutExtension(OriginalImagePath) + GetPhotoFileName());
                    });

                bitmap.Dispose();
                bitmapWithbg.Dispose();

                SetProcessing(false);
                ProcessEvent?.Invoke(this, new ProcessEventArgs(ProcessEventType.Printed));
            }, ex => SetProcessing(false));
        }
        #endregion

        #endregion

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing once disposed is set.
            if (disposed) return;

            if (disposing)
            {
                // Clearing isRunning ends the loop; Abort stops a thread that is sleeping or busy,
                // and UpdateBitmap catches the resulting exception.
                isRunning = false;
                if (th != null && th.IsAlive)
                {
                    th.Abort();
                }
                if (IDPhotoPreviewBmp != null)
                {
                    IDPhotoPreviewBmp.Dispose();
                }
                if (LargeIDPhotoBmp != null)
                {
                    LargeIDPhotoBmp.Dispose();
                }
                if (transparentPng != null)
                {
                    transparentPng.Dispose();
                }
            }
            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        #endregion
    }
}
