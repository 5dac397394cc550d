/*
 * File-system helpers for stream image folders: emptying or deleting a folder with a bounded
 * number of retries, and creating one while swallowing errors. Before deleting, both delete
 * methods force a full garbage collection and wait for finalizers, so unreachable objects that
 * still hold file handles release them first.
 */
namespace MJPEGServer.Utils
{
    using System;
    using System.IO;
    using System.Threading;

    public class FileUtil
    {
        public static void ClearDirectory(string path, int retries = 10)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Directory.Exists(path))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);

                try
                {
                    Console.WriteLine("[FileUtil] - Deleting...");
                    // Only files directly in the folder are deleted, and subfolders stay; a retry
                    // starts the enumeration over, so files already deleted are not visited again.
                    foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles())
                    {
                        fileInfo.Delete();
                    }

                    Console.WriteLine("[FileUtil] - Deleted");
                }
                catch (Exception e)
                {
                    Console.WriteLine("[FileUtil] - An issue just happened when deleting, retry to delete!" + Environment.NewLine + e.Message);
                    // Retries a few times, a short wait apart; a file that stays locked is left.
                    if (retries > 0)
                    {
                        // With the default of 10 this allows up to 11 attempts and about 1 s of
                        // waiting in all; each retry forces a garbage collection again.
                        Thread.Sleep(100);
                        ClearDirectory(path, retries - 1);
                    }
                }
            }
            else
            {
                Console.WriteLine("[FileUtil] - Directory is not existed");
            }
        }

        /// <summary>
        /// Deletes the folder and everything in it, with the same forced collection and bounded
        /// retry as ClearDirectory.
        /// </summary>
        public static void RemoveDirectory(string path, int retries = 10)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Directory.Exists(path))
            {
                try
                {
                    Console.WriteLine("[FileUtil] - Deleting...");
                    // The recursive delete also removes subfolders; if it fails partway, the retry
                    // deletes what is left.
                    Directory.Delete(path, true);
                    Console.WriteLine("[FileUtil] - Deleted");
                }
                catch (Exception e)
                {
                    Console.WriteLine("[FileUtil] - An issue just happened when deleting, retry to delete!" + Environment.NewLine + e.Message);
                    if (retries > 0)
                    {
                        Thread.Sleep(100);
                        RemoveDirectory(path, retries - 1);
                    }
                }
            }
            else
            {
                Console.WriteLine("[FileUtil] - Directory is not existed");
            }
        }

        public static void CreateDirectory(string path)
        {
            // Does nothing when the folder already exists; a failure to create it is only logged,
            // so the caller is not told.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[FileUtil] - Exception: " + e.Message);
                }
            }
        }
    }
}
