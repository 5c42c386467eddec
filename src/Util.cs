using System;
using System.Text;
using Newtonsoft.Json;

namespace Util
{
    /// <summary>
    /// Answer of the PAC's REST services.
    /// </summary>
    public class RespuestaServicio
    {
        public bool Success { get; set; }
        public string Document { get; set; }
        public string Message { get; set; }
    }

    public static class Util
    {
        /// <summary>
        /// Reads the REST answer; null for empty text or text that is not such JSON.
        /// </summary>
        public static RespuestaServicio DeserializerJson(string json)
        {
            try
            {
                return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RespuestaServicio>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string DecodeBase64(string texto)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(texto));
        }

        public static string ConvertTo64Base(string texto)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        }
    }
}
