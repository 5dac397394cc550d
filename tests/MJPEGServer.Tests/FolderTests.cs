/*
 * Tests the folder helpers and the local-address helper by creating real folders under the test
 * binary's directory and asserting what the calls leave on disk. Two tests follow a full cycle: a
 * folder is created, a frame file is written into it, then it is emptied or removed. One test sets
 * the Linux immutable flag through the external chattr command, so it needs that tool and the
 * right to use it.
 */
namespace MJPEGServer.Tests
{
    using MJPEGServer.MJPEG;
    using MJPEGServer.UnitTest;
    using MJPEGServer.Utils;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using Xunit;

    public class FolderTests
    {
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void SetDirectoryRefusesANameOutsideImages()
        {
            MJpegInformation information = new MJpegInformation();
            Assert.Throws<ArgumentException>(() => information.SetDirectory("../outside"));
            // A "../outside" name would resolve beside Images rather than inside it, so this check
            // shows the refusal happens before any folder is made.
            Assert.False(Directory.Exists(Path.Combine(BaseDirectory, "outside")));
        }

        [Fact]
        public void ClearDirectoryKeepsTheFolderAndRemoveDirectoryDeletesIt()
        {
            string directory = Path.Combine(BaseDirectory, "Images", "clear");
            FileUtil.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "1.jpg"), "frame");
            FileUtil.ClearDirectory(directory);
            Assert.Empty(Directory.GetFileSystemEntries(directory));
            FileUtil.RemoveDirectory(directory);
            Assert.False(Directory.Exists(directory));
        }

        [Fact]
        public void ClearAndRemoveGiveUpOnAFileThatStaysLocked()
        {
            string directory = Path.Combine(BaseDirectory, "Images", "locked");
            string file = Path.Combine(directory, "1.jpg");
            FileUtil.CreateDirectory(directory);
            File.WriteAllText(file, "frame");
            // With the flag set, deleting the file fails, and this test expects ClearDirectory and
            // RemoveDirectory to return without throwing while the file stays in place.
            Chattr("+i", file);
            try
            {
                FileUtil.ClearDirectory(directory);
                FileUtil.RemoveDirectory(directory);
                Assert.True(File.Exists(file));
            }
            finally
            {
                // The flag has to be cleared first; otherwise the cleanup below would fail the
                // same way and leave the folder for later runs.
                Chattr("-i", file);
                FileUtil.RemoveDirectory(directory);
            }
        }

        [Fact]
        public void IOTestEmptiesImages2()
        {
            string directory = Path.Combine(BaseDirectory, "Images2");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "1.jpg"), "frame");
            // Each IOTest call is checked against a fresh file written just before it, so each one
            // has to empty Images2 on its own.
            IOTest.TestDeleteDirectoryTime();
            Assert.Empty(Directory.GetFileSystemEntries(directory));
            File.WriteAllText(Path.Combine(directory, "2.jpg"), "frame");
            IOTest.TestDeleteFileTime();
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }

        [Fact]
        public void GetLocalIPAddressGivesAnIPv4Address()
        {
            // InterNetwork is the IPv4 address family.
            Assert.Equal(AddressFamily.InterNetwork, NetworkUtil.GetLocalIPAddress().AddressFamily);
        }

        /// <summary>
        /// Sets or clears the immutable flag, which keeps even root from deleting the file.
        /// </summary>
        private static void Chattr(string flag, string file)
        {
            // The path is quoted so that a base directory containing spaces reaches chattr as a
            // single argument.
            using (Process chattr = Process.Start("chattr", flag + " \"" + file + "\""))
            {
                // ExitCode can only be read once the process has exited, so the wait has to come
                // first.
                chattr.WaitForExit();
                Assert.Equal(0, chattr.ExitCode);
            }
        }
    }
}
