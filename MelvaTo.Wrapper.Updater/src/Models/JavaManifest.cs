/*
 * Json.NET fills the "32", "64" and "build" keys, including the private path properties, and each
 * getter appends its path to a fixed base address.
 */
using Newtonsoft.Json;

namespace MelvaTo.Wrapper.Updater.Models
{
    public class JavaManifest
    {
        [JsonProperty("32")]
        private string _download32 { get; set; }

        [JsonProperty("64")]
        private string _download64 { get; set; }

        [JsonProperty("build")]
        public string Build { get; set; }

        [JsonIgnore] private string _baseUrl { get; } = "https://launcher-updates.example/get/java";

        public string Get32Download()
        {
            // If no path was read, the null concatenates as empty, so only the base is returned.
            return _baseUrl + _download32;
        }

        public string Get64Download()
        {
            return _baseUrl + _download64;
        }
    }
}
