/*
 * Extends the common launcher settings with version, display and validation flags, and a Minecraft
 * path that falls back to the standard directory.
 */
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using System;

namespace MelvaTo.Models
{
    public class LauncherSettings : MelvaTo.Common.Models.LauncherSettings
    {
        public Version LauncherVersion { get; set; }
        public bool DisplayExtendedProfileInformation { get; set; }
        public bool DisableVersionFilesValidation { get; set; }
        public bool DisableResourcesValidation { get; set; }

        private string _defaultMinecraftPath { get; set; }
        public string DefaultMinecraftPath
        {
            get
            {
                // The stored value is kept exactly as set. Reads substitute the MC_ROOT directory
                // whenever IsPathValid rejects it, so a rejected path is never returned.
                if (!Common.Helpers.IsPathValid(_defaultMinecraftPath, false))
                {
                    return DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                }
                else
                {
                    return _defaultMinecraftPath;
                }
            }
            set
            {
                _defaultMinecraftPath = value;
            }
        }
    }
}
