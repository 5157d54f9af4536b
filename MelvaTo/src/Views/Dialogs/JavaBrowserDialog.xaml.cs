/*
 * Lets the user pick which java.exe the launcher should use: the preinstalled one reported by
 * JavaProvider, a portable build under the launcher's "java" folder, or a custom file. The
 * constructor fills the local list from each build folder's "build" manifest, downloads the remote
 * list when online, and checks the radio button that matches the old path. Builds exposes
 * whichever list SelectedTab points at, and the radio handlers keep exactly one option checked
 * while enabling the select button. Choosing a portable build that is not yet installed downloads
 * and extracts it first; the chosen path then goes to Result and Closed is raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelvaTo.Common;
using MelvaTo.Common.Providers;
using MelvaTo.Models;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace MelvaTo.Views.Dialogs
{
    public sealed partial class JavaBrowserDialog : BaseMetroDialog, INotifyPropertyChanged
    {
        /// <summary>
        /// Changing the tab also raises Builds, because that list is computed from SelectedTab: tab
        /// 0 shows local builds and any other value shows remote ones.
        /// </summary>
        public int SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            set
            {
                _selectedTab = value;
                OnPropertyChanged("SelectedTab");
                OnPropertyChanged("Builds");
            }
        }

        public IEnumerable<JavaLocalBuildManifest> Builds
        {
            get { return SelectedTab == 0 ? LocalBuilds : RemoteBuilds; }
        }

        private int _selectedTab { get; set; }
        private ObservableCollection<JavaLocalBuildManifest> LocalBuilds { get; }
        private ObservableCollection<JavaLocalBuildManifest> RemoteBuilds { get; }

        /// <summary>
        /// Read from JavaProvider on every access; an empty value is treated by the constructor as
        /// having no preinstalled Java.
        /// </summary>
        public string JavaLocalPath
        {
            get
            {
                return JavaProvider.JavaExecutable;
            }
        }

        public string TextBoxValue
        {
            get
            {
                return _textBoxValue;
            }
            set
            {
                _textBoxValue = value;
                // Every assignment re-evaluates the select button, so browsing or typing a path
                // enables or disables it at once.
                SelectButton.IsEnabled = Helpers.IsPathValid(_textBoxValue, false);
                OnPropertyChanged("TextBoxValue");
            }
        }

        private string _textBoxValue { get; set; }

        public JavaLocalBuildManifest SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
                // Any selection, even null, enables the select button and switches to the portable
                // option.
                SelectButton.IsEnabled = true;
                UsePortableBuildRadioButton.IsChecked = true;
                // The first context menu item, which runs MenuItem_OnClick to delete a build, is
                // enabled only for builds already installed on disk.
                if (value != null && DataGrid.Resources["CellContextMenu"] is System.Windows.Controls.ContextMenu menu)
                {
                    (menu.Items[0] as System.Windows.Controls.MenuItem).IsEnabled = value.IsInstalled;
                }
            }
        }

        private JavaLocalBuildManifest _selectedItem { get; set; }

        public ICommand BrowseCommand { get; set; }

        public JavaBrowserDialog(string oldPath)
        {
            // Browsing first switches to the custom option, so the radio handler unchecks the
            // others. The file dialog accepts only files named java.exe.
            BrowseCommand = new SimpleCommand(_ => true, delegate
            {
                CustomBuildRadioButton.IsChecked = true;
                var openFileDialog = new OpenFileDialog
                {
                    CheckFileExists = true,
                    Multiselect = false,
                    Filter = "Исполняемый файл Java|java.exe"
                };

                // The file dialog opens in the current path's folder only when that folder still
                // exists.
                if (Helpers.IsPathValid(TextBoxValue, false))
                {
                    var dir = Path.GetDirectoryName(TextBoxValue);
                    if (Directory.Exists(dir))
                    {
                        openFileDialog.InitialDirectory = dir;
                    }
                }

                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                TextBoxValue = openFileDialog.FileName;
            });

            // The named controls used below, such as the radio buttons, DataGrid and SelectButton,
            // exist only after this call.
            InitializeComponent();

            // Without an installation path there is no preinstalled Java to offer.
            if (string.IsNullOrEmpty(JavaProvider.JavaInstallationPath))
            {
                UsePreinstalledBuildRadioButton.IsEnabled = false;
            }

            LocalBuilds = new ObservableCollection<JavaLocalBuildManifest>();
            RemoteBuilds = new ObservableCollection<JavaLocalBuildManifest>();

            // The local scan runs only when the launcher's java folder exists, because
            // UpdateLocalBuilds enumerates that folder without checking for it.
            if (Directory.Exists(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java")))
            {
                UpdateLocalBuilds();
            }

            if (Helpers.CheckForInternetConnection())
            {
                try
                {
                    var json = new WebClient().DownloadString("https://downloads.example/meta/javaPacks.json");
                    var javaManifest = JsonConvert.DeserializeObject<JavaManifest>(json);
                    // Replaces the empty collection with the manifest's list. Only WebException is
                    // caught here.
                    RemoteBuilds = javaManifest.Builds;
                }
                catch (WebException)
                {
                    // Сервер сборок недоступен: список сборок для загрузки остаётся пустым.
                }
            }
            else if (LocalBuilds.Count == 0)
            {
                // When offline with no local builds, the portable list has nothing to pick.
                UsePortableBuildRadioButton.IsEnabled = false;
            }

            // With no previous path, the preinstalled option is chosen if it exists. Otherwise the
            // portable option on the remote tab is chosen when anything could be listed, and the
            // custom option when nothing can.
            if (string.IsNullOrWhiteSpace(oldPath))
            {
                if (string.IsNullOrWhiteSpace(JavaLocalPath))
                {
                    if (!Helpers.CheckForInternetConnection() && LocalBuilds.Count == 0)
                    {
                        CustomBuildRadioButton.IsChecked = true;
                    }
                    else
                    {
                        UsePortableBuildRadioButton.IsChecked = true;
                        SelectedTab = 1;
                        // Preselects the first downloadable build when the grid has rows.
                        if (DataGrid.Items.Count > 0)
                        {
                            DataGrid.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    UsePreinstalledBuildRadioButton.IsChecked = true;
                }
            }
            else
            {
                // Matches paths shaped like <launcher root>\java\<build>\bin\java.exe, the same
                // layout SelectButton_OnClick builds; for a root of C:\L, the path
                // C:\L\java\abc\bin\java.exe matches with "abc" as the build.
                var portableJavaRegex = new Regex("^" + Regex.Escape(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java")) + "\\\\([^\\\\]+)\\\\bin\\\\java.exe$");
                // The preinstalled check comes first, so a path equal to JavaLocalPath is never
                // classed as portable or custom.
                if ((oldPath == JavaLocalPath) && (!string.IsNullOrWhiteSpace(JavaLocalPath)))
                {
                    UsePreinstalledBuildRadioButton.IsChecked = true;
                }
                else if (portableJavaRegex.Match(oldPath).Success)
                {
                    UsePortableBuildRadioButton.IsChecked = true;
                }
                else
                {
                    // Any other path is shown as custom; assigning TextBoxValue also sets the
                    // select button's state.
                    CustomBuildRadioButton.IsChecked = true;
                    TextBoxValue = oldPath;
                }
            }
        }

        /// <summary>
        /// Rebuilds LocalBuilds from the java folder: each subfolder holding a "build" manifest
        /// becomes one entry. Folders without a manifest are deleted as unfinished installs, and
        /// failures to delete them are ignored. Builds is raised afterwards so the grid refreshes.
        /// </summary>
        private void UpdateLocalBuilds()
        {
            LocalBuilds.Clear();
            foreach (var dir in Directory.GetDirectories(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java"), "*", SearchOption.TopDirectoryOnly))
            {
                if (!File.Exists(Path.Combine(dir, "build")))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                    continue;
                }
                var manifest = JsonConvert.DeserializeObject<JavaLocalBuildManifest>(File.ReadAllText(Path.Combine(dir, "build")));
                LocalBuilds.Add(manifest);
            }
            OnPropertyChanged("Builds");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shared handler for all three radio buttons. It is skipped during an install so that the
        /// locked state set by SelectButton_OnClick is kept. Otherwise it enables the select button
        /// by the checked option's own condition and unchecks the other two, making them act as one
        /// group.
        /// </summary>
        private void RadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (IsInstalling)
            {
                return;
            }
            if (sender == UsePreinstalledBuildRadioButton)
            {
                SelectButton.IsEnabled = true;
            }
            if (sender == UsePortableBuildRadioButton)
            {
                SelectButton.IsEnabled = SelectedItem != null;
            }
            if (sender == CustomBuildRadioButton)
            {
                SelectButton.IsEnabled = Helpers.IsPathValid(_textBoxValue, false);
            }

            RadioButton[] buttons = new RadioButton[]
            {
                UsePreinstalledBuildRadioButton,
                UsePortableBuildRadioButton,
                CustomBuildRadioButton,
            };

            foreach (RadioButton radioButton in buttons)
            {
                if (radioButton != sender)
                {
                    radioButton.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Focusing the path box implies the custom option.
        /// </summary>
        private void TextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            CustomBuildRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Sets Result from whichever option is checked; a checked portable option with no
        /// selection leaves Result unchanged. A portable build that is not installed is installed
        /// first, with the buttons and grid locked and IsInstalling set so that clicks and radio
        /// changes are ignored meanwhile.
        /// </summary>
        private async void SelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsInstalling)
            {
                return;
            }
            if (UsePreinstalledBuildRadioButton.IsChecked.GetValueOrDefault())
            {
                Result = JavaLocalPath;
            }
            if (CustomBuildRadioButton.IsChecked.GetValueOrDefault())
            {
                Result = TextBoxValue;
            }
            if (UsePortableBuildRadioButton.IsChecked.GetValueOrDefault())
            {
                if (SelectedItem != null)
                {
                    if (!SelectedItem.IsInstalled)
                    {
                        SelectButton.IsEnabled = false;
                        CancelButton.IsEnabled = false;
                        DataGrid.IsEnabled = false;
                        IsInstalling = true;
                        try
                        {
                            await InstallJava();
                        }
                        catch (Exception exception)
                        {
                            // On failure the controls are restored and the dialog stays open, so
                            // the user can retry or choose another option.
                            IsInstalling = false;
                            SelectButton.Content = "Выбрать";
                            SelectButton.IsEnabled = CancelButton.IsEnabled = DataGrid.IsEnabled = true;
                            MessageBox.Show($"Не удалось установить портативную версию Java:\n{exception.Message}", "Ошибка!",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    // Same layout the constructor's regex recognises:
                    // <root>\java\<Build>\bin\java.exe.
                    Result = Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", SelectedItem.Build, "bin", "java.exe");
                }
            }
            await Close();
        }

        /// <summary>
        /// Downloads the zip for the selected build and the OS bitness into the launcher's temp
        /// folder, showing the percentage on the select button. It then extracts the archive into
        /// java\&lt;Build&gt; on a worker thread. The "build" manifest is written only after every
        /// entry has extracted, and UpdateLocalBuilds treats that file as proof of a finished
        /// install.
        /// </summary>
        private async Task InstallJava()
        {
            var http = new WebClient();
            http.DownloadProgressChanged += (sender, args) =>
            {
                SelectButton.Content = $"Скачивание: {args.ProgressPercentage}%";
            };
            var url = $"https://downloads.example/get/java/{SelectedItem.Build}/{(Environment.Is64BitOperatingSystem ? "x64" : "x32")}/update.zip";
            await http.DownloadFileTaskAsync(url, Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "temp", "update.zip"));

            SelectButton.Content = "Распаковка...";
            await Task.Run(() =>
            {
                Exception extractionError = null;
                using (var archive = Ionic.Zip.ZipFile.Read(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "temp", "update.zip")))
                {
                    // Every entry is attempted even after an error; only the last exception is
                    // kept and rethrown after the loop.
                    foreach (var entry in archive)
                    {
                        try
                        {
                            entry.Extract(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", SelectedItem.Build), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch (Exception exception)
                        {
                            extractionError = exception;
                        }
                    }
                }
                // Недораспакованная сборка удаляется, чтобы её не приняли за установленную.
                if (extractionError != null)
                {
                    Directory.Delete(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", SelectedItem.Build), true);
                    throw extractionError;
                }
                // Written last, so the folder is listed as installed only when extraction fully
                // succeeded.
                File.WriteAllText(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", SelectedItem.Build, "build"), new JObject()
                {
                    { "fullName", SelectedItem.FullName },
                    { "build", SelectedItem.Build }
                }.ToString());
                // The temp zip is removed only on success; when extraction fails the throw above
                // skips this line.
                File.Delete(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "temp", "update.zip"));
            });
        }

        /// <summary>
        /// A left double click on a cell acts like the select button, but only while that button is
        /// enabled, so it cannot start a second install or skip the option checks.
        /// </summary>
        private void Cell_OnClick(object sender, MouseButtonEventArgs e)
        {
            if (!SelectButton.IsEnabled)
            {
                return;
            }
            if ((e.LeftButton != MouseButtonState.Pressed) || (e.ClickCount != 2))
            {
                return;
            }
            SelectButton_OnClick(sender, e);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Marks the dialog as canceled before closing. Close is not awaited, so this handler
            // returns at once.
            IsCanceled = true;
            Close();
        }

        public event EventHandler Closed;

        /// <summary>
        /// Closed is raised only after the dialog has been hidden from the main window, so
        /// listeners can then read Result or IsCanceled.
        /// </summary>
        private async Task Close()
        {
            await DialogManager.HideMetroDialogAsync(App.MainWindow, this);

            Closed?.Invoke(this, EventArgs.Empty);
        }

        public string Result { get; private set; }
        public bool IsCanceled { get; private set; }
        private bool IsInstalling { get; set; }

        /// <summary>
        /// Deletes the selected build's folder, ignoring failures, then rescans so the local list
        /// matches what is left on disk.
        /// </summary>
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.Delete(Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java", SelectedItem.Build), true);
            }
            catch
            {
            }
            UpdateLocalBuilds();
        }
    }

    /// <summary>
    /// Shape of the remote build list; its builds array is assigned to RemoteBuilds as is.
    /// </summary>
    public class JavaManifest
    {
        [JsonProperty("recommended")]
        public string Recommended { get; set; }

        [JsonProperty("builds")]
        public ObservableCollection<JavaLocalBuildManifest> Builds { get; set; }
    }
}
