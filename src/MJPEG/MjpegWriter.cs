namespace MJPEGServer.MJPEG
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Writes a multipart/x-mixed-replace HTTP response, one JPEG part per frame, to a stream it
    /// owns; disposing the writer closes that stream.
    /// </summary>
    public class MjpegWriter : IDisposable
    {
        private const string Boundary = "mjpegframe";

        private Stream Stream { get; set; }

        public MjpegWriter(Stream stream)
        {
            Stream = stream;
        }

        public void WriteHeader()
        {
            Write("HTTP/1.1 200 OK\r\n" +
                  "Content-Type: multipart/x-mixed-replace; boundary=" + Boundary + "\r\n\r\n");
            Stream.Flush();
        }

        /// <summary>
        /// Writes one frame as a part and flushes it, so the viewer shows it right away.
        /// </summary>
        public void Write(MemoryStream image)
        {
            Write("--" + Boundary + "\r\n" +
                  "Content-Type: image/jpeg\r\n" +
                  "Content-Length: " + image.Length + "\r\n\r\n");
            image.WriteTo(Stream);
            Write("\r\n");
            Stream.Flush();
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}
