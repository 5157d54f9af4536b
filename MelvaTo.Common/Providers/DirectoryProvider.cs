/*
 * Builds every launcher and game folder path from two settable roots. Each root falls back to a
 * folder under the user's roaming application data when it is null. Nested kinds are resolved by
 * recursive calls, so changing McRootDirectory or LauncherDirectory moves every path derived from
 * it on the next call. Nothing is cached and no folder is created.
 */
using System;
using System.IO;

namespace MelvaTo.Common.Providers
{
    /// <summary>
    ///     Расположение папок лаунчера и игры.
    /// </summary>
    public static class DirectoryProvider
    {
        public enum SpecialMcDirectory
        {
            LAUNCHER_ROOT,
            LAUNCHER_CONFIGS,
            MC_ROOT,
            MC_VERSIONS,
            MC_SPECIFIC_VERSION,
            MC_SPECIFIC_VERSION_FILE,
            MC_LIBRARIES
        }

        /// <summary>
        ///     Рабочая папка игры; null означает %APPDATA%\.minecraft.
        /// </summary>
        public static string McRootDirectory { get; set; }

        /// <summary>
        ///     Папка лаунчера; null означает %APPDATA%\.melvato.
        /// </summary>
        public static string LauncherDirectory { get; set; }

        private static string _appData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        ///     Путь к папке; MC_SPECIFIC_VERSION принимает версию, MC_SPECIFIC_VERSION_FILE — версию и расширение файла.
        /// </summary>
        public static string GetSpecialDirectory(SpecialMcDirectory directory, params string[] arguments)
        {
            // Each case adds one folder level to its parent kind, so a version file lies three
            // levels below the game root.
            switch (directory)
            {
                case SpecialMcDirectory.LAUNCHER_ROOT:
                    return LauncherDirectory ?? Path.Combine(_appData, ".melvato");
                case SpecialMcDirectory.LAUNCHER_CONFIGS:
                    return Path.Combine(GetSpecialDirectory(SpecialMcDirectory.LAUNCHER_ROOT), "configs");
                case SpecialMcDirectory.MC_ROOT:
                    return McRootDirectory ?? Path.Combine(_appData, ".minecraft");
                case SpecialMcDirectory.MC_VERSIONS:
                    return Path.Combine(GetSpecialDirectory(SpecialMcDirectory.MC_ROOT), "versions");
                case SpecialMcDirectory.MC_SPECIFIC_VERSION:
                    // Needs arguments[0], the version name; calling this kind or the next without
                    // it throws IndexOutOfRangeException.
                    return Path.Combine(GetSpecialDirectory(SpecialMcDirectory.MC_VERSIONS), arguments[0]);
                case SpecialMcDirectory.MC_SPECIFIC_VERSION_FILE:
                    // Example: arguments ("1.12.2", "json") give <game
                    // root>\versions\1.12.2\1.12.2.json, where the file name repeats the version.
                    return Path.Combine(GetSpecialDirectory(SpecialMcDirectory.MC_SPECIFIC_VERSION, arguments[0]),
                        $"{arguments[0]}.{arguments[1]}");
                case SpecialMcDirectory.MC_LIBRARIES:
                    return Path.Combine(GetSpecialDirectory(SpecialMcDirectory.MC_ROOT), "libraries");
                default:
                    throw new ArgumentOutOfRangeException(nameof(directory));
            }
        }
    }
}
