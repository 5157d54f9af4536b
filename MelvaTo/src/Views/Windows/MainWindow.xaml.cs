/*
 * Code-behind of the main window. On load it reads launcher_profiles.json into a ProfileManager,
 * creating a default profile when none exist, and fills the profile combo box. It then fetches the
 * version manifest on a worker thread and, only if that manifest names a latest release, builds
 * the BuildSelectionFlyout and enables the version button. Every profile change made through
 * ProfileEditorDialog or the flyout is saved to the profiles file at once, and the combo box is
 * then refilled from the manager. A DispatcherTimer cycles the background images prepared by
 * ApplyAppearance, which runs at construction and again after the appearance dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using dotMCLauncher.Profiling;
using dotMCLauncher.Versioning;
using MahApps.Metro.Controls.Dialogs;
using MelvaTo.Common;
using MelvaTo.Common.Providers;
using MelvaTo.Models;
using MelvaTo.Views.Dialogs;
using MelvaTo.Views.Flyouts;

namespace MelvaTo.Views.Windows
{
    /// <summary>
    ///     Главное окно лаунчера: профили и их версии, настройки, консоль и оформление.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the handler may set
        /// BackgroundImageHost.Content directly.
        /// </summary>
        private readonly DispatcherTimer _backgroundTimer = new DispatcherTimer();
        private List<Image> _backgroundImages { get; set; } = new List<Image>();
        private int _backgroundImageIndex { get; set; }

        private RawVersionListManifest _versionList { get; set; }
        private BuildSelectionFlyout _buildSelectionFlyout { get; set; }
        private ProfileManager _profileManager { get; set; }

        private static string _profilesPath =>
            Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT), "launcher_profiles.json");

        private LauncherProfile _selectedProfile => ProfilesComboBox.SelectedItem as LauncherProfile;

        public MainWindow()
        {
            InitializeComponent();

            // The index advances cyclically: with 3 images, index 2 becomes (2 + 1) % 3 = 0. The
            // empty check avoids a modulo by zero when the appearance settings have no images.
            _backgroundTimer.Tick += (sender, args) =>
            {
                if (_backgroundImages.Count == 0)
                {
                    return;
                }

                _backgroundImageIndex = (_backgroundImageIndex + 1) % _backgroundImages.Count;
                BackgroundImageHost.Content = _backgroundImages[_backgroundImageIndex];
            };
            ApplyAppearance();
        }

        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            ConsoleFlyout.AppendLog($"MelvaTo {version}");
            Helpers.CheckAndCreateDirectory(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS));

            // The manager stays in this field for the window's lifetime. Every save below writes
            // its whole state back to the same path.
            _profileManager = ProfileManager.Load(_profilesPath);
            if (_profileManager.Values.Count == 0)
            {
                // The "N" format gives 32 hex digits without hyphens. AddProfile also selects and
                // saves this profile.
                AddProfile(new LauncherProfile {Id = Guid.NewGuid().ToString("N"), Name = "MelvaTo"});
            }

            UpdateProfiles();
            ConsoleFlyout.AppendLog($"Профилей: {_profileManager.Values.Count}.");

            ConsoleFlyout.AppendLog("Загрузка списка версий...");
            // Task.Run keeps the download and file I/O off the UI thread. The await resumes on the
            // UI thread, so the flyout and buttons below can be touched.
            _versionList = await Task.Run(LoadVersionList);
            // A missing latest release is treated as no usable list. This happens, for example,
            // with the empty manifest LoadVersionList returns when there is neither a download nor
            // a saved copy. In that case the flyout is not created and VersionButton is not
            // enabled here.
            if (_versionList.LatestVersions.Release == null)
            {
                ConsoleFlyout.AppendLog("Список версий недоступен: нет сети и сохранённой копии.");
            }
            else
            {
                ConsoleFlyout.AppendLog($"Версий в списке: {_versionList.Versions.Count}.");
                _buildSelectionFlyout = new BuildSelectionFlyout(this, _versionList);
                _buildSelectionFlyout.Closed += BuildSelectionFlyout_OnClosed;
                RootGrid.Children.Add(_buildSelectionFlyout);
                VersionButton.IsEnabled = true;
            }

            // On the first run, or after the assembly version changes, the changelog is shown
            // once. The new version is stored in LauncherSettings, which App.OnExit writes to
            // disk.
            if (App.LauncherSettings.LauncherVersion != version)
            {
                App.LauncherSettings.LauncherVersion = version;
                await DialogManager.ShowMetroDialogAsync(this, new ChangelogDialog());
            }
        }

        /// <summary>
        ///     Список версий с сервера (он же сохраняется), а без сети — сохранённый в прошлый раз.
        /// </summary>
        private RawVersionListManifest LoadVersionList()
        {
            var path = Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_VERSIONS), "version_manifest.json");
            // WriteAllText runs only after DownloadString returns, so a failed download leaves the
            // previously saved copy untouched for the read below.
            if (Helpers.CheckForInternetConnection())
            {
                try
                {
                    File.WriteAllText(path, new WebClient().DownloadString("https://launchermeta.mojang.com/mc/game/version_manifest.json"));
                }
                catch (Exception exception)
                {
                    ConsoleFlyout.AppendLog("Не удалось загрузить список версий: " + exception.Message);
                }
            }

            return File.Exists(path) ? RawVersionListManifest.ParseList(File.ReadAllText(path)) : new RawVersionListManifest();
        }

        /// <summary>
        ///     Фоновые изображения и прозрачность панелей из настроек внешнего вида.
        /// </summary>
        private void ApplyAppearance()
        {
            // The timer is stopped while the image list and index are reset, so a tick cannot pair
            // the new list with the old index. Start also applies the new Interval.
            _backgroundTimer.Stop();
            _backgroundImages = App.AppearanceSettings.ImageSource.ToList();
            _backgroundImageIndex = 0;
            // FirstOrDefault gives null for an empty list, which clears the background host.
            BackgroundImageHost.Content = _backgroundImages.FirstOrDefault();
            _backgroundTimer.Interval = TimeSpan.FromMilliseconds(App.AppearanceSettings.GetBackgroundImageChangeFrequancy());
            _backgroundTimer.Start();

            TopPanel.Opacity = App.AppearanceSettings.PanelsOpacity;
            BottomPanel.Opacity = App.AppearanceSettings.PanelsOpacity;
        }

        #region Profiles

        private void AddProfile(LauncherProfile profile)
        {
            // The indexer adds or replaces the entry by Id, so a duplicate Id overwrites the
            // existing profile.
            _profileManager.Profiles[profile.Id] = profile;
            _profileManager.SelectedProfile = profile.Id;
            _profileManager.Save(_profilesPath);
        }

        private void UpdateProfiles()
        {
            // A new list instance makes the combo box rebuild its items. Setting SelectedItem then
            // raises SelectionChanged, which only saves when the Id differs.
            ProfilesComboBox.ItemsSource = _profileManager.Values.ToList();
            ProfilesComboBox.SelectedItem = _profileManager.Values.FirstOrDefault(profile => profile.Id == _profileManager.SelectedProfile);
        }

        /// <summary>
        /// Persists the user's choice and shows the profile's version on VersionButton. The
        /// "latest" types show a fixed label instead of LastVersionId.
        /// </summary>
        private void ProfilesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_selectedProfile == null)
            {
                return;
            }

            // Avoids rewriting the file when UpdateProfiles reselects the profile that is already
            // selected.
            if (_profileManager.SelectedProfile != _selectedProfile.Id)
            {
                _profileManager.SelectedProfile = _selectedProfile.Id;
                _profileManager.Save(_profilesPath);
            }

            VersionButton.Content = _selectedProfile.Type == LauncherProfileType.LATEST_RELEASE ? "Последний релиз"
                : _selectedProfile.Type == LauncherProfileType.LATEST_SNAPSHOT ? "Последний снапшот"
                : _selectedProfile.LastVersionId;
        }

        private async void AddProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The profile starts with an empty name. It is added only if the dialog closes without
            // cancel or delete.
            var profile = new LauncherProfile {Id = Guid.NewGuid().ToString("N"), Name = string.Empty};
            var dialog = new ProfileEditorDialog(profile, _profileManager);
            dialog.Closed += (o, args) =>
            {
                if (dialog.IsCanceled || dialog.IsDeleted)
                {
                    return;
                }

                AddProfile(profile);
                ConsoleFlyout.AppendLog($"Добавлен профиль «{profile.Name}».");
                UpdateProfiles();
            };
            await DialogManager.ShowMetroDialogAsync(this, dialog);
        }

        private async void EditProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null)
            {
                return;
            }

            var dialog = new ProfileEditorDialog(_selectedProfile, _profileManager, true);
            dialog.Closed += (o, args) =>
            {
                if (dialog.IsCanceled)
                {
                    // Диалог пишет правки прямо в профиль: отмена возвращает сохранённые.
                    _profileManager = ProfileManager.Load(_profilesPath);
                }
                else if (dialog.IsDeleted)
                {
                    // Removes the deleted profile, then moves the selection to the first remaining
                    // key.
                    _profileManager.Profiles.Remove(dialog.Profile.Id);
                    _profileManager.SelectedProfile = _profileManager.Profiles.Keys.First();
                    ConsoleFlyout.AppendLog($"Удалён профиль «{dialog.Profile.Name}».");
                }

                // Saves in every branch, including a plain confirm, because the dialog writes its
                // edits straight into the profile object.
                _profileManager.Save(_profilesPath);
                UpdateProfiles();
            };
            await DialogManager.ShowMetroDialogAsync(this, dialog);
        }

        private void VersionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null)
            {
                return;
            }

            // The flyout is preselected with the profile's current version and type.
            // _buildSelectionFlyout exists only when the manifest loaded, which is also the only
            // place VersionButton is enabled.
            _buildSelectionFlyout.SelectVersion(_versionList.GetVersion(_selectedProfile.LastVersionId), _selectedProfile.Type,
                _selectedProfile.LastVersionId);
            _buildSelectionFlyout.IsOpen = true;
        }

        private void BuildSelectionFlyout_OnClosed(object sender, EventArgs e)
        {
            var version = _buildSelectionFlyout.SelectedVersion;
            // Closed fires on cancel as well, so only a close after OK with a chosen version is
            // applied.
            if (!_buildSelectionFlyout.OkButtonClicked || version == null || _selectedProfile == null)
            {
                return;
            }

            // Reset so that a later close without OK is not taken as a confirmation.
            _buildSelectionFlyout.OkButtonClicked = false;
            // A "latest release" choice maps to LATEST_RELEASE and a "latest snapshot" choice to
            // LATEST_SNAPSHOT. Any other choice becomes CUSTOM, pinned to the chosen VersionId.
            _selectedProfile.Type = version.VersionType == ExtendedVersion.LatestVersionType.RELEASE ? LauncherProfileType.LATEST_RELEASE
                : version.VersionType == ExtendedVersion.LatestVersionType.SNAPSHOT ? LauncherProfileType.LATEST_SNAPSHOT
                : LauncherProfileType.CUSTOM;
            _selectedProfile.LastVersionId = version.VersionId;
            _profileManager.Save(_profilesPath);
            // When VersionId is null, the log shows LatestVersionOfType instead.
            ConsoleFlyout.AppendLog($"Профиль «{_selectedProfile.Name}»: версия {version.VersionId ?? version.LatestVersionOfType}.");
            UpdateProfiles();
        }

        #endregion

        private async void AppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new AppearanceConfigurationDialog();
            // The appearance is reapplied whenever the dialog closes, whatever the user chose in
            // it.
            dialog.Closed += (o, args) => ApplyAppearance();
            await DialogManager.ShowMetroDialogAsync(this, dialog);
        }

        private async void ChangelogButton_OnClick(object sender, RoutedEventArgs e)
        {
            await DialogManager.ShowMetroDialogAsync(this, new ChangelogDialog());
        }

        private void ConsoleButton_OnClick(object sender, RoutedEventArgs e)
        {
            ConsoleFlyout.IsOpen = !ConsoleFlyout.IsOpen;
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            SettingsFlyout.IsOpen = !SettingsFlyout.IsOpen;
        }
    }
}
