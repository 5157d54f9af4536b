/*
 * Tests for the launcher's own models whose values depend on DirectoryProvider. The constructor
 * points the game and launcher folders into a fresh temp folder before each test runs, and Dispose
 * sets them back to null and deletes the folder. The last test checks that the updaters' settings
 * type in Common.Models can read the JSON the launcher writes.
 */
using System;
using System.IO;
using MelvaTo.Common.Providers;
using MelvaTo.Models;
using Newtonsoft.Json;
using Xunit;

namespace MelvaTo.Tests
{
    public class LauncherTests : IDisposable
    {
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LauncherTests()
        {
            Directory.CreateDirectory(_temp);
            // These must be set before the test body runs, because the expected paths below are
            // built from these two folders.
            DirectoryProvider.McRootDirectory = Path.Combine(_temp, "game");
            DirectoryProvider.LauncherDirectory = Path.Combine(_temp, "launcher");
        }

        public void Dispose()
        {
            DirectoryProvider.McRootDirectory = null;
            DirectoryProvider.LauncherDirectory = null;
            Directory.Delete(_temp, true);
        }

        [Fact]
        public void DefaultMinecraftPathFallsBackToTheGameFolder()
        {
            var settings = new LauncherSettings {DefaultMinecraftPath = "bad\0path"};
            // An ill-formed path is not stored; the property reads back as the game folder
            // instead.
            Assert.Equal(Path.Combine(_temp, "game"), settings.DefaultMinecraftPath);

            settings.DefaultMinecraftPath = Path.Combine(_temp, "other");
            Assert.Equal(Path.Combine(_temp, "other"), settings.DefaultMinecraftPath);
        }

        [Fact]
        public void LocalJavaBuildIsInstalledOnlyWithItsJavaExe()
        {
            var build = new JavaLocalBuildManifest {Build = "jre8"};
            // The build is looked for under launcher\java\<Build>\bin, and the folder alone does
            // not count as installed.
            var bin = Path.Combine(_temp, "launcher", "java", "jre8", "bin");
            Directory.CreateDirectory(bin);
            Assert.False(build.IsInstalled);

            File.WriteAllText(Path.Combine(bin, "java.exe"), string.Empty);
            Assert.True(build.IsInstalled);
        }

        [Fact]
        public void UpdatersReadTheSettingsTheLauncherWrites()
        {
            // As App saves launcher_configuration.json and the updaters' CheckUpdates reads it.
            var json = JsonConvert.SerializeObject(new LauncherSettings
            {
                Branch = "beta",
                CheckForUpdates = false,
                LauncherVersion = new Version("19.8.14.3300")
            }, Formatting.Indented);

            // The updater's type reads the launcher's JSON; keys it does not declare, such as
            // LauncherVersion, are skipped by Newtonsoft.Json by default.
            var updater = JsonConvert.DeserializeObject<Common.Models.LauncherSettings>(json);
            Assert.Equal("beta", updater.Branch);
            Assert.False(updater.CheckForUpdates);
            // The launcher reads its own file back, the version included (the changelog is shown once).
            Assert.Equal(new Version("19.8.14.3300"), JsonConvert.DeserializeObject<LauncherSettings>(json).LauncherVersion);
        }
    }
}
