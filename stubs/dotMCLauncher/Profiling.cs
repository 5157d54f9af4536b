// Stand-in for dotMCLauncher.Profiling (not served by any registry): profiles read from and
// written to launcher_profiles.json, written from MelvaTo's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace dotMCLauncher.Profiling
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LauncherProfileType
    {
        [EnumMember(Value = "latest-release")] LATEST_RELEASE,
        [EnumMember(Value = "latest-snapshot")] LATEST_SNAPSHOT,
        [EnumMember(Value = "custom")] CUSTOM
    }

    public class LauncherProfile
    {
        /// <summary>
        ///     Ключ профиля в launcher_profiles.json.
        /// </summary>
        [JsonIgnore]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public LauncherProfileType Type { get; set; } = LauncherProfileType.LATEST_RELEASE;

        /// <summary>
        ///     Версия игры для профиля типа CUSTOM.
        /// </summary>
        [JsonProperty("lastVersionId", NullValueHandling = NullValueHandling.Ignore)]
        public string LastVersionId { get; set; }

        [JsonProperty("gameDir", NullValueHandling = NullValueHandling.Ignore)]
        public string GameDirectory { get; set; }

        [JsonProperty("javaDir", NullValueHandling = NullValueHandling.Ignore)]
        public string JavaDirectory { get; set; }

        [JsonProperty("javaArgs", NullValueHandling = NullValueHandling.Ignore)]
        public string JavaArguments { get; set; }

        /// <summary>
        ///     Прочие поля профиля, которые пишут другие лаунчеры: сохраняются как были.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> _otherFields { get; set; }
    }

    /// <summary>
    ///     Профили из launcher_profiles.json.
    /// </summary>
    public class ProfileManager
    {
        [JsonProperty("profiles")]
        public Dictionary<string, LauncherProfile> Profiles { get; private set; } = new Dictionary<string, LauncherProfile>();

        /// <summary>
        ///     Id выбранного профиля.
        /// </summary>
        [JsonProperty("selectedProfile")]
        public string SelectedProfile { get; set; }

        [JsonIgnore]
        public ICollection<LauncherProfile> Values => Profiles.Values;

        /// <summary>
        ///     Прочие поля файла, которые пишут другие лаунчеры: сохраняются как были.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> _otherFields { get; set; }

        /// <summary>
        ///     Читает файл; если его нет, профилей нет.
        /// </summary>
        public static ProfileManager Load(string path)
        {
            var manager = File.Exists(path)
                ? JsonConvert.DeserializeObject<ProfileManager>(File.ReadAllText(path))
                : new ProfileManager();
            foreach (var pair in manager.Profiles)
            {
                pair.Value.Id = pair.Key;
            }

            if (!manager.Profiles.ContainsKey(manager.SelectedProfile ?? string.Empty))
            {
                manager.SelectedProfile = manager.Profiles.Keys.FirstOrDefault();
            }

            return manager;
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
