using System.Collections.Generic;
using System.Linq;
using dotMCLauncher.Versioning;
using Newtonsoft.Json;

namespace MelvaTo.Common.Providers
{
    /// <summary>
    ///     Сборки Forge и OptiFine из modifications.json.
    /// </summary>
    public class ModProvider
    {
        public enum SupportedMods
        {
            FORGE,
            OPTIFINE
        }

        /// <summary>
        ///     Версия игры -> полные версии Forge, от старых к новым; из них InitilizeForge собирает ForgeVersions.
        /// </summary>
        [JsonProperty("forge")]
        private Dictionary<string, List<string>> _forgeBuilds { get; set; }

        /// <summary>
        ///     Версия игры -> рекомендованная сборка, по каждой модификации.
        /// </summary>
        [JsonProperty("promos")]
        private Dictionary<SupportedMods, Dictionary<string, string>> _promos { get; set; }

        /// <summary>
        ///     Версия игры -> сборки Forge; null, пока не вызван InitilizeForge.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, List<McForgeVersion>> ForgeVersions { get; private set; }

        /// <summary>
        ///     Версия игры -> сборки OptiFine.
        /// </summary>
        [JsonProperty("optifine")]
        public Dictionary<string, List<string>> OptifineVersions { get; private set; }

        public void InitilizeForge()
        {
            ForgeVersions = _forgeBuilds?.ToDictionary(pair => pair.Key,
                pair => pair.Value.Select(build => new McForgeVersion {McVersion = pair.Key, FullVersion = build}).ToList());
        }

        public bool TryGetPromoVersion(SupportedMods mod, string mcVersion, out string version)
        {
            version = null;
            return _promos != null && _promos.TryGetValue(mod, out var promos) && promos.TryGetValue(mcVersion, out version);
        }

        /// <summary>
        ///     Библиотека OptiFine для файла версии, например "1.12.2_HD_U_E3".
        /// </summary>
        public static Library GetOptifineLib(string version)
        {
            return new Library
            {
                Name = "optifine:OptiFine:" + version,
                Url = "http://mods-meta.example/get/optifine/"
            };
        }
    }

    public enum McForgeInstallationType
    {
        PATCH,
        INSTALLER,
        INSTALLER_V2
    }

    /// <summary>
    ///     Сборка Forge для версии игры.
    /// </summary>
    public class McForgeVersion
    {
        public string McVersion { get; set; }

        /// <summary>
        ///     Полная версия, например "1.12.2-14.23.5.2847".
        /// </summary>
        public string FullVersion { get; set; }

        public string GetDownloadUrl(McForgeInstallationType type)
        {
            var file = type == McForgeInstallationType.PATCH ? "patch.zip"
                : type == McForgeInstallationType.INSTALLER ? "installer.zip" : "installer-v2.zip";
            return $"http://mods-meta.example/get/forge/{FullVersion}/{file}";
        }
    }
}
