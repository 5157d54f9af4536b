/*
 * Describes a local Java build read from JSON; IsInstalled is computed and never serialized.
 */
using Newtonsoft.Json;
using System.IO;

namespace MelvaTo.Models
{
    public class JavaLocalBuildManifest
    {
        [JsonProperty("build")]
        public string Build { get; set; }
        [JsonProperty("fullName")]
        public string FullName { get; set; }
        /// <summary>
        /// Checks for launcher root\java\Build\bin\java.exe on every read; Path.Combine throws if
        /// Build is null.
        /// </summary>
        [JsonIgnore]
        public bool IsInstalled => File.Exists(Path.Combine(Common.Providers.DirectoryProvider.GetSpecialDirectory(Common.Providers.DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", Build, "bin", "java.exe"));
    }
}
