/*
 * Bundles a client socket with a 4096-byte receive buffer and a StringBuilder, forming the state
 * object that MJpegServer.ReceiveCallback expects in AsyncState.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace MJPEGServer.MJPEG
{
    public class MJpegSocket
    {
        public static int BufferSize { get; } = 4096;
        public Socket ClientSocket { get; set; }
        public byte[] Buffer { get; set; }
        public StringBuilder Sb { get; set; }

        public MJpegSocket(Socket socket)
        {
            ClientSocket = socket;
            Buffer = new byte[BufferSize];
            Sb = new StringBuilder();
        }
    }
}
