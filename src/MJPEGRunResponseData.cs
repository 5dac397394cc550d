/*
 * Reply sent back on mjpeg-run, serialized under its property names unchanged.
 */
namespace MJPEGServer
{
    public class MJPEGRunResponseData
    {
        public string Token { get; set; }
        public string HttpUrl { get; set; }
        public string Message { get; set; }   
    }
}
