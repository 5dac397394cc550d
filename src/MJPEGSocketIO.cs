/*
 * Connects to a Socket.IO peer and turns its events into MasterServer calls. A mjpeg-run request
 * starts a stream server and is answered on the same event name with the request's Token, a local
 * URL and a status message. A mjpeg-close request stops the server for a URL. MJpegStop reports a
 * stopped stream back to the peer and deletes its image folder.
 */
namespace MJPEGServer
{
    using MJPEGServer.MJPEG;
    using MJPEGServer.Utils;
    using Newtonsoft.Json;
    using Quobject.SocketIoClientDotNet.Client;
    using System;

    public class MJPEGSocketIO
    {
        public Socket ClientSocket { get; set; }
        public MJpegServer Server { get; set; }

        public MJPEGSocketIO(string uri)
        {
            ClientSocket = IO.Socket(uri);
            Init();
        }

        private void Init()
        {
            ClientSocket.On(Socket.EVENT_CONNECT, () =>
            {
                Console.WriteLine("[SocketIO] - Connected");
                ClientSocket.Emit("bc", "2");
            });

            ClientSocket.On(Socket.EVENT_DISCONNECT, () =>
            {
                Console.WriteLine("[SocketIO] - Disconnected");
            });

            ClientSocket.On(Socket.EVENT_CONNECT_ERROR, (data) =>
            {
                Console.WriteLine("[SocketIO] - Connect error");
            });

            ClientSocket.On(Socket.EVENT_RECONNECT, () =>
            {
                Console.WriteLine("[SocketIO] - Reconnect");
            });

            ClientSocket.On(Socket.EVENT_RECONNECTING, () =>
            {
                Console.WriteLine("[SocketIO] - Reconnecting");
            });

            ClientSocket.On(Socket.EVENT_RECONNECT_ERROR, () =>
            {
                Console.WriteLine("[SocketIO] - Reconnect error");
            });

            ClientSocket.On(Socket.EVENT_ERROR, (data) =>
            {
                Console.WriteLine("[SocketIO] - Error: " + data);
            });

            // Answers the peer's type query with mjpeg.
            ClientSocket.On("type", () =>
            {
                ClientSocket.Emit("type", "mjpeg");
            });

            ClientSocket.On("mjpeg-ready", () =>
            {
                Console.WriteLine("[SocketIO] - Ready");
            });

            ClientSocket.On("mjpeg-run", (data) =>
            {
                // The payload must be a JSON string; a payload of any other type becomes null
                // here.
                string json = data as string;
                MJPEGRunRequestData run = JsonConvert.DeserializeObject<MJPEGRunRequestData>(json);
                Console.WriteLine("[MJPEGSocketIO] - Received run event with url: " + run.Url);
                // Null means a server for this Url already exists, and the reply then reports
                // Already using. An invalid CameraName makes SetDirectory throw, which leaves this
                // handler before any reply is emitted.
                MJpegServer server = MasterServer.Instance.StartMJpegServer(run.Url, run.CameraName);

                MJPEGRunResponseData run_response = new MJPEGRunResponseData();
                // The request's Token is copied into the reply unchanged.
                run_response.Token = run.Token;

                if (server != null)
                {
                    // A loopback URL ending in the port StartMJpegServer picked, such as 8556.
                    run_response.HttpUrl = "http://127.0.0.1:" + server.Information.Port;
                    run_response.Message = "Success";
                }
                else
                {
                    run_response.HttpUrl = "";
                    run_response.Message = "Already using";
                }

                ClientSocket.Emit("mjpeg-run", JsonConvert.SerializeObject(run_response));
            });

            ClientSocket.On("mjpeg-close", (data) =>
            {
                // A non-string payload gives a null url, which matches only a server whose Url is
                // null; a successful stop emits mjpeg-close back to the peer through MJpegStop.
                MasterServer.Instance.StopMJpegServer(data as string);
            });
        }

        public void MJpegRun(string url)
        {
            Console.WriteLine("[MJPEGSocketIO] - Send run event with url: " + url);
            // The url itself is the payload, not a JSON object.
            ClientSocket.Emit("mjpeg-run", url);
        }

        /// <summary>
        /// Deletes the stream's image folder after telling the peer; RemoveDirectory retries a few
        /// times and then leaves what stays locked.
        /// </summary>
        public void MJpegStop(MJpegServer server)
        {
            Console.WriteLine("[MJPEGSocketIO] - Send stop event with url: " + server.Information.Url);
            // This is emitted even when the stop was asked for by the peer's own mjpeg-close.
            ClientSocket.Emit("mjpeg-close", server.Information.Url);
            FileUtil.RemoveDirectory(server.Information.Directory);
        }

        public void Close()
        {
            ClientSocket.Close();
        }
    }
}
