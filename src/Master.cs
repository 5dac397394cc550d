/*
 * Keeps the registry of running stream servers, one per source URL, and owns the Socket.IO link to
 * a fixed local peer. StartMJpegServer refuses a duplicate URL, picks the first free port from
 * 8556 upward, prepares the image folder and starts a server. StopMJpegServer unregisters one
 * server by URL and tells the peer, and Stop does this for every server. The static Instance
 * points at the most recently constructed MasterServer and is how MJpegServer and MJPEGSocketIO
 * reach it.
 */
namespace MJPEGServer
{
    using MJPEGServer.MJPEG;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;

    public class MasterConfig
    {
        public MasterConfig()
        {
        }
    }

    public class MasterInformation
    {
        public MasterInformation()
        {
        }
    }

    public class MasterServer
    {
        /// <summary>
        /// Set by each constructor call, so it refers to the last MasterServer created.
        /// </summary>
        public static MasterServer Instance { get; set; }
        public MasterConfig MasterConfig { get; set; }
        public MasterInformation Information { get; set; }
        public MJPEGSocketIO IO { get; set; }
        public List<MJpegServer> Servers { get; set; }

        public MasterServer()
        {
            Instance = this;

            MasterConfig = new MasterConfig();
            Information = new MasterInformation();
            // Connects to a Socket.IO peer on this machine at port 27519.
            IO = new MJPEGSocketIO("http://127.0.0.1:27519");
            Servers = new List<MJpegServer>();
        }

        public MJpegServer StartMJpegServer(string url, string server_name)
        {
            for (int i = 0; i < Servers.Count; i++)
            {
                // URLs must match exactly, case included; on a match the caller gets null and
                // nothing starts.
                if (Servers[i].Information.Url == url)
                {
                    return null;
                }
            }

            // Probes upward from 8556; the first port with no active TCP connection or listener
            // wins, e.g. 8556 and 8557 busy gives 8558.
            int offset = 0;
            while (!IsPortAvailable(8556 + offset))
            {
                offset++;
            }
            MJpegServer server = new MJpegServer();
            // SetDirectory runs before Start and before the list add, so a rejected name throws
            // out of here with nothing started or registered.
            server.Information.SetDirectory(server_name);
            server.Information.Url = url;
            server.Start(8556 + offset);
            // Added only after Start, by which time Information.Port already holds the chosen
            // port.
            Servers.Add(server);
            return server;
        }

        public void StopMJpegServer(string url)
        {
            // If several servers share a URL, the last match is the one removed.
            int index = -1;
            for (int i = 0; i < Servers.Count; i++)
            {
                if (Servers[i].Information.Url == url)
                {
                    index = i;
                }
            }

            if (index > -1)
            {
                // The peer is notified and the folder deleted before the entry is dropped.
                IO.MJpegStop(Servers[index]);
                Servers.RemoveAt(index);
            }
        }

        public void Stop()
        {
            // Walks backwards because each StopMJpegServer call removes an entry, which keeps the
            // lower indices valid.
            for (int i = Servers.Count - 1; i >= 0; i--)
            {
                StopMJpegServer(Servers[i].Information.Url);
            }
        }

        /// <summary>
        /// A port counts as available when no active TCP connection or listener uses it.
        /// </summary>
        public bool IsPortAvailable(int port)
        {
            bool isAvailable = true;
            IPGlobalProperties iPGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnections = iPGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation tcpInfo in tcpConnections)
            {
                if (tcpInfo.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }

            foreach (IPEndPoint listener in iPGlobalProperties.GetActiveTcpListeners())
            {
                if (listener.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            return isAvailable;
        }
    }
}
