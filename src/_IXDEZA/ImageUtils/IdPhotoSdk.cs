/*
 * Wraps a native ID-photo library behind one process-wide handle and offers a beautify step over
 * raw image bytes. Initialize creates the shared handle lazily under a lock. Beautify then holds
 * that same lock while it packs the foreground into an unmanaged image descriptor, runs a rough
 * crop into a native result object, passes the mask and foreground to the handle, and runs the
 * beauty call into new managed buffers. The native result and the unmanaged blocks are freed in a
 * finally. Dispose deletes the shared handle and clears it, so a later Initialize builds a new
 * one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using ErrorHandling;

namespace _IXDEZA.ImageUtils
{
    // <summary>
    // 人像SDK.
    // </summary>
    public abstract class IdPhotoSdk : IDisposable
    {
        #region external methods

        /// <summary>
        /// Beautify treats any nonzero return from the int-returning imports below as failure.
        /// </summary>
        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern IntPtr JY_IDP_CreateHandle(IntPtr param);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern void JY_IDP_DeleteHandle(IntPtr handle);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern IntPtr JY_IDP_CreateIDPResult();

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern void JY_IDP_DeleteIDPResult(IntPtr idpr);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern int JY_IDP_SetSrcSame(IntPtr handle, bool same);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern int JY_IDP_SetSrcMaskFg(IntPtr handle, int type, Byte[] mask, Byte[] fg);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern int JY_IDP_RoughCrop(IntPtr handle, IntPtr idr, int retry, IntPtr res);

        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern int JY_IDP_GetFaceNumber(IntPtr handle, IntPtr crop);

        // 美颜
        [DllImport(@"dll\JY_IDPhotoSDK.dll")]
        [HandleProcessCorruptedStateExceptions]
        private static extern int JY_IDP_Do91Beauty(IntPtr handle, IntPtr crop, int index, FBLevel level, Byte[] res_mask, Byte[] res_fg);

        #endregion

        /// <summary>
        /// There is one native handle for the whole process, and Initialize and Beautify use it
        /// only while holding _objectLckSDK.
        /// </summary>
        static IntPtr _Handle = IntPtr.Zero;
        static object _objectLckSDK = new object();
        /// <summary>
        /// Set once Dispose has run, so each instance releases the handle at most once.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// 初始化。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            bool lockTaken = false;
            // The handle is set from zero to a created value, and only Dispose sets it back to
            // zero, so a nonzero value lets callers skip the lock.
            if (_Handle != IntPtr.Zero)
                return;

            try
            {
                // lockTaken becomes true only once the lock is held, so the finally block releases
                // only a lock that was taken.
                Monitor.Enter(_objectLckSDK, ref lockTaken);
                // This is checked again under the lock because another thread may have created the
                // handle between the unlocked test and Monitor.Enter. Without the check, a second
                // handle would overwrite the first.
                if (_Handle == IntPtr.Zero)
                    _Handle = JY_IDP_CreateHandle(IntPtr.Zero);
                JY_IDP_SetSrcSame(_Handle, true);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_objectLckSDK);
            }
        }

        private IdPhotoSdk()
        {
        }

        /// <summary>
        /// Copies the pixel bytes into an unmanaged block of width*height*3 bytes and returns a
        /// second unmanaged block holding a three-channel RawImageInfo that points to the first.
        /// For a 4x2 image the data block is 24 bytes. The caller owns both blocks.
        /// </summary>
        static IntPtr GetFgArray(Byte[] arrayFromInt, int width, int height, int byteCount = 3)
        {
            IntPtr ptr = Marshal.AllocHGlobal(width * height * 3);
            Marshal.Copy(arrayFromInt, 0, ptr, arrayFromInt.Length);
            RawImageInfo st = new RawImageInfo();
            st.Data = ptr;
            st.Channels = 3;
            st.Height = height;
            st.Width = width;
            int scanSize = Marshal.SizeOf(st);
            IntPtr stPtr = Marshal.AllocHGlobal(scanSize);
            Marshal.StructureToPtr(st, stPtr, true);
            return stPtr;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [HandleProcessCorruptedStateExceptions]
        public static BitmapBytesCache Beautify(BitmapBytesCache cache, FBLevel fBLevel)
        {
            // Foreground and Mask are read here, before the try, so a null one throws outside the
            // catch blocks below.
            Logger.Log(string.Format("目标行数宽:{0}-{1}-FgLeng:{2}-{3}-{4}-{5}-{6}"
                , cache, cache.Foreground, cache.Foreground.Length, cache.Mask, cache.Mask.Length, cache.Height, cache.Width));
            try
            {
                // Initialize takes and releases _objectLckSDK on its own before the lock below is
                // entered.
                Initialize();

                lock (_objectLckSDK)
                {
                    int height = cache.Height;
                    int width = cache.Width;
                    IntPtr idprr = JY_IDP_CreateIDPResult();
                    IntPtr st_ptr = GetFgArray(cache.Foreground, width, height, 3);
                    try
                    {
                        // The crop reads the descriptor and fills idprr, with a retry argument of
                        // 1, and its nonzero code is wrapped directly in ErrorException.
                        int result = JY_IDP_RoughCrop(_Handle, st_ptr, 1, idprr);

                        if (result != 0)
                            throw new ErrorException(result);

                        // A failure here is reported as fixed error 12 rather than the native
                        // code.
                        int error = JY_IDP_SetSrcMaskFg(_Handle, 0, cache.Mask, cache.Foreground);
                        if (error != 0)
                            throw new ErrorException(new Error(12, "无法获得图像的起始地址"));

                        // Sized at three bytes per pixel for the foreground and one for the mask,
                        // so 100x50 gives 15000 and 5000 bytes.
                        byte[] res_fg = new byte[height * width * 3];
                        byte[] res_mask = new byte[height * width];

                        // The native call writes its output into res_mask and res_fg.
                        int error2 = JY_IDP_Do91Beauty(_Handle, idprr, 0, fBLevel, res_mask, res_fg);

                        if (error2 != 0)
                            throw new ErrorException(error2);

                        // The returned cache takes the buffers allocated above, along with the
                        // input's width and height.
                        return new BitmapBytesCache(res_fg, res_mask, width, height);
                    }
                    finally
                    {
                        // The result and both blocks of GetFgArray are freed on every path.
                        JY_IDP_DeleteIDPResult(idprr);
                        // The Data pointer is read back out of the struct block, so it has to be
                        // freed before that block.
                        Marshal.FreeHGlobal(Marshal.PtrToStructure<RawImageInfo>(st_ptr).Data);
                        Marshal.FreeHGlobal(st_ptr);
                    }
                }
            }
            catch(AccessViolationException ex)
            {
                // Access violations from the native calls are logged before they are rethrown,
                // while other exceptions are rethrown without logging.
                Logger.Log(ex);
                throw ex;
            }
            catch(Exception ex2)
            {
                throw ex2;
            }
            catch
            {
                // Reached only by thrown objects not derived from Exception, which are replaced
                // with a logged generic exception.
                Exception e = new Exception("未知错误");
                Logger.Log(e);
                throw e;
            }
        }

        /// <summary>
        /// 释放。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // Returning early keeps a repeated Dispose on one instance from touching the shared
            // handle again.
            if (this.disposed)
                return;

            // _Handle is static, so this deletes the handle shared by every caller. It is reset so
            // that the next Initialize creates a new one.
            Tools.TryCatchShell(() =>
            {
                if (_Handle != IntPtr.Zero)
                    JY_IDP_DeleteHandle(_Handle);
                _Handle = IntPtr.Zero;
            }, null, true);

            this.disposed = true;
        }

        /// <summary>
        ///  dispose
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Field order is the layout the native library reads, namely Data, Channels, Height and
        /// Width, so reordering these fields changes what it receives.
        /// </summary>
        private struct RawImageInfo
        {
            public IntPtr Data;
            public int Channels;
            public int Height;
            public int Width;
        }
    }
}
