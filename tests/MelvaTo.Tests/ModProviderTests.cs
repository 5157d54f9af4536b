/*
 * Tests for ModProvider, filled from a JSON object with per-game-version Forge and OptiFine build
 * lists plus a promos map that names one recommended build for each. The tests cover looking up
 * promos, turning the Forge strings into build objects with InitilizeForge, a provider created
 * with no data, and turning an OptiFine library into a version-JSON entry.
 */
using System.Linq;
using MelvaTo.Common.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelvaTo.Tests
{
    public class ModProviderTests
    {
        /// <summary>
        /// In this sample, 1.12.2 has builds and promos for both mods, 1.7.10 has Forge builds but
        /// no promo, and 1.5.2 has no entry at all.
        /// </summary>
        private const string Modifications = @"{
            ""forge"": {
                ""1.12.2"": [""1.12.2-14.23.5.2846"", ""1.12.2-14.23.5.2847""],
                ""1.7.10"": [""1.7.10-10.13.4.1614""]
            },
            ""optifine"": { ""1.12.2"": [""1.12.2_HD_U_E2"", ""1.12.2_HD_U_E3""] },
            ""promos"": {
                ""forge"": { ""1.12.2"": ""1.12.2-14.23.5.2847"" },
                ""optifine"": { ""1.12.2"": ""1.12.2_HD_U_E3"" }
            }
        }";

        // As BuildSelectionFlyout makes it.
        private static ModProvider Parse() => JObject.Parse(Modifications).ToObject<ModProvider>();

        [Fact]
        public void PromoVersionsAreFoundPerModAndGameVersion()
        {
            var provider = Parse();

            Assert.True(provider.TryGetPromoVersion(ModProvider.SupportedMods.OPTIFINE, "1.12.2", out var optifine));
            Assert.Equal("1.12.2_HD_U_E3", optifine);
            Assert.Contains(optifine, provider.OptifineVersions["1.12.2"]);
            // A version with builds but no promo, and a version with no entry at all.
            Assert.False(provider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, "1.7.10", out _));
            // A missing game version returns false rather than throwing.
            Assert.False(provider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, "1.5.2", out _));
            Assert.False(provider.OptifineVersions.ContainsKey("1.7.10"));
        }

        [Fact]
        public void InitilizeForgeFillsForgeVersionsThatHoldThePromo()
        {
            var provider = Parse();
            // ForgeVersions stays null until InitilizeForge runs.
            Assert.Null(provider.ForgeVersions);

            provider.InitilizeForge();

            var builds = provider.ForgeVersions["1.12.2"];
            // Each Forge string becomes a build with FullVersion and McVersion, in the same order
            // as in the JSON.
            Assert.Equal(new[] {"1.12.2-14.23.5.2846", "1.12.2-14.23.5.2847"}, builds.Select(build => build.FullVersion));
            Assert.All(builds, build => Assert.Equal("1.12.2", build.McVersion));
            provider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, "1.12.2", out var promo);
            // BuildSelectionFlyout picks the promo with Single(forge => forge.FullVersion == promo).
            Assert.Single(builds, build => build.FullVersion == promo);
            // Each of the three installation types gives a different download URL for the same
            // build.
            Assert.Equal(3, new[] {McForgeInstallationType.PATCH, McForgeInstallationType.INSTALLER, McForgeInstallationType.INSTALLER_V2}
                .Select(type => builds[0].GetDownloadUrl(type)).Distinct().Count());
        }

        [Fact]
        public void OfflineProviderHasNoBuilds()
        {
            // Without JSON, InitilizeForge does not throw: both build maps stay null and promo
            // lookups return false.
            var provider = new ModProvider();
            provider.InitilizeForge();

            Assert.Null(provider.ForgeVersions);
            Assert.Null(provider.OptifineVersions);
            Assert.False(provider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, "1.12.2", out _));
        }

        [Fact]
        public void OptifineLibraryLandsInTheVersionJson()
        {
            var library = ModProvider.GetOptifineLib("1.12.2_HD_U_E3");
            var version = JObject.Parse("{\"libraries\": []}");
            // As InstallModifications adds it.
            ((JArray) version["libraries"]).Add(JObject.FromObject(library, new JsonSerializer {NullValueHandling = NullValueHandling.Ignore}));

            var entry = (JObject) version["libraries"][0];
            Assert.Equal("optifine:OptiFine:1.12.2_HD_U_E3", entry["name"].ToString());
            Assert.NotNull(entry["url"]);
            // The name "optifine:OptiFine:<version>" becomes the path
            // optifine\OptiFine\<version>\OptiFine-<version>.jar.
            Assert.Equal(System.IO.Path.Combine("optifine", "OptiFine", "1.12.2_HD_U_E3", "OptiFine-1.12.2_HD_U_E3.jar"), library.GetPath("windows"));
        }
    }
}
