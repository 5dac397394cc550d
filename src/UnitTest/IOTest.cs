/*
 * Times two ways of emptying the Images2 folder next to the executable and prints the elapsed
 * seconds: deleting and recreating the whole folder, or deleting each file in it.
 */
namespace MJPEGServer.UnitTest
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public class IOTest
    {
        public static void TestDeleteDirectoryTime()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images2");
            // Directory.Delete throws when the folder is missing, so Images2 must already exist;
            // the measured time includes recreating it.
            Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            stopwatch.Stop();
            Console.WriteLine("[IOTest] - Delete time: " + stopwatch.Elapsed.TotalSeconds);
        }

        public static void TestDeleteFileTime()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images2");
            DirectoryInfo directoryInfo = new DirectoryInfo(dir);
            // Only top-level files are deleted; subfolders and their contents stay.
            foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles())
            {
                fileInfo.Delete();
            }
            stopwatch.Stop();
            Console.WriteLine("[IOTest] - Delete time: " + stopwatch.Elapsed.TotalSeconds);
        }
    }
}
