/*
 * Holds the settings and counters of one stream, which MJpegServer reads and changes while
 * streaming: where frame files live and how they are named, the pacing interval, and the two
 * budgets that end a stream. Frame paths are built by plain string concatenation, so Directory
 * must keep its trailing slash.
 */
namespace MJPEGServer.MJPEG
{
    using MJPEGServer.Utils;
    using System;
    using System.IO;

    public class MJpegInformation
    {
        public string StreamSource { get; set; }
        public string Url { get; set; }
        public string Directory { get; set; }
        public string ServerName { get; set; } = "";
        public string FileName { get; set; }
        public string Extension { get; set; }
        public string FilePath
        {
            get
            {
                // With the defaults and ImageIndex 3 this gives BaseDirectory/Images/3.jpg.
                return Directory + FileName + ImageIndex + Extension;
            }
        }
        public string PreviousFilePath
        {
            get
            {
                // With ImageIndex 5 this is Directory + "4" + Extension, with no FileName part.
                return Directory + (ImageIndex - 1) + Extension;
            }
        }
        public int Port { get; set; }
        public int Interval { get; set; }
        public int ImageIndex { get; set; }
        public int Overwhelming { get; set; }
        public int ExpiredTime { get; set; }

        public MJpegInformation()
        {
            // Defaults: 100 ms per frame, first frame 1, 240 missed frames allowed, 120000 ms of
            // total stream budget.
            Interval = 100;
            Directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images") + "/";
            // Backslashes become forward slashes, so the path keeps one separator style and the
            // trailing slash FilePath relies on.
            Directory = Directory.Replace("\\", "/");
            FileName = string.Empty;
            Extension = ".jpg";
            ImageIndex = 1;
            Overwhelming = 240;
            ExpiredTime = 120000;

            // The folder is created up front; a failure is only logged by FileUtil.
            FileUtil.CreateDirectory(Directory);
        }

        public void SetDirectory(string name)
        {
            // Both paths are made absolute and stripped of trailing separators before they are
            // compared. "cam1" resolves inside the root, while "../x" or a rooted path resolves
            // outside it and is rejected. An empty name equals the root and is accepted.
            string imagesRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(imagesRoot, name))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Adding the separator before StartsWith keeps a sibling such as Images2 from passing
            // as being inside Images; the comparison ignores case.
            if (!string.Equals(target, imagesRoot, StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith(imagesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown before any field changes, so a rejected name leaves the previous
                // Directory in place.
                throw new ArgumentException("Server name must refer to a folder inside the images directory.", nameof(name));
            }

            ServerName = name;
            // Built again from BaseDirectory, this is the same folder as the checked target, now
            // with a trailing slash.
            Directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", ServerName) + "/";
            Directory = Directory.Replace("\\", "/");
            FileUtil.CreateDirectory(Directory);
        }
    }
}
