/*
 * Hands out unique temporary file paths under ConstValues.TempPath and records them so that
 * DeleteAll can remove them all later. Both methods take the same lock, so they can be called from
 * several threads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace _IXDEZA
{
    /// <summary>
    /// 分配ConstValues.TempPath下的临时文件名，并在退出时删除分配过的文件
    /// </summary>
    public static class TempFileManger
    {
        private static List<string> tempFiles = new List<string>();
        private static object tempFilesLock = new object();

        public static string GetTempFileName(string extension)
        {
            // CreateDirectory succeeds when the folder already exists, so each call can make sure
            // it is there.
            Directory.CreateDirectory(ConstValues.TempPath);
            // Only the name is reserved; no file is created here.
            string fileName = Path.Combine(ConstValues.TempPath, Guid.NewGuid().ToString("N") + extension);
            lock (tempFilesLock)
            {
                tempFiles.Add(fileName);
            }
            return fileName;
        }

        public static void DeleteAll()
        {
            lock (tempFilesLock)
            {
                foreach (string fileName in tempFiles)
                {
                    // A file that can't be deleted is logged and skipped, so one failure doesn't
                    // stop the rest; the list is cleared either way.
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("DeleteTempFile " + fileName, e);
                    }
                }
                tempFiles.Clear();
            }
        }
    }
}
