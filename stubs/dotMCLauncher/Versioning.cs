// Stand-in for dotMCLauncher.Versioning (not served by any registry): the version list
// (version_manifest.json), a version's JSON in versions/<id>/<id>.json and library names,
// written from MelvaTo's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dotMCLauncher.Versioning
{
    public class BaseVersion
    {
        [JsonProperty("id")]
        public string VersionId { get; set; }

        /// <summary>
        ///     release, snapshot, old_beta, old_alpha или другой тип.
        /// </summary>
        [JsonProperty("type")]
        public string ReleaseType { get; set; }
    }

    public class RawVersionListManifestEntry : BaseVersion
    {
        [JsonProperty("url")]
        public string ManifestUrl { get; set; }
    }

    /// <summary>
    ///     Список версий игры.
    /// </summary>
    public class RawVersionListManifest
    {
        [JsonProperty("latest")]
        public LatestVersionsInfo LatestVersions { get; set; } = new LatestVersionsInfo();

        [JsonProperty("versions")]
        public List<RawVersionListManifestEntry> Versions { get; set; } = new List<RawVersionListManifestEntry>();

        public static RawVersionListManifest ParseList(string json)
        {
            return JsonConvert.DeserializeObject<RawVersionListManifest>(json);
        }

        public IEnumerable<RawVersionListManifestEntry> GetVersionsByType(string type)
        {
            return Versions.Where(version => version.ReleaseType == type);
        }

        public RawVersionListManifestEntry GetVersion(string id)
        {
            return Versions.FirstOrDefault(version => version.VersionId == id);
        }

        public class LatestVersionsInfo
        {
            [JsonProperty("release")]
            public string Release { get; set; }

            [JsonProperty("snapshot")]
            public string Snapshot { get; set; }
        }
    }

    /// <summary>
    ///     Файл версии versions/&lt;id&gt;/&lt;id&gt;.json.
    /// </summary>
    public class VersionManifest : BaseVersion
    {
        [JsonProperty("inheritsFrom")]
        public string InheritsFrom { get; set; }

        [JsonProperty("downloads")]
        private JObject _downloads { get; set; }

        /// <summary>
        ///     Папка версии содержит читаемый &lt;имя папки&gt;.json с полем id.
        /// </summary>
        public static bool IsValid(DirectoryInfo directory)
        {
            try
            {
                return ParseFromDirectory(directory, false).VersionId != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Читает файл версии. MelvaTo не просит разрешать наследование, поэтому второй параметр
        ///     здесь ни на что не влияет.
        /// </summary>
        public static VersionManifest ParseFromDirectory(DirectoryInfo directory, bool resolveInheritance)
        {
            return JsonConvert.DeserializeObject<VersionManifest>(
                File.ReadAllText(Path.Combine(directory.FullName, directory.Name + ".json")));
        }

        public string GetClientDownloadUrl()
        {
            return _downloads?["client"]?["url"]?.ToString()
                   ?? $"https://s3.amazonaws.com/Minecraft.Download/versions/{VersionId}/{VersionId}.jar";
        }
    }

    /// <summary>
    ///     Библиотека файла версии с именем в виде Maven (группа:артефакт:версия[:классификатор]).
    /// </summary>
    public class Library
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        ///     Адрес Maven-репозитория, где лежит библиотека.
        /// </summary>
        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }

        /// <summary>
        ///     Путь к файлу библиотеки внутри libraries; у библиотек без natives он одинаков для любой системы.
        /// </summary>
        public string GetPath(string os)
        {
            var parts = Name.Split(':');
            var file = $"{parts[1]}-{parts[2]}{(parts.Length > 3 ? "-" + parts[3] : string.Empty)}.jar";
            return Path.Combine(parts[0].Replace('.', Path.DirectorySeparatorChar), parts[1], parts[2], file);
        }
    }
}
