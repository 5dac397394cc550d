namespace MJPEGServer.Tests
{
    using Quobject.SocketIoClientDotNet.Client;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using Xunit;

    [CollectionDefinition("Hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    /// <summary>
    /// Runs stubs/hub.js for the tests of the "Hub" collection and keeps the lines it logs.
    /// </summary>
    public class HubFixture : IDisposable
    {
        private readonly Process hub;
        private readonly List<string> lines = new List<string>();

        public HubFixture()
        {
            // Each Socket.IO client in this process long-polls over HTTP before it upgrades; the
            // default limit of two connections a host would leave later clients waiting.
            ServicePointManager.DefaultConnectionLimit = 100;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "hub.js")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            hub = Process.Start(new ProcessStartInfo("node", "stubs/hub.js")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            hub.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    lines.Add(e.Data ?? "");
                }
            };
            hub.BeginOutputReadLine();
            WaitForLine(0, "Listening on 27519");
        }

        public int LineCount
        {
            get { lock (lines) { return lines.Count; } }
        }

        /// <summary>
        /// Waits for a line containing the text among those logged since mark.
        /// </summary>
        public void WaitForLine(int mark, string text)
        {
            Assert.True(Wait.Until(() =>
            {
                lock (lines)
                {
                    return lines.Skip(mark).Any(line => line.Contains(text));
                }
            }), "The hub did not log: " + text);
        }

        /// <summary>
        /// Makes a MasterServer as Program does and waits until the hub knows it as "mjpeg".
        /// </summary>
        public MasterServer StartMaster()
        {
            int mark = LineCount;
            MasterServer master = new MasterServer();
            WaitForLine(mark, "type [\"mjpeg\"]");
            return master;
        }

        /// <summary>
        /// Types a line into the hub, which emits it to the "mjpeg" clients.
        /// </summary>
        public void Type(string line)
        {
            hub.StandardInput.WriteLine(line);
            hub.StandardInput.Flush();
        }

        public void Dispose()
        {
            hub.Kill();
            hub.Dispose();
        }
    }

    /// <summary>
    /// A client of the hub that is not of type "mjpeg": what it emits goes to the program, and it
    /// queues the "mjpeg-run" and "mjpeg-close" payloads it gets back.
    /// </summary>
    public class Requester : IDisposable
    {
        private readonly Socket socket;
        private readonly Dictionary<string, BlockingCollection<string>> received = new Dictionary<string, BlockingCollection<string>>();

        public Requester()
        {
            socket = IO.Socket("http://127.0.0.1:27519", new IO.Options { ForceNew = true, AutoConnect = false });
            foreach (string name in new[] { "mjpeg-run", "mjpeg-close" })
            {
                BlockingCollection<string> queue = new BlockingCollection<string>();
                received[name] = queue;
                socket.On(name, (data) => queue.Add(data as string));
            }
            ManualResetEventSlim connected = new ManualResetEventSlim();
            socket.On(Socket.EVENT_CONNECT, () => connected.Set());
            socket.Connect();
            Assert.True(connected.Wait(15000), "The requester did not connect to the hub");
        }

        public void Emit(string name, string payload)
        {
            socket.Emit(name, payload);
        }

        public string Next(string name)
        {
            string payload;
            Assert.True(received[name].TryTake(out payload, 15000), "No " + name + " came back");
            return payload;
        }

        public void Dispose()
        {
            socket.Close();
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > 15000)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
