/*
 * Payload of an incoming mjpeg-run event, read by Json.NET under the names given in the
 * attributes.
 */
using Newtonsoft.Json;

namespace MJPEGServer
{
    public class MJPEGRunRequestData
    {
        [JsonProperty("Token")]
        public string Token { get; set; }

        [JsonProperty("Url")]
        public string Url { get; set; }

        [JsonProperty("CameraName")]
        public string CameraName { get; set; }
    }
}
