namespace MJPEGServer.MJPEG
{
    using System.Collections.Generic;
    using System.Net.Sockets;

    public static class SocketExtensions
    {
        /// <summary>
        /// Yields each accepted client until the listening socket is closed; Accept then throws.
        /// </summary>
        public static IEnumerable<Socket> IncomingConnections(this Socket server)
        {
            while (true)
            {
                yield return server.Accept();
            }
        }
    }
}
