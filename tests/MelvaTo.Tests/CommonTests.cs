/*
 * Tests for the shared MelvaTo.Common code: the folder layout DirectoryProvider builds, how
 * command lines are parsed, how settings and the update manifest come out of JSON, and the path
 * and image checks in Helpers. Each test gets a fresh random folder under the system temp path,
 * made in the constructor and deleted in Dispose. Dispose also puts DirectoryProvider's static
 * folders back to null, so one test's folders never leak into the next. DirectoryProvider is
 * shared static state, which is why test parallelization is turned off for the whole assembly.
 */
using System;
using System.Drawing;
using System.IO;
using CommandLine;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using Newtonsoft.Json;
using Xunit;

// DirectoryProvider is static: tests that set its folders must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaTo.Tests
{
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// A random name gives every test its own folder, because xUnit builds a new instance of
        /// the class for each test.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CommonTests()
        {
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            // The defaults test expects AppData paths when no folder was set, so every test must
            // leave these at null.
            DirectoryProvider.McRootDirectory = null;
            DirectoryProvider.LauncherDirectory = null;
            // The recursive delete also removes the folders and files the tests write inside.
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Returns null when parsing fails, because WithParsed runs only on a successful parse.
        /// </summary>
        private static RuntimeArguments Parse(params string[] arguments)
        {
            // As the updaters' App.ParseArguments and MainWindow.ParseArguments parse them.
            RuntimeArguments result = null;
            new Parser(with =>
                {
                    with.CaseSensitive = false;
                    // Together these settings let "--unknown x" be skipped and
                    // "--LAUNCHER-DIRECTORY" match its option.
                    with.IgnoreUnknownArguments = true;
                }).ParseArguments<RuntimeArguments>(arguments)
                .WithParsed(args => result = args);
            return result;
        }

        [Fact]
        public void DirectoryLayoutDefaultsToAppData()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Launcher folders sit under AppData\.melvato, while game folders sit under
            // AppData\.minecraft.
            Assert.Equal(Path.Combine(appData, ".melvato", "configs"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_CONFIGS));
            Assert.Equal(Path.Combine(appData, ".minecraft", "libraries"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_LIBRARIES));
        }

        [Fact]
        public void DirectoryLayoutFollowsTheFoldersFromTheCommandLine()
        {
            var arguments = Parse("--working-directory", Path.Combine(_temp, "game"), "--launcher-directory", Path.Combine(_temp, "launcher"));
            DirectoryProvider.McRootDirectory = arguments.WorkingDirectory;
            DirectoryProvider.LauncherDirectory = arguments.LauncherDirectory;

            Assert.Equal(Path.Combine(_temp, "launcher"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT));
            Assert.Equal(Path.Combine(_temp, "launcher", "configs"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_CONFIGS));
            // The version is passed as an extra argument; the file variant also takes an
            // extension, so ("1.12.2", "jar") gives versions\1.12.2\1.12.2.jar.
            Assert.Equal(Path.Combine(_temp, "game", "versions", "1.12.2"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION, "1.12.2"));
            Assert.Equal(Path.Combine(_temp, "game", "versions", "1.12.2", "1.12.2.jar"),
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION_FILE, "1.12.2", "jar"));
        }

        [Fact]
        public void CommandLineIgnoresUnknownOptionsAndCase()
        {
            // The value "x" goes away along with its unknown option, and WorkingDirectory stays
            // null because it is never given.
            var arguments = Parse("--unknown", "x", "--LAUNCHER-DIRECTORY", "dir", "--override-default-java-path", "java");

            Assert.Equal("dir", arguments.LauncherDirectory);
            Assert.Equal("java", arguments.OverrideDefaultJavaPath);
            Assert.Null(arguments.WorkingDirectory);
        }

        [Fact]
        public void LauncherSettingsReadAsTheUpdatersReadThem()
        {
            // An empty object keeps every default ("stable", true, "-Xmx1024M"), so keys missing
            // from a file fall back to these values.
            var empty = JsonConvert.DeserializeObject<LauncherSettings>("{}");
            Assert.Equal("stable", empty.Branch);
            Assert.True(empty.CheckForUpdates);
            Assert.Equal("-Xmx1024M", empty.DefaultJavaArguments);

            // Keys that are present replace the defaults.
            var written = JsonConvert.DeserializeObject<LauncherSettings>("{\"Branch\": \"beta\", \"CheckForUpdates\": false}");
            Assert.Equal("beta", written.Branch);
            Assert.False(written.CheckForUpdates);
        }

        [Fact]
        public void UpdateManifestFindsTheBranchBuildAndTheInstalledBuildKey()
        {
            var manifest = JsonConvert.DeserializeObject<UpdateManifest>(
                "{\"updater\": {\"version\": \"1.0.0.0\"}, \"updates\": {\"stable\": \"3300\"}," +
                " \"versions\": {\"3300\": {\"fullVersion\": \"19.8.14.3300\"}}}");

            Assert.Equal("1.0.0.0", manifest.Updater.Version);
            // Updates maps a branch to a build key, and Versions maps that key to the build:
            // "stable" gives "3300", which gives "19.8.14.3300".
            Assert.Equal("19.8.14.3300", manifest.Versions[manifest.Updates["stable"]].FullVersion);
            // As CheckUpdates tells a known installed build from an unknown one.
            Assert.True(manifest.Versions.ContainsKey("19.8.14.3300".Split('.')[3]));
            Assert.False(manifest.Versions.ContainsKey("19.6.23.3043".Split('.')[3]));
        }

        [Fact]
        public void AppearanceSettingsRoundTripWithThemeManagerNames()
        {
            var json = JsonConvert.SerializeObject(new AppearanceSettings
            {
                ApplicationBaseColour = ApplicationBaseColour.EMERALD,
                ApplicationBaseTheme = ApplicationBaseTheme.DARK
            }, Formatting.Indented);
            var settings = JsonConvert.DeserializeObject<AppearanceSettings>(json);

            // The enum values survive the JSON round trip and map to names such as "Emerald" and
            // "BaseDark"; a new object starts with "BaseLight".
            Assert.Equal("Emerald", settings.GetBaseColour());
            Assert.Equal("BaseDark", settings.GetBaseTheme());
            Assert.Equal("BaseLight", new AppearanceSettings().BaseTheme);
        }

        [Fact]
        public void IsPathValidRejectsEmptyAndIllFormedPaths()
        {
            // With false as the second argument, a path that does not exist yet still counts as
            // valid.
            Assert.True(Helpers.IsPathValid(Path.Combine(_temp, "not-yet-made"), false));
            Assert.False(Helpers.IsPathValid(null, false));
            Assert.False(Helpers.IsPathValid("  ", false));
            // The embedded null character is not allowed in a path.
            Assert.False(Helpers.IsPathValid("bad\0path", false));
        }

        [Fact]
        public void IsValidImageFileReadsTheFile()
        {
            var image = Path.Combine(_temp, "image.png");
            // A real 2×2 PNG is written. A text file with a .png name is rejected, which shows the
            // check reads the file's content and not its extension. A missing file gives false.
            using (var bitmap = new Bitmap(2, 2))
            {
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            }

            var text = Path.Combine(_temp, "text.png");
            File.WriteAllText(text, "not an image");

            Assert.True(Helpers.IsValidImageFile(image));
            Assert.False(Helpers.IsValidImageFile(text));
            Assert.False(Helpers.IsValidImageFile(Path.Combine(_temp, "missing.png")));
        }
    }
}
