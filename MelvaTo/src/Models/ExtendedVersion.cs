/*
 * Adds install state and a latest-release or latest-snapshot marker to a version manifest entry,
 * with a display label for the marked case.
 */
using dotMCLauncher.Versioning;

namespace MelvaTo.Models
{
    public class ExtendedVersion : RawVersionListManifestEntry
    {
        public bool IsInstalled { get; set; }
        public LatestVersionType VersionType { get; set; } = LatestVersionType.NONE;
        public enum LatestVersionType
        {
            RELEASE, SNAPSHOT, NONE
        }

        public string TextLatestVersion
        {
            get
            {
                // NONE yields null. For the other two, the label embeds LatestVersionOfType, which
                // leaves nothing inside the parentheses when it is null.
                return VersionType switch
                {
                    LatestVersionType.RELEASE => "Использовать последний релиз (сейчас " + LatestVersionOfType + ")",
                    LatestVersionType.SNAPSHOT => "Использовать последний снапшот (сейчас " + LatestVersionOfType + ")",
                    _ => null,
                };
            }
        }
        
        public string LatestVersionOfType { get; set; }
    }
}
