/*
 * Streams a numbered sequence of image files to TCP clients as MJPEG. Start runs ServerThread on a
 * background thread, which binds and listens on the port and hands every accepted socket to
 * ClientThread on the thread pool. Each ClientThread registers its socket in Clients, writes a
 * header, then pulls frames from Streams, which reloads the current file from disk, re-encodes it
 * as JPEG and moves ImageIndex on once the file exists. All clients of one server share its
 * Information object, so ImageIndex, ExpiredTime and Overwhelming move together for them. When the
 * last client leaves, the server unregisters from MasterServer and calls Stop, which closes the
 * listening and client sockets.
 */
namespace MJPEGServer.MJPEG
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class MJpegServer : IDisposable
    {
        /// <summary>
        /// Raised from ClientThread's finally block on that client's pool thread while the Clients
        /// lock is held; AllConnectionClosed follows only when the list has become empty.
        /// </summary>
        public event ConnectionClosedHandler ConnectionClosed;
        public event AllConnectionClosedHandler AllConnectionClosed;

        public delegate void ConnectionClosedHandler();
        public delegate void AllConnectionClosedHandler();

        private Socket Server { get; set; }
        /// <summary>
        /// Sockets of connected clients; every read or write of it takes lock(Clients), because
        /// client threads and Stop use it at the same time.
        /// </summary>
        private List<Socket> Clients { get; set; }
        /// <summary>
        /// Null until Start and again after Stop; IsRunning reads it.
        /// </summary>
        private Thread _Thread;

        public bool IsRunning
        {
            // False before Start, after Stop cleared the field, or once the server thread has
            // ended.
            get { return _Thread != null && _Thread.IsAlive; }
        }
        public MJpegInformation Information { get; set; }

        public MJpegServer()
        {
            Information = new MJpegInformation();
            Server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Clients = new List<Socket>();
        }

        public void Start(int port)
        {
            // The port is recorded before the thread starts, so a caller can read Information.Port
            // as soon as Start returns.
            Information.Port = port;
            lock (this)
            {
                _Thread = new Thread(new ParameterizedThreadStart(ServerThread));
                // Background, so a server that is still listening does not keep the process alive
                // after Main returns.
                _Thread.IsBackground = true;
                // The port travels as the thread state and is unboxed again in ServerThread.
                _Thread.Start(port);
            }
        }

        public void Stop()
        {
            Console.WriteLine("[MJpegServer] - Stop is called");
            // Acts only while the server thread is alive; once _Thread has been set to null, a
            // further call only logs.
            if (IsRunning)
            {
                Console.WriteLine("[MJpegServer] - Hi mom");
                try
                {
                    if(_Thread == null)
                    {
                        Console.WriteLine("[MJpegServer] - Thread is null");
                    }
                    // The argument is a timeout in seconds that Close may wait for unsent data.
                    Server.Close(1000);
                    Console.WriteLine("[MJpegServer] - Server socket is closing");
                }
                catch (Exception exc)
                {
                    Console.WriteLine("[MJpegServer] - Problem when closing server socket: " + Environment.NewLine + exc);
                }
                finally
                {
                    Console.WriteLine("[MJpegServer] - Finally");
                    // Client sockets are closed even if closing the listener failed, and a socket
                    // that fails to close is skipped so the rest still close. The lock is
                    // reentrant, so a Stop called from ClientThread, which already holds it, does
                    // not deadlock.
                    lock (Clients)
                    {
                        foreach (Socket socket in Clients)
                        {
                            try { socket.Close(); }
                            catch { }
                        }
                        Clients.Clear();
                    }
                    // Clearing the field makes IsRunning false, so later Stop calls only log.
                    _Thread = null;
                }
            }
            else
            {
                Console.WriteLine("[MJpegServer] - Thread is not running");
            }
        }

        private void ServerThread(object state)
        {
            try
            {
                Console.WriteLine("[MJpegServer] - Server socket is listening");
                // Binds on every IPv4 interface; if the bind fails, for example because the port
                // is taken, the catch below runs and the server stops.
                Server.Bind(new IPEndPoint(IPAddress.Any, (int)state));
                // Up to 18 pending connections can wait to be accepted.
                Server.Listen(18);

                Debug.WriteLine(string.Format("Server started on port {0}.", state));
                // Each socket is queued to the thread pool at once, so a slow client never holds
                // up accepting the next one.
                foreach (Socket client in Server.IncomingConnections())
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ClientThread), client);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("[MJpegServer] - " + exc);
            }
            // Reached whether accepting ended normally or by exception, so the server always tries
            // to shut down afterwards.
            Console.WriteLine("[MJpegServer] - Server socket is closed");
            Stop();
        }

        private void ClientThread(object client)
        {
            Socket socket = (Socket)client;
            // A send that blocks for more than 4 s throws, and the catch below then ends this
            // client.
            socket.SendTimeout = 4000;
            socket.ReceiveTimeout = 4000;
            Debug.WriteLine(string.Format("New client from {0}", socket.RemoteEndPoint.ToString()));

            // Registered before streaming starts, so Stop can close this socket while frames are
            // being written.
            lock (Clients)
            {
                Clients.Add(socket);
            }

            try
            {
                // The NetworkStream is created owning the socket, so closing that stream also
                // closes the socket.
                using (MjpegWriter wr = new MjpegWriter(new NetworkStream(socket, true)))
                {
                    wr.WriteHeader();
                    foreach (MemoryStream ms in Streams())
                    {
                        // Sleeps Interval ms before every frame, skipped frames included; at the
                        // default 100 ms that caps output at about 10 frames per second.
                        if(Information.Interval > 0) Thread.Sleep(Information.Interval);
                        // A null frame means the current file does not exist yet. Each one spends
                        // one unit of the shared Overwhelming budget, and Streams ends when that
                        // budget reaches 0: with the default of 240 misses at 100 ms, that is
                        // about 24 s.
                        if (ms != null)
                            wr.Write(ms);
                        else
                        {
                            Console.WriteLine("[MJpegServer] - Skip frame");
                            Information.Overwhelming -= 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the finally block still unregisters the socket.
                Console.WriteLine("[MJpegServer] - " + ex.Message);
            }
            finally
            {
                // Removal and the count check happen under one lock, so two clients leaving
                // together cannot both miss the empty list or both see it.
                lock (Clients)
                {
                    Clients.Remove(socket);
                    Console.WriteLine("[MJpegServer] - Connection closed, remaining: " + Clients.Count);
                    ConnectionClosed?.Invoke();
                    // Last client gone: MasterServer is told to drop this server (it notifies the
                    // Socket.IO peer and deletes the image folder), then the server stops itself
                    // and raises AllConnectionClosed.
                    if (Clients.Count == 0)
                    {
                        MasterServer.Instance.StopMJpegServer(Information.Url);
                        Stop();
                        AllConnectionClosed?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Completes an asynchronous receive whose state must be an MJpegSocket and logs the bytes
        /// as ASCII; any error, including a state of another type, is only logged.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                MJpegSocket jpegSocket = (MJpegSocket)ar.AsyncState;
                int bytesLength = jpegSocket.ClientSocket.EndReceive(ar);

                if (bytesLength > 0)
                {
                    sb.Append(Encoding.ASCII.GetString(jpegSocket.Buffer, 0, bytesLength));
                }

                Console.WriteLine("[MJpegServer] - Request: " + Environment.NewLine + sb.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Lazily produces frames for one client until the time budget runs out or too many files
        /// are missing. One MemoryStream is reused and emptied with SetLength(0) for every frame,
        /// so a yielded stream is only valid until the consumer asks for the next one.
        /// </summary>
        private IEnumerable<MemoryStream> Streams()
        {
            MemoryStream ms = new MemoryStream();

            while (true)
            {
                // ExpiredTime is reduced by Interval on each pass, missing frames included: 120000
                // / 100 gives 1200 passes. Every client of this server draws on the same counter.
                if(Information.ExpiredTime > 0)
                {
                    Information.ExpiredTime -= Information.Interval;
                }
                else
                {
                    Console.WriteLine("[MJpegServer] - MJpeg Stream Time is expire");
                    yield break;
                }

                Console.WriteLine("[MJpegServer] - Filepath: " + Information.FilePath);
                // The file for the current ImageIndex is read again on every pass; until it
                // appears, the index stays where it is.
                if (File.Exists(Information.FilePath))
                {
                    // Disposed right away, even when Save throws, so the file is not held open and
                    // can be deleted.
                    using (Image img = Image.FromFile(Information.FilePath))
                    {
                        ms.SetLength(0);

                        img.Save(ms, ImageFormat.Jpeg);
                    }

                    // Advancing only after a successful save makes the next pass look for the
                    // following file, for example 2.jpg after 1.jpg.
                    Information.ImageIndex++;
                    yield return ms;
                }
                else
                {
                    if(Information.Overwhelming > 0)
                    {
                        // Null tells ClientThread to skip this frame and spend one unit of
                        // Overwhelming.
                        yield return null;
                    }
                    else
                    {
                        Console.WriteLine("[MJpegServer] - Overwhelming");
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Encodes source as JPEG into a new stream; Save leaves the position just after the
        /// written bytes.
        /// </summary>
        private MemoryStream Stream(Image source)
        {
            MemoryStream output = new MemoryStream();
            output.SetLength(0);
            source.Save(output, ImageFormat.Jpeg);
            return output;
        }

        /// <summary>
        /// Disposing only stops the sockets; the server stays in MasterServer.Servers.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
