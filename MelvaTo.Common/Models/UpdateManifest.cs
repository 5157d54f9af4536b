using System.Collections.Generic;

namespace MelvaTo.Common.Models
{
    /// <summary>
    ///     Манифест обновлений (update.json).
    /// </summary>
    public class UpdateManifest
    {
        public UpdaterEntry Updater { get; set; }

        /// <summary>
        ///     Ветка обновлений -> ключ сборки.
        /// </summary>
        public Dictionary<string, string> Updates { get; set; }

        /// <summary>
        ///     Ключ сборки (четвёртая часть версии) -> сборка.
        /// </summary>
        public Dictionary<string, VersionEntry> Versions { get; set; }

        public class UpdaterEntry
        {
            public string Version { get; set; }
        }

        public class VersionEntry
        {
            public string FullVersion { get; set; }
        }
    }
}
