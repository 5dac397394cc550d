/*
 * Drives the program end to end through the hub process. Each test gets a new MasterServer, which
 * the hub already knows as "mjpeg", and a Requester that emits requests and collects the replies
 * that come back. Dispose closes both, so the next test starts with a new master. The tests cover
 * run replies, frames read over a raw TCP socket, close and stop requests, messages sent to the
 * hub, and the ready log line.
 */
namespace MJPEGServer.Tests
{
    using MJPEGServer.MJPEG;
    using Newtonsoft.Json;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// What the program does through the hub, each test with its own MasterServer made as
    /// Program makes it.
    /// </summary>
    [Collection("Hub")]
    public class StreamTests : IDisposable
    {
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private readonly HubFixture hub;
        private readonly MasterServer master;
        private readonly Requester requester;

        public StreamTests(HubFixture hub)
        {
            this.hub = hub;
            // StartMaster returns only after the hub logs the registration, so requests emitted
            // from here on have a master to reach.
            master = hub.StartMaster();
            requester = new Requester();
        }

        public void Dispose()
        {
            requester.Dispose();
            // Closing the master's hub connection keeps it from staying an "mjpeg" client of the
            // hub, where it would also get the lines typed in later tests.
            master.IO.Close();
        }

        [Fact]
        public void StartPrintsAndIntroducesItselfToTheHub()
        {
            int mark = hub.LineCount;
            using (Process program = Process.Start(new ProcessStartInfo("mono", "MJPEGServer.exe")
            {
                WorkingDirectory = BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            }))
            {
                try
                {
                    Assert.Equal("[Main] - MJPEG is started", program.StandardOutput.ReadLine());
                    // The mark is taken before the program starts, and the test master's own
                    // registration was logged before that mark, so only the new process can match
                    // these lines.
                    hub.WaitForLine(mark, "bc [\"2\"]");
                    hub.WaitForLine(mark, "type [\"mjpeg\"]");
                }
                finally
                {
                    // The kill sits in finally so the process, and its hub connection, does not
                    // outlive a failed assertion.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void RunRequestStartsOneStreamPerUrl()
        {
            // The first request for a URL creates a server, and the reply carries the same token
            // and the address of that server's port.
            requester.Emit("mjpeg-run", RunRequest("1", "rtsp://run"));
            MJPEGRunResponseData reply = JsonConvert.DeserializeObject<MJPEGRunResponseData>(requester.Next("mjpeg-run"));
            Assert.Equal("1", reply.Token);
            Assert.Equal("http://127.0.0.1:" + master.Servers.Single().Information.Port, reply.HttpUrl);
            Assert.Equal("Success", reply.Message);

            // A new token for the same URL is refused: HttpUrl is empty, the message reads
            // "Already using", and there is still exactly one server.
            requester.Emit("mjpeg-run", RunRequest("2", "rtsp://run"));
            reply = JsonConvert.DeserializeObject<MJPEGRunResponseData>(requester.Next("mjpeg-run"));
            Assert.Equal("2", reply.Token);
            Assert.Equal("", reply.HttpUrl);
            Assert.Equal("Already using", reply.Message);
            Assert.Single(master.Servers);
        }

        [Fact]
        public void StreamSendsFramesAndEndsWhenTheLastViewerLeaves()
        {
            // The frames go into Images/viewer, the folder name passed to StartMJpegServer below;
            // the test later checks that this folder has been removed.
            string directory = Path.Combine(BaseDirectory, "Images", "viewer");
            Directory.CreateDirectory(directory);
            foreach (string name in new[] { "1.jpg", "2.jpg" })
            {
                using (Bitmap bitmap = new Bitmap(16, 16))
                {
                    bitmap.Save(Path.Combine(directory, name), ImageFormat.Jpeg);
                }
            }
            MJpegServer server = master.StartMJpegServer("rtsp://viewer", "viewer");
            server.Information.Overwhelming = 1;
            ManualResetEventSlim allClosed = new ManualResetEventSlim();
            // The handler is attached before any viewer connects, so the event cannot fire without
            // being seen.
            server.AllConnectionClosed += allClosed.Set;

            using (TcpClient viewer = new TcpClient())
            {
                // The listener may not be accepting yet, so Connect is retried; each
                // SocketException counts as one failed try.
                Assert.True(Wait.Until(() => Connect(viewer, server.Information.Port)));
                NetworkStream stream = viewer.GetStream();
                // The first head is the multipart response header, and the blank line at its end
                // is where ReadHead stops.
                Assert.Contains("Content-Type: multipart/x-mixed-replace", ReadHead(stream));
                for (int frame = 0; frame < 2; frame++)
                {
                    string head = ReadHead(stream);
                    Assert.Contains("Content-Type: image/jpeg", head);
                    // Content-Length gives the exact number of frame bytes to read; for example,
                    // "Content-Length: 631" reads 631 bytes. ReadBytes returns fewer bytes if the
                    // stream ends early, which is why the length is checked.
                    int length = int.Parse(Regex.Match(head, @"Content-Length: (\d+)").Groups[1].Value);
                    byte[] jpeg = new BinaryReader(stream).ReadBytes(length);
                    Assert.Equal(length, jpeg.Length);
                    // Decoding the bytes shows they form a real JPEG, not just the right number of
                    // bytes.
                    using (Image image = Image.FromStream(new MemoryStream(jpeg)))
                    {
                        Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                    }
                }
                // This wait is inside the using block, so the server must report all its
                // connections closed while this client is still open, after the two frames.
                Assert.True(allClosed.Wait(15000));
            }
            Assert.DoesNotContain(server, master.Servers);
            Assert.False(Directory.Exists(directory));
            Assert.False(server.IsRunning);
        }

        [Fact]
        public void CloseRequestStopsThatStream()
        {
            MJpegServer server = master.StartMJpegServer("rtsp://close", "close");
            // The hub passes the close request on to the master and echoes the URL back to the
            // requester. The server is removed in the background, so the check below polls for it.
            requester.Emit("mjpeg-close", "rtsp://close");
            Assert.Equal("rtsp://close", requester.Next("mjpeg-close"));
            Assert.True(Wait.Until(() => !master.Servers.Contains(server) && !Directory.Exists(server.Information.Directory)));
        }

        [Fact]
        public void StopClosesEveryStream()
        {
            MJpegServer first = master.StartMJpegServer("rtsp://stop1", "stop1");
            MJpegServer second = master.StartMJpegServer("rtsp://stop2", "stop2");
            // Stop removes the servers and their folders before it returns, as the asserts that
            // follow show. The close notices still arrive in any order, so they are sorted before
            // being compared.
            master.Stop();
            Assert.Empty(master.Servers);
            Assert.False(Directory.Exists(first.Information.Directory));
            Assert.False(Directory.Exists(second.Information.Directory));
            string[] closed = { requester.Next("mjpeg-close"), requester.Next("mjpeg-close") };
            Assert.Equal(new[] { "rtsp://stop1", "rtsp://stop2" }, closed.OrderBy(url => url));
        }

        [Fact]
        public void MJpegRunSendsTheUrlToTheHub()
        {
            master.IO.MJpegRun("rtsp://send");
            Assert.Equal("rtsp://send", requester.Next("mjpeg-run"));
        }

        [Fact]
        public void ReadyIsLogged()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Logging can happen on other threads, so the capture goes through a synchronized
            // wrapper, and the buffer is read while holding a lock on that wrapper.
            TextWriter synchronized = TextWriter.Synchronized(output);
            Console.SetOut(synchronized);
            try
            {
                hub.Type("mjpeg-ready");
                Assert.True(Wait.Until(() =>
                {
                    lock (synchronized)
                    {
                        return output.ToString().Contains("[SocketIO] - Ready");
                    }
                }));
            }
            finally
            {
                // Restoring the console in finally keeps later tests from writing into this
                // buffer.
                Console.SetOut(console);
            }
        }

        private static string RunRequest(string token, string url)
        {
            return JsonConvert.SerializeObject(new MJPEGRunRequestData { Token = token, Url = url, CameraName = url.Substring(7) });
        }

        private static bool Connect(TcpClient viewer, int port)
        {
            try
            {
                viewer.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to and including the blank line that ends a response or part head.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                // The head is read one byte at a time so that no frame bytes after the blank line
                // are consumed; -1 means the stream ended before the head was complete.
                int next = stream.ReadByte();
                Assert.NotEqual(-1, next);
                head.Append((char)next);
            }
            return head.ToString();
        }
    }
}
