/*
 * Drives a flyout where the user picks a game version from release, snapshot, beta, alpha and
 * locally installed lists, and can build a new modified version with Forge and/or Optifine added.
 * The constructor stores the given version manifest and loads mod metadata, UpdateLists fills the
 * five list boxes, and the selection handler sets SelectedVersion and fills the mod combo boxes.
 * The four Forge/Optifine properties update each other so that, for releases from 1.13 on, only
 * one mod can be checked at a time. On confirm, InstallModifications runs on a worker thread,
 * writes a new version folder and patches it for each mod, then refreshes the lists on the UI
 * thread. Callers read SelectedVersion and OkButtonClicked after Closed fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelvaTo.Common;
using MelvaTo.Common.Providers;
using MelvaTo.Models;
using MelvaTo.Views.Dialogs;
using MelvaTo.Views.Windows;
using dotMCLauncher.Profiling;
using dotMCLauncher.Versioning;
using Ionic.Zip;
using Yandex.Metrica;

namespace MelvaTo.Views.Flyouts
{
    public sealed partial class BuildSelectionFlyout : INotifyPropertyChanged
    {
        /// <summary>
        /// Manifest passed to the constructor; every list except Others is built from it, and its
        /// LatestVersions fill in the placeholder rows that have no VersionId.
        /// </summary>
        private RawVersionListManifest VersionList { get; }
        /// <summary>
        /// Mod metadata with Forge and Optifine versions keyed by game version id; it is an empty
        /// provider when offline or when loading fails, so no mod options appear.
        /// </summary>
        private ModProvider _modProvider { get; }
        /// <summary>
        /// Row picked in any of the five lists; a null VersionId means the "latest" placeholder row
        /// of Releases or Snapshots.
        /// </summary>
        public ExtendedVersion SelectedVersion { get; private set; }

        /// <summary>
        /// List that holds the current selection; the checkbox setters use it to apply the 1.13
        /// rule only while a release is selected.
        /// </summary>
        private ListBox SelectedListBox { get; set; }
        /// <summary>
        /// Set just before Closed fires, so a handler of Closed can tell a confirmed choice from a
        /// flyout closed some other way.
        /// </summary>
        public bool OkButtonClicked { get; set; }

        /// <summary>
        /// Null-conditional access keeps these bindable texts null instead of throwing when no
        /// manifest was given.
        /// </summary>
        private string TextUseLatestRelease => VersionList?.LatestVersions.Release;
        private string TextUseLatestSnapshot => VersionList?.LatestVersions.Snapshot;

        private ModificationInstallationDialog _installationDialog { get; }
        private MainWindow _mainWindow { get; }

        private bool _isForgeChecked;
        /// <summary>
        /// Checking Forge on a release at or above 1.13 disables Optifine, and unchecking it
        /// enables Optifine again. Worked trace for "1.16.5": checking sets IsOptifineEnabled
        /// false, which unchecks Optifine, whose setter sets IsForgeEnabled to true, leaving Forge
        /// checked and Optifine off. Outside Releases, Optifine is always re-enabled.
        /// </summary>
        public bool IsForgeChecked
        {
            get => _isForgeChecked;
            set
            {
                _isForgeChecked = value;
                if (Equals(SelectedListBox, Releases))
                {
                    // A null VersionId is the latest-release placeholder, so the manifest's latest
                    // release id is compared in its place. Only release ids reach this Version
                    // parse.
                    if (new Version(SelectedVersion.VersionId ?? VersionList.LatestVersions.Release) >=
                        new Version("1.13"))
                    {
                        IsOptifineEnabled = !value;
                    }
                }
                else
                {
                    IsOptifineEnabled = true;
                }

                OnPropertyChanged();
            }
        }

        private bool _isForgeEnabled = true;
        /// <summary>
        /// Disabling also clears the check, so a greyed-out option can never stay selected and be
        /// installed.
        /// </summary>
        public bool IsForgeEnabled
        {
            get => _isForgeEnabled;
            set
            {
                // Clears the check before storing the flag; the IsForgeChecked setter then runs
                // its own cross-update of the Optifine option.
                if (!value)
                    IsForgeChecked = false;

                _isForgeEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool _isOptifineChecked;
        /// <summary>
        /// Mirror of IsForgeChecked: on a release at or above 1.13, checking Optifine disables
        /// Forge, and unchecking enables it again.
        /// </summary>
        public bool IsOptifineChecked
        {
            get => _isOptifineChecked;
            set
            {
                _isOptifineChecked = value;
                if (Equals(SelectedListBox, Releases))
                {
                    if (new Version(SelectedVersion.VersionId ?? VersionList.LatestVersions.Release) >=
                        new Version("1.13"))
                    {
                        IsForgeEnabled = !value;
                    }
                }
                else
                {
                    IsForgeEnabled = true;
                }

                OnPropertyChanged();
            }
        }

        private bool _isOptifineEnabled = true;
        public bool IsOptifineEnabled
        {
            get => _isOptifineEnabled;
            set
            {
                // Clearing the check first keeps a disabled Optifine option from being carried
                // into an install.
                if (!value)
                    IsOptifineChecked = false;

                _isOptifineEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Builds the lists and selects the first row of Releases, which is the latest-release
        /// placeholder.
        /// </summary>
        public BuildSelectionFlyout(MainWindow mainWindow, RawVersionListManifest manifest)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _installationDialog = new ModificationInstallationDialog();
            VersionList = manifest;

            // Mod metadata is only requested when a connection check passes; otherwise an empty
            // provider is used.
            if (Helpers.CheckForInternetConnection())
            {
                try
                {
                    // The metadata JSON is mapped straight onto ModProvider; any download or parse
                    // failure falls into the catch below.
                    _modProvider = JObject.Parse(new WebClient().DownloadString("http://mods-meta.example/meta/modifications.json")).ToObject<ModProvider>();
                    // Forge data is initialised on a background task that is not awaited, so the
                    // constructor returns without waiting for it.
                    Task.Run(_modProvider.InitilizeForge);
                }
                catch
                {
                    // Без данных о модификациях список сборок пуст, как и без интернета.
                    _modProvider = new ModProvider();
                }
            }
            else
            {
                _modProvider = new ModProvider();
            }

            // These computed properties have no setters, so change notifications are raised by
            // hand once VersionList is set.
            OnPropertyChanged(nameof(TextUseLatestRelease));
            OnPropertyChanged(nameof(TextUseLatestSnapshot));

            UpdateLists();
            Releases.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds all five lists; isInstalled limits the manifest-based lists to versions that
        /// have both a .json and a .jar on disk, and it does not filter Others.
        /// </summary>
        private void UpdateLists(bool isInstalled = false)
        {
            // Releases and Snapshots each start with a placeholder row that carries only
            // LatestVersionOfType; its null VersionId is how later code recognises "use the
            // latest".
            var releases = new List<ExtendedVersion>
            {
                new ExtendedVersion
                {
                    LatestVersionOfType = VersionList.LatestVersions.Release,
                    VersionType = ExtendedVersion.LatestVersionType.RELEASE
                }
            };
            releases.AddRange(GetVersionsByType("release", isInstalled));
            Releases.ItemsSource = releases;

            var snapshots = new List<ExtendedVersion>
            {
                new ExtendedVersion()
                {
                    LatestVersionOfType = VersionList.LatestVersions.Snapshot,
                    VersionType = ExtendedVersion.LatestVersionType.SNAPSHOT
                }
            };
            snapshots.AddRange(GetVersionsByType("snapshot", isInstalled));
            Snapshots.ItemsSource = snapshots;

            // Betas and Alphas get no placeholder row, so index 0 there is a real version.
            Betas.ItemsSource = GetVersionsByType("old_beta", isInstalled);
            Alphas.ItemsSource = GetVersionsByType("old_alpha", isInstalled);

            // Others holds installed version folders that contain a matching .json, pass
            // VersionManifest.IsValid and have an id not in the manifest, for example versions
            // created by InstallModifications.
            Others.Items.Clear();
            foreach (var v in Directory
                .GetDirectories(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS))
                .Where(b => File.Exists($"{DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION, new DirectoryInfo(b).Name)}\\{new DirectoryInfo(b).Name}.json"))
                .Where(b => VersionManifest.IsValid(new DirectoryInfo(DirectoryProvider
                    .GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION,
                        new DirectoryInfo(b).Name))))
                .Select(b => VersionManifest.ParseFromDirectory(new DirectoryInfo(DirectoryProvider
                    .GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION,
                        new DirectoryInfo(b).Name)), false)))
            {
                // Installed versions that the manifest already lists are skipped here because they
                // show up in their own tab.
                if (!VersionList.Versions.Select(e => e.VersionId).ToList().Contains(v.VersionId))
                    Others.Items.Add(new ExtendedVersion
                    {
                        IsInstalled = true,
                        VersionId = v.VersionId,
                        ReleaseType = v.ReleaseType
                    });
            }

            // When offline only installed versions can be used, so the installed-only filter is
            // forced on and locked.
            if (!Helpers.CheckForInternetConnection())
            {
                CheckBoxIsInstalled.IsChecked = true;
                CheckBoxIsInstalled.IsEnabled = false;
            }
        }

        /// <summary>
        /// Maps manifest entries to ExtendedVersion rows, marking each as installed or not; with
        /// isInstalled true, rows without local files are dropped.
        /// </summary>
        private IEnumerable<ExtendedVersion> GetVersionsByType(string type, bool isInstalled)
        {
            return VersionList.GetVersionsByType(type).Select(e => new ExtendedVersion()
                {IsInstalled = IsVersionInstalled(e.VersionId), ManifestUrl = e.ManifestUrl, VersionId = e.VersionId, ReleaseType = e.ReleaseType}).Where(entry =>
                    !isInstalled || IsVersionInstalled(entry.VersionId));
        }

        /// <summary>
        /// A version counts as installed only when both &lt;id&gt;.json and &lt;id&gt;.jar exist in
        /// its folder. DirectoryInfo.Name keeps only the last path segment of the id, so an id
        /// containing separators is looked up by that segment.
        /// </summary>
        private bool IsVersionInstalled(string id)
        {
            return File.Exists(
                $"{DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS)}\\{new DirectoryInfo(id).Name}\\{new DirectoryInfo(id).Name}.json") &&
            File.Exists(
                $"{DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS)}\\{new DirectoryInfo(id).Name}\\{new DirectoryInfo(id).Name}.jar");
        }

        /// <summary>
        /// Refreshes the lists with the current filter, then shows the tab and row that match a
        /// launcher profile. Tabs 0 to 4 are Releases, Snapshots, Betas, Alphas and Others.
        /// </summary>
        public void SelectVersion(RawVersionListManifestEntry version, LauncherProfileType type, string versionId = null)
        {
            UpdateLists(CheckBoxIsInstalled.IsChecked.GetValueOrDefault());

            switch (type)
            {
                // Latest-type profiles select the placeholder row at index 0, not a concrete
                // version.
                case LauncherProfileType.LATEST_RELEASE:
                    TabControl.SelectedIndex = 0;
                    Releases.SelectedIndex = 0;
                    break;
                case LauncherProfileType.LATEST_SNAPSHOT:
                    TabControl.SelectedIndex = 1;
                    Snapshots.SelectedIndex = 0;
                    break;
                default:
                    // A version missing from the manifest can only be a local one, so it is
                    // searched for in Others.
                    if (version == null)
                    {
                        TabControl.SelectedIndex = 4;
                        Others.SelectedIndex = SearchIndexThroughList(Others, versionId);
                        break;
                    }

                    // Release types other than the four listed leave the tab and selection
                    // unchanged.
                    switch (version.ReleaseType)
                    {
                        case "release":
                            TabControl.SelectedIndex = 0;
                            Releases.SelectedIndex = SearchIndexThroughList(Releases, versionId);
                            break;
                        case "snapshot":
                            TabControl.SelectedIndex = 1;
                            Snapshots.SelectedIndex = SearchIndexThroughList(Snapshots, versionId);
                            break;
                        case "old_beta":
                            TabControl.SelectedIndex = 2;
                            Betas.SelectedIndex = SearchIndexThroughList(Betas, versionId);
                            break;
                        case "old_alpha":
                            TabControl.SelectedIndex = 3;
                            Alphas.SelectedIndex = SearchIndexThroughList(Alphas, versionId);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the index of the row whose VersionId equals versionId, or 0 when none matches.
        /// For Releases and Snapshots, 0 is the "latest" placeholder, so an unknown id falls back
        /// to it.
        /// </summary>
        private static int SearchIndexThroughList(ItemsControl listBox, string versionId)
        {
            for (var i = 0; i < listBox.Items.Count; i++)
            {
                if ((listBox.Items[i] as ExtendedVersion)?.VersionId == versionId)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Keeps one selection across the five lists, records it and rebuilds the mod options for
        /// it.
        /// </summary>
        private void VersionSelection_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the other lists below raises this handler for them with index -1; this
            // early return stops that from undoing the new selection.
            if (((ListBox)sender).SelectedIndex == -1) return;

            foreach (var listbox in new[] {Releases, Snapshots, Betas, Alphas, Others}.Where(i =>
                !Equals(i, sender as ListBox)))
                listbox.SelectedIndex = -1;

            SelectedListBox = (ListBox) sender;
            SelectedVersion = ((ListBox) sender)?.SelectedItem as ExtendedVersion;
            if (SelectedVersion == null) return;

            // Placeholder rows have no VersionId, so the id shown is the latest release for
            // Releases and the latest snapshot for any other list.
            var selectedVersion = SelectedVersion.VersionId ?? (Equals(sender, Releases) ? VersionList.LatestVersions.Release : VersionList.LatestVersions.Snapshot);
            LabelSelectedVersion.Text = selectedVersion;
            LabelSelectedVersion.ToolTip = selectedVersion;
            // Placeholder rows have no ReleaseType, so the type is looked up from a row in the
            // same list, then in Releases, whose VersionId equals the resolved id.
            LabelSelectedType.Text = SelectedVersion?.ReleaseType ?? (((ListBox)sender)?.Items.Cast<ExtendedVersion>().ToList().FirstOrDefault(version => version.VersionId == selectedVersion)?.ReleaseType ?? (Releases?.Items.Cast<ExtendedVersion>().ToList().FirstOrDefault(version => version.VersionId == selectedVersion)?.ReleaseType));

            // Mod checks are reset on every selection so a choice made for one version is never
            // installed onto another.
            IsForgeChecked = false;
            IsOptifineChecked = false;
            ButtonDelete.IsEnabled = false;

            // Placeholder rows stop here, so delete stays disabled for them and the mod panels are
            // not rebuilt.
            if (SelectedVersion?.VersionId == null) return;
            ButtonDelete.IsEnabled = SelectedVersion.IsInstalled;

            // Mod options are offered only for concrete rows of the Releases list.
            if (!Equals(sender, Releases))
            {
                StackPanelOptifine.Visibility = Visibility.Collapsed;
                StackPanelForge.Visibility = Visibility.Collapsed;
                return;
            }

            if (_modProvider.OptifineVersions != null
                && _modProvider.OptifineVersions.ContainsKey(selectedVersion))
            {
                StackPanelOptifine.Visibility = Visibility.Visible;

                var entries = new List<string>();
                // When a recommended version exists it is shown first, with a Russian
                // "Recommended" prefix, and removed from the rest of the list. ButtonBase_OnClick
                // reports index 0 as "use the recommended version".
                if (_modProvider.TryGetPromoVersion(ModProvider.SupportedMods.OPTIFINE, selectedVersion, out var promoVersion))
                {
                    entries.Add("Рекомендованный " + promoVersion);
                    entries.AddRange(_modProvider.OptifineVersions[selectedVersion].Where(version => version != promoVersion));
                }
                else
                {
                    entries.AddRange(_modProvider.OptifineVersions[selectedVersion]);
                }

                ComboBoxOptifine.ItemsSource = entries;
                ComboBoxOptifine.SelectedIndex = 0;
            }
            else
                StackPanelOptifine.Visibility = Visibility.Collapsed;

            if (_modProvider.ForgeVersions != null
                && _modProvider.ForgeVersions.ContainsKey(selectedVersion))
            {
                StackPanelForge.Visibility = Visibility.Visible;

                var entries = new List<string>();
                if (_modProvider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, selectedVersion, out var promoVersion))
                {
                    entries.Add("Рекомендованный " + promoVersion);
                    // Forge versions are reversed before display; the recommended entry, if any,
                    // still stays at index 0.
                    entries.AddRange(_modProvider.ForgeVersions[selectedVersion].Select(i => i.FullVersion).Where(version => version != promoVersion).Reverse());
                }
                else
                {
                    entries.AddRange(_modProvider.ForgeVersions[selectedVersion].Select(i => i.FullVersion).Reverse());
                }

                ComboBoxForge.ItemsSource = entries;
                ComboBoxForge.SelectedIndex = 0;
            }
            else
                StackPanelForge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Confirms the choice and, if a mod is checked, first builds the modified version, then
        /// closes the flyout and raises Closed.
        /// </summary>
        private async void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsForgeChecked || IsOptifineChecked)
            {
                // Checkbox and combo box values are read here on the UI thread because
                // InstallModifications runs on a worker thread, where WPF controls cannot be
                // accessed.
                var forge = IsForgeChecked;
                var optifine = IsOptifineChecked;
                var isFirstIndexForge = ComboBoxForge.SelectedIndex == 0;
                var isFirstIndexOptifine = ComboBoxOptifine.SelectedIndex == 0;
                var selectedForge = ComboBoxForge.SelectedItem as string;
                var selectedOptifine = ComboBoxOptifine.SelectedItem as string;
                // The flyout stays open until the install finishes, because this await comes
                // before OkButtonClicked and Closed.
                await Task.Run(async () => await InstallModifications(SelectedVersion, forge, optifine, isFirstIndexForge, isFirstIndexOptifine, selectedForge, selectedOptifine));
            }

            OkButtonClicked = true;
            IsOpen = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates a new version folder named after the base id and the chosen mods. It downloads
        /// the base version, applies Forge (patch, installer or installer v2), then Optifine,
        /// reports an analytics event and selects the result. UI updates go through Dispatcher
        /// because it runs off the UI thread.
        /// </summary>
        private async Task InstallModifications(BaseVersion selectedVersion, bool installForge, bool installOptifine, bool isLatestForge, bool isLatestOptifine, string selectedForge, string selectedOptifine)
        {
            // Analytics labels: Forge only gives single/forge, Optifine only gives
            // single/optifine, and both give bundle/forge_optifine.
            var analyticsBundleType = "single";
            var analyticsBundleName = string.Empty;
            var versions = new JObject();

            var tempDir = GetTempDirectory();

            // The new id joins the base id and the mods with the literal " с ". For "1.12.2" with
            // Forge A and Optifine B it becomes "1.12.2 с Forge A, Optifine B"; with only Optifine
            // B it is "1.12.2 с Optifine B".
            var versionId = selectedVersion.VersionId + " с ";

            var hasForge = false;

            if (installForge)
            {
                // index 0 picks the recommended version only if one exists. Otherwise index 0 is
                // an ordinary entry and its text is used as is. The same choice is made again in
                // the Forge step below, so the folder name and the installed version agree.
                var forgeVersion = isLatestForge && _modProvider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, selectedVersion.VersionId, out var promoVersion) ? promoVersion : selectedForge;

                versionId += $"Forge {forgeVersion}";

                hasForge = true;
                analyticsBundleName = "forge";
            }

            if (installOptifine)
            {
                var optifineVersion = isLatestOptifine && _modProvider.TryGetPromoVersion(ModProvider.SupportedMods.OPTIFINE, selectedVersion.VersionId, out var promoVersion) ? promoVersion : selectedOptifine;

                analyticsBundleType = hasForge ? "bundle" : "single";
                analyticsBundleName = hasForge ? "forge_optifine" : "optifine";

                versionId += (hasForge ? ", " : string.Empty) + $"Optifine {optifineVersion}";
            }

            // The base-version stage always comes first, and the dialog shows stages in the order
            // they are added.
            var stages = new List<ModificationInstallationDialog.Stage>
            {
                ModificationInstallationDialog.Stage.MINECRAFT
            };

            if (installForge)
                stages.Add(ModificationInstallationDialog.Stage.FORGE);
            if (installOptifine)
                stages.Add(ModificationInstallationDialog.Stage.OPTIFINE);

            _installationDialog.ResetStages();
            _installationDialog.SetStages(stages.ToArray());

            // Without a dispatcher the progress dialog cannot be shown, so the method returns
            // before any file work.
            if (Dispatcher == null)
                return;

            // Invoke returns the Task from the async lambda; awaiting it waits until the dialog is
            // actually shown.
            await Dispatcher.Invoke(async () =>
                {
                    await DialogManager.ShowMetroDialogAsync(_mainWindow,
                        _installationDialog);
                });

            var versionPath = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS);
            var newVersionPath = Path.Combine(versionPath, versionId);
            var baseVersionPath = Path.Combine(versionPath, selectedVersion.VersionId);
            var finalJarPath = Path.Combine(newVersionPath, versionId + ".jar");
            var finalJsonPath = Path.Combine(newVersionPath, versionId + ".json");

            _installationDialog.SetInProgress(ModificationInstallationDialog.Stage.MINECRAFT);
            // Runs synchronously on this worker thread and fetches the base .json and .jar, plus
            // any parent versions, when they are missing.
            DownloadVersion(selectedVersion.VersionId);
            _installationDialog.SetCompleted(ModificationInstallationDialog.Stage.MINECRAFT);

            if (installForge)
            {
                _installationDialog.SetInProgress(ModificationInstallationDialog.Stage.FORGE);

                var forgeVersion = isLatestForge && _modProvider.TryGetPromoVersion(ModProvider.SupportedMods.FORGE, selectedVersion.VersionId, out var promoVersion) ? promoVersion : selectedForge;

                versions.Add("forge", forgeVersion);

                // Single expects exactly one Forge build with this full version string for the
                // selected game version.
                var versionToDownload = _modProvider.ForgeVersions[selectedVersion.VersionId]
                    .Single(forge => forge.FullVersion == forgeVersion);

                Helpers.CheckAndCreateDirectory(newVersionPath);
                // Probes the download server to choose which of the three Forge layouts below to
                // install.
                var installationType = GetForgeInstallationType(versionToDownload);

                // Patch layout: the base jar and json are copied under the new name, and every
                // entry of the downloaded archive is written into the copied jar.
                if (installationType == McForgeInstallationType.PATCH)
                {
                    new WebClient().DownloadFile(versionToDownload.GetDownloadUrl(installationType), Path.Combine(tempDir, "temp.zip"));

                    // Earlier files with the same name are deleted first, because File.Copy
                    // without overwrite throws if the target exists.
                    if (File.Exists(finalJarPath))
                        File.Delete(finalJarPath);
                    File.Copy(Path.Combine(baseVersionPath, $"{versionToDownload.McVersion}.jar"), Path.Combine(newVersionPath, versionId + ".jar"));

                    if (File.Exists(finalJsonPath))
                        File.Delete(finalJsonPath);
                    File.Copy(Path.Combine(baseVersionPath, $"{versionToDownload.McVersion}.json"), Path.Combine(newVersionPath, versionId + ".json"));

                    using (var finalZip = ZipFile.Read(Path.Combine(tempDir, "temp.zip")))
                    using (var jarZip = ZipFile.Read(Path.Combine(newVersionPath, versionId + ".jar")))
                    {
                        foreach (var entry in finalZip)
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                entry.Extract(memoryStream);
                                memoryStream.Position = 0;
                                jarZip.UpdateEntry(entry.FileName, memoryStream);
                                // The jar is saved after each entry, so the files written so far
                                // are already on disk if a later entry fails.
                                jarZip.Save();
                            }
                        }

                        // META-INF is removed because the jar's signature files no longer match
                        // its changed contents.
                        jarZip.RemoveSelectedEntries("META-INF/*");
                        jarZip.Save();
                    }

                    var json = JObject.Parse(File.ReadAllText(Path.Combine(newVersionPath, versionId + ".json")));
                    // The copied json must carry the new folder's id, and type "modified" marks it
                    // as a changed version.
                    json["id"] = versionId;
                    json["type"] = "modified";
                    File.WriteAllText(Path.Combine(newVersionPath, versionId + ".json"),
                        json.ToString(Formatting.Indented));
                }

                // Installer layout: install_profile.json is read from the installer, and every
                // entry whose name contains ".jar" is extracted into the new version folder if it
                // resolves inside that folder.
                if (installationType == McForgeInstallationType.INSTALLER)
                {
                    new WebClient().DownloadFile(versionToDownload.GetDownloadUrl(installationType), Path.Combine(tempDir, "installer.zip"));

                    var installationProfileJson = new JObject();

                    using (var zip = ZipFile.Read(Path.Combine(tempDir, "installer.zip")))
                    {
                        foreach (var entry in zip)
                        {
                            if (entry.FileName == "install_profile.json")
                            {
                                using (var stream = new MemoryStream())
                                {
                                    entry.Extract(stream);
                                    stream.Position = 0;
                                    installationProfileJson = JObject.Parse(new StreamReader(stream).ReadToEnd());
                                }
                            }

                            if (entry.FileName.Contains(".jar") && IsPathInsideDirectory(newVersionPath, Path.Combine(newVersionPath, entry.FileName)))
                                entry.Extract(newVersionPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }

                    installationProfileJson["versionInfo"]["id"] = versionId;
                    installationProfileJson["versionInfo"]["type"] = "modified";

                    // A profile without inheritsFrom must stand alone: the base jar is copied in
                    // with META-INF stripped, and the base version's libraries are appended to the
                    // profile's list.
                    if (installationProfileJson["versionInfo"]["inheritsFrom"] == null)
                    {
                        if (File.Exists(finalJarPath))
                            File.Delete(finalJarPath);
                        File.Copy(Path.Combine(baseVersionPath, $"{versionToDownload.McVersion}.jar"), Path.Combine(newVersionPath, versionId + ".jar"));

                        using (var zip = ZipFile.Read(Path.Combine(newVersionPath, $"{versionId}.jar")))
                        {
                            zip.RemoveSelectedEntries("META-INF/*");
                            zip.Save();
                        }

                        foreach (JObject libraryEntry in JObject.Parse(File.ReadAllText(Path.Combine(baseVersionPath, $"{versionToDownload.McVersion}.json")))["libraries"])
                            (installationProfileJson["versionInfo"]["libraries"] as JArray)?.Add(libraryEntry);
                    }

                    // Only the profile's versionInfo section becomes the new version json.
                    File.WriteAllText(finalJsonPath, installationProfileJson["versionInfo"].ToString(Formatting.Indented));

                    // install.path is a library name; Library.GetPath turns it into the relative
                    // path under the libraries directory where the extracted jar is moved.
                    var library = new Library()
                    {
                        Name = installationProfileJson["install"]["path"].ToString()
                    };

                    Helpers.CheckAndCreateDirectory(Path.GetDirectoryName(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_LIBRARIES), library.GetPath("windows"))));
                    // The jar named by install.filePath is copied over any existing file, then
                    // deleted from the version folder, so it ends up only in the libraries
                    // directory.
                    File.Copy(Path.Combine(newVersionPath, installationProfileJson["install"]["filePath"].ToString()), Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_LIBRARIES), library.GetPath("windows")), true);
                    File.Delete(Path.Combine(newVersionPath, installationProfileJson["install"]["filePath"].ToString()));
                }

                // Installer v2 layout: a first pass only reads install_profile.json, because the
                // second pass needs its "paths" map to know where entries go.
                if (installationType == McForgeInstallationType.INSTALLER_V2)
                {
                    new WebClient().DownloadFile(versionToDownload.GetDownloadUrl(installationType), Path.Combine(tempDir, "installer.zip"));

                    var installationProfileJson = new JObject();

                    using (var zip = ZipFile.Read(Path.Combine(tempDir, "installer.zip")))
                    {
                        foreach (var entry in zip)
                        {
                            if (entry.FileName != "install_profile.json") continue;

                            using (var stream = new MemoryStream())
                            {
                                entry.Extract(stream);
                                stream.Position = 0;
                                installationProfileJson = JObject.Parse(new StreamReader(stream).ReadToEnd());

                                break;
                            }
                        }
                    }

                    using (var zip = ZipFile.Read(Path.Combine(tempDir, "installer.zip")))
                    {
                        foreach (var entry in zip)
                        {
                            // Only entries named as keys in the profile's "paths" map are
                            // extracted, each into its mapped folder under the libraries
                            // directory, and entries resolving outside that directory are skipped.
                            if (installationProfileJson["paths"][entry.FileName] != null)
                            {
                                var librariesPath = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_LIBRARIES);
                                var extractPath = Path.Combine(librariesPath, installationProfileJson["paths"][entry.FileName].ToString());
                                if (!IsPathInsideDirectory(librariesPath, Path.Combine(extractPath, entry.FileName)))
                                    continue;
                                entry.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                            }
                        }
                    }

                    installationProfileJson["versionInfo"]["id"] = versionId;
                    installationProfileJson["versionInfo"]["type"] = "modified";
                    File.WriteAllText(finalJsonPath, installationProfileJson["versionInfo"].ToString(Formatting.Indented));
                }

                _installationDialog.SetCompleted(ModificationInstallationDialog.Stage.FORGE);
            }
            else
            {
                // Without Forge the base json and jar are copied under the new id, so the Optifine
                // step below always finds a json in the new folder.
                var json = JObject.Parse(File.ReadAllText(baseVersionPath + "/" + selectedVersion.VersionId + ".json"));
                json["id"] = versionId;
                json["type"] = "modified";

                Helpers.CheckAndCreateDirectory(newVersionPath);
                File.WriteAllText(newVersionPath + "/" + versionId + ".json", json.ToString());
                // The overwrite flag lets a repeated install with the same mods replace the
                // earlier jar.
                File.Copy(baseVersionPath + "/" + selectedVersion.VersionId + ".jar", newVersionPath + "/" + versionId + ".jar", true);
            }

            if (installOptifine)
            {
                _installationDialog.SetInProgress(ModificationInstallationDialog.Stage.OPTIFINE);

                // Resolved the same way as in the naming step, so the recorded Optifine version
                // matches the folder name.
                var optifineVersion = isLatestOptifine && _modProvider.TryGetPromoVersion(ModProvider.SupportedMods.OPTIFINE, selectedVersion.VersionId, out var promoVersion) ? promoVersion : selectedOptifine;

                versions.Add("optifine", optifineVersion);

                // Reads the json written by the Forge step or by the plain copy, and adds the
                // Optifine library with null fields left out.
                var json = JObject.Parse(File.ReadAllText(newVersionPath + "/" + versionId + ".json"));
                (json["libraries"] as JArray)?.Add(JObject.FromObject(ModProvider.GetOptifineLib(optifineVersion),
                    new JsonSerializer {NullValueHandling = NullValueHandling.Ignore}));
                json["mainClass"] = "net.minecraft.launchwrapper.Launch";
                json["type"] = "modified";
                if (!installForge)
                {
                    // The launchwrapper library is added only without Forge; "1.7.2" gets
                    // launchwrapper 1.9 and every other id gets 1.12.
                    var launchWrapperVersion = selectedVersion.VersionId switch
                    {
                        "1.7.2" => "1.9",
                        _ => "1.12"
                    };

                    (json["libraries"] as JArray)?.Add(JObject.FromObject(new Library
                    {
                        Name = "net.minecraft:launchwrapper:" + launchWrapperVersion
                    }));

                    // Older jsons hold launch arguments in one minecraftArguments string; newer
                    // ones use the arguments.game array, so the tweak class is added in whichever
                    // form exists.
                    if (json["minecraftArguments"] != null)
                        json["minecraftArguments"] += " --tweakClass optifine.OptiFineTweaker";
                    else
                    {
                        (json["arguments"]["game"] as JArray)?.Add("--tweakClass");
                        (json["arguments"]["game"] as JArray)?.Add("optifine.OptiFineTweaker");
                    }
                }
                else
                {
                    // With Forge present, the Forge-specific Optifine tweaker class is used in
                    // place of the plain one.
                    if (json["minecraftArguments"] != null)
                        json["minecraftArguments"] += " --tweakClass optifine.OptiFineForgeTweaker";
                    else
                    {
                        (json["arguments"]["game"] as JArray)?.Add("--tweakClass");
                        (json["arguments"]["game"] as JArray)?.Add("optifine.OptiFineForgeTweaker");
                    }
                }
                File.Delete(newVersionPath + "/" + versionId + ".json");
                File.WriteAllText(newVersionPath + "/" + versionId + ".json", json.ToString());

                _installationDialog.SetCompleted(ModificationInstallationDialog.Stage.OPTIFINE);
            }

            // The temporary download folder and everything in it is removed once all steps are
            // done.
            Directory.Delete(tempDir, true);

            // Event payload is { type: { name: versions } }, for example { "bundle": {
            // "forge_optifine": { "forge": A, "optifine": B } } }.
            YandexMetrica.ReportEvent("installed mods", new JObject { { analyticsBundleType, new JObject { { analyticsBundleName, versions } } } }.ToString());

            if (Dispatcher != null)
            {
                await Dispatcher.Invoke(async () =>
                {
                    // The new id is not in the manifest, so after the refresh it appears only in
                    // Others; Single throws unless exactly one row there has that id.
                    UpdateLists(CheckBoxIsInstalled.IsChecked.GetValueOrDefault());
                    SelectedVersion = Others.Items.Cast<ExtendedVersion>().Single(v => v.VersionId == versionId);
                    await DialogManager.HideMetroDialogAsync(_mainWindow, _installationDialog);
                });
            }
        }

        /// <summary>
        /// Chooses the Forge layout by asking the server, in order installer v2, installer, patch;
        /// the first URL that answers a HEAD request wins. If none answers,
        /// ArgumentOutOfRangeException is thrown and the install stops.
        /// </summary>
        private McForgeInstallationType GetForgeInstallationType(McForgeVersion version)
        {
            if (CheckFileUrl(version.GetDownloadUrl(McForgeInstallationType.INSTALLER_V2)))
                return McForgeInstallationType.INSTALLER_V2;
            if (CheckFileUrl(version.GetDownloadUrl(McForgeInstallationType.INSTALLER)))
                return McForgeInstallationType.INSTALLER;
            if (CheckFileUrl(version.GetDownloadUrl(McForgeInstallationType.PATCH)))
                return McForgeInstallationType.PATCH;

            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Both paths are made absolute before comparing. The base gets one trailing separator so
        /// that a base "C:\v\ver" does not accept "C:\v\version2\x". The comparison ignores case,
        /// and an empty base means the current directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends a HEAD request so only headers are fetched. Any WebException, including an HTTP
        /// error status or a network failure, returns false, and an obtained response is closed in
        /// the finally block.
        /// </summary>
        private static bool CheckFileUrl(string url)
        {
            HttpWebResponse response = null;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "HEAD";

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException)
            {
                return false;
            }
            finally
            {
                response?.Close();
            }

            return true;
        }

        /// <summary>
        /// Makes sure a version's json and jar exist locally, downloading only what is missing,
        /// then does the same for its parent. The recursion ends at a version whose json has no
        /// inheritsFrom.
        /// </summary>
        private void DownloadVersion(string version)
        {
            var basePath = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION, version);
            Helpers.CheckAndCreateDirectory(basePath);

            if (!File.Exists(basePath + "\\" + version + ".json"))
            {
                // The json URL comes from a fresh copy of the public version manifest, with a
                // fixed download address as fallback for ids the manifest does not list.
                var manifest = RawVersionListManifest.ParseList(new WebClient().DownloadString("https://launchermeta.mojang.com/mc/game/version_manifest.json"));
                new WebClient().DownloadFile(new Uri(manifest.GetVersion(version)?.ManifestUrl ?? $"https://s3.amazonaws.com/Minecraft.Download/versions/{version}/{version}.json"), DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION_FILE, version, "json"));
            }

            var versionData = VersionManifest.ParseFromDirectory(new DirectoryInfo(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION, version)), false);

            // Only versions without a parent get a client jar downloaded here; child versions rely
            // on the parent's jar fetched by the recursive call.
            if (!File.Exists(basePath + "/" + version + ".jar") && versionData.InheritsFrom == null)
            {
                new WebClient().DownloadFile(new Uri(versionData.GetClientDownloadUrl()), DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION_FILE, version, "jar"));

            }

            if (versionData.InheritsFrom != null)
                DownloadVersion(versionData.InheritsFrom);
        }

        /// <summary>
        /// The installed-only filter applies to Releases, Snapshots, Betas and Alphas.
        /// </summary>
        private void CheckBoxIsInstalled_OnCheckChanged(object sender, RoutedEventArgs e) => UpdateLists(CheckBoxIsInstalled.IsChecked.GetValueOrDefault());

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public event EventHandler Closed;

        private void VersionSelection_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a row confirms it like the OK button, unless nothing is selected or
            // the right button is still held down.
            if ((sender as ListBox)?.SelectedItem == null || e.RightButton != MouseButtonState.Released) return;

            OkButtonClicked = true;
            IsOpen = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Builds a folder path from a random file name without its extension under the system temp
        /// path, and creates the folder. If the folder already exists, the non-recursive delete
        /// only succeeds when it is empty.
        /// </summary>
        private static string GetTempDirectory()
        {
            var tempDir = Path.Combine(Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir);

            Directory.CreateDirectory(tempDir);

            return tempDir;
        }

        private void ButtonDelete_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deletes the whole folder of the selected version, jar and json included, then
                // rebuilds the lists without the installed-only filter and selects the
                // latest-release row.
                Directory.Delete(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_SPECIFIC_VERSION, SelectedVersion.VersionId), true);
                UpdateLists();
                Releases.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                // On failure the error is shown and the lists are still rebuilt, so they show
                // whatever is left on disk.
                MessageBox.Show($"Не удалось удалить версию:\n{exception.Message}", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateLists();
            }
        }
    }
}
