/*
 * Edits the launcher settings held in App.LauncherSettings from a flyout. Most properties pass
 * straight through to that shared object and raise PropertyChanged, so changes take effect at once
 * and are not buffered. The constructor creates the two browse commands, runs InitializeComponent,
 * fills the language, visibility and working-directory lists from their enums, and restores the
 * saved selections. It also sizes the RAM slider and reads its value from the saved Java
 * arguments. After initialization, moving the slider rewrites DefaultJavaArguments as a single
 * -Xmx argument. A saved argument string that is not exactly one -Xmx value switches the view to
 * the advanced arguments mode instead.
 */
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using MelvaTo.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Common = MelvaTo.Common;

namespace MelvaTo.Views.Flyouts
{
    public partial class SettingsFlyout : MahApps.Metro.Controls.Flyout, INotifyPropertyChanged
    {
        public SettingsFlyout()
        {
            // The dialog result is applied from its Closed handler, and a cancelled dialog leaves
            // the Java path unchanged.
            BrowseJavaCommand = new SimpleCommand(x => true, async a =>
            {
                var browserDialog = new JavaBrowserDialog(DefaultJavaExecutable);
                await DialogManager.ShowMetroDialogAsync(App.MainWindow, browserDialog);
                browserDialog.Closed += (e, b) =>
                {
                    if (browserDialog.IsCanceled)
                    {
                        return;
                    }

                    DefaultJavaExecutable = browserDialog.Result;
                };
            });
            // Starts in the current working directory only when that path passes
            // Helpers.IsPathValid and exists. In every other case it starts in the MC_ROOT special
            // directory. Cancelling leaves WorkingDirectory unchanged.
            BrowseCommand = new SimpleCommand(x => true, a =>
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    ShowNewFolderButton = true
                };

                if (Helpers.IsPathValid(WorkingDirectory, false))
                {
                    folderBrowserDialog.SelectedPath = System.IO.Directory.Exists(WorkingDirectory)
                        ? WorkingDirectory
                        : DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                }
                else
                {
                    folderBrowserDialog.SelectedPath =
                        DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                }

                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    WorkingDirectory = folderBrowserDialog.SelectedPath;
                }
            });
            // Called after both commands are assigned, so they are already set when the XAML
            // bindings are first read.
            InitializeComponent();

            SelectedLanguage.ItemsSource = Enum.GetValues(typeof(Common.Models.LauncherSettings.SupportedLanguages)).Cast<Common.Models.LauncherSettings.SupportedLanguages>();

            // The default branch skips any enum value without a label, so such a value never
            // appears in VisibilityList.
            foreach (VisibilityStates mode in Enum.GetValues(typeof(VisibilityStates)))
            {
                var visibilityItemModel = new VisibilityItemModel
                {
                    Visibility = mode
                };

                switch (mode)
                {
                    case VisibilityStates.VISIBLE:
                        visibilityItemModel.Text = "Оставить лаунчер открытым";
                        break;
                    case VisibilityStates.HIDDEN:
                        visibilityItemModel.Text = "Скрыть лаунчер";
                        break;
                    case VisibilityStates.CLOSED:
                        visibilityItemModel.Text = "Закрыть лаунчер";
                        break;
                    default: continue;
                }

                VisibilityList.Add(visibilityItemModel);
            }

            OnPropertyChanged(nameof(VisibilityList));
            OnPropertyChanged(nameof(LauncherVisibility));

            // Unlike the visibility loop, an unknown mode throws here, so each
            // WorkingDirectoryMode value needs a label.
            foreach (var workingDirMode in Enum.GetValues(typeof(Common.Models.LauncherSettings.WorkingDirectoryMode))
                .Cast<Common.Models.LauncherSettings.WorkingDirectoryMode>())
            {
                var model = new WorkingDirectoryItemModel
                {
                    Mode = workingDirMode
                };
                switch (workingDirMode)
                {
                    case Common.Models.LauncherSettings.WorkingDirectoryMode.DEFAULT:
                        model.Text = "По умолчанию (.minecraft)";
                        break;
                    case Common.Models.LauncherSettings.WorkingDirectoryMode.EACH_INSTANCE:
                        model.Text = "Отдельная папка на версию (instance)";
                        break;
                    case Common.Models.LauncherSettings.WorkingDirectoryMode.CUSTOM:
                        model.Text = "Пользовательская папка";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                WorkingDirectoryList.Add(model);
            }

            OnPropertyChanged(nameof(WorkingDirectoryList));
            OnPropertyChanged(nameof(SelectedDirectoryItemModel));
            // The indexes are positions in WorkingDirectoryList, which follows Enum.GetValues
            // order (ascending underlying value). CUSTOM writes the saved path back to itself,
            // which raises PropertyChanged for WorkingDirectory.
            switch (App.LauncherSettings.DefaultWorkingDirectoryMode)
            {
                case Common.Models.LauncherSettings.WorkingDirectoryMode.CUSTOM:
                    WorkingDirectory = App.LauncherSettings.DefaultMinecraftPath;
                    break;
                case Common.Models.LauncherSettings.WorkingDirectoryMode.DEFAULT:
                    WorkingDirectorySelectedIndex = 0;
                    break;
                case Common.Models.LauncherSettings.WorkingDirectoryMode.EACH_INSTANCE:
                    WorkingDirectorySelectedIndex = 1;
                    break;
            }

            // A null saved path means the provider's executable is used, which matches the
            // DefaultJavaExecutable setter storing null for that same path.
            DefaultJavaExecutable = App.LauncherSettings.DefaultJavaExecutable ?? JavaProvider.JavaExecutable;

            // Backslashes in the launcher root are doubled so they match literally. The pattern
            // accepts paths shaped like <launcher root>\java\<word>\bin\java.exe, for example
            // ...\java\jre64\bin\java.exe.
            var portableJavaRegex = new System.Text.RegularExpressions.Regex(
                "^" + System.IO.Path
                    .Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT),
                        "java")
                    .Replace("\\", "\\\\") + "\\\\(\\w+)\\\\bin\\\\java.exe$");
            // The expression is evaluated as (portable Java path AND 64-bit OS) OR the installed
            // Java bitness is not "32". When it is true the slider can reach the total physical
            // memory. Otherwise it stops at 1024.
            var showExtendedRamSlider = (portableJavaRegex.Match(DefaultJavaExecutable ?? string.Empty).Success &&
                                         Environment.Is64BitOperatingSystem || JavaProvider.JavaBitInstallation != "32");

            RamSlider.Maximum = showExtendedRamSlider ? Helpers.GetTotalPhysicalMemoryAmount() : 1024;

            // The pattern must match the whole argument string. "-Xmx2048M" gives 2048, while
            // "-Xmx2048M -Xms512M" does not match and selects the advanced arguments mode.
            var memoryArgumentRegex = new System.Text.RegularExpressions.Regex("^-Xmx(\\d+)M$");
            if (memoryArgumentRegex.Match(App.LauncherSettings.DefaultJavaArguments).Success)
            {
                UseAdvancedJvmArgs.IsChecked = false;

                var ram = int.Parse(memoryArgumentRegex.Match(App.LauncherSettings.DefaultJavaArguments)
                    .Groups[1].Value);
                // Raises the maximum before setting Value, so a saved amount above the computed
                // limit is kept and not clamped.
                if (ram > RamSlider.Maximum)
                {
                    RamSlider.Maximum = ram;
                }

                RamSlider.Value = ram;
            }
            else
            {
                UseAdvancedJvmArgs.IsChecked = true;
            }
        }

        /// <summary>
        /// Returns null when the saved visibility has no entry in VisibilityList.
        /// </summary>
        public VisibilityItemModel LauncherVisibility
        {
            get =>
                VisibilityList.Find(x =>
                    x.Visibility == App.LauncherSettings.VisibilityOnGameLaunch);
            set
            {
                App.LauncherSettings.VisibilityOnGameLaunch = value.Visibility;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int WorkingDirectorySelectedIndex
        {
            get => _workingDirectorySelectedIndex;
            set
            {
                _workingDirectorySelectedIndex = value;
                OnPropertyChanged();
            }
        }

        private int _workingDirectorySelectedIndex { get; set; }

        public string WorkingDirectory
        {
            get => App.LauncherSettings.DefaultMinecraftPath;
            set
            {
                App.LauncherSettings.DefaultMinecraftPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting it also raises a change for WorkingDirectoryVisibility through the
        /// WorkingDirectoryMode setter.
        /// </summary>
        public WorkingDirectoryItemModel SelectedDirectoryItemModel
        {
            get => WorkingDirectoryList.Find(item => item.Mode == WorkingDirectoryMode);
            set
            {
                WorkingDirectoryMode = value.Mode;
                OnPropertyChanged();
            }
        }

        public Common.Models.LauncherSettings.WorkingDirectoryMode WorkingDirectoryMode
        {
            get => App.LauncherSettings.DefaultWorkingDirectoryMode;
            set
            {
                App.LauncherSettings.DefaultWorkingDirectoryMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(WorkingDirectoryVisibility));
            }
        }

        /// <summary>
        /// The custom path field is shown only in CUSTOM mode.
        /// </summary>
        public Visibility WorkingDirectoryVisibility =>
            WorkingDirectoryMode == Common.Models.LauncherSettings.WorkingDirectoryMode.CUSTOM
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// The settings hold null when the chosen path equals JavaProvider.JavaExecutable, so only
        /// a non-default choice is saved. The field keeps the actual path for display.
        /// </summary>
        public string DefaultJavaExecutable
        {
            get => _defaultJavaExecutable;
            set
            {
                App.LauncherSettings.DefaultJavaExecutable =
                    value == JavaProvider.JavaExecutable ? null : value;

                _defaultJavaExecutable = value;

                OnPropertyChanged();
            }
        }

        private string _defaultJavaExecutable { get; set; }

        public string DefaultJavaArguments
        {
            get => App.LauncherSettings.DefaultJavaArguments;
            set
            {
                App.LauncherSettings.DefaultJavaArguments = value;
                OnPropertyChanged();
            }
        }

        public bool CheckForUpdates
        {
            get => App.LauncherSettings.CheckForUpdates;
            set
            {
                App.LauncherSettings.CheckForUpdates = value;
                OnPropertyChanged();
            }
        }

        public bool DisplayExtendedProfileInformation
        {
            get => App.LauncherSettings.DisplayExtendedProfileInformation;
            set
            {
                App.LauncherSettings.DisplayExtendedProfileInformation = value;
                OnPropertyChanged();
            }
        }

        public bool DisableVersionFilesValidation
        {
            get => App.LauncherSettings.DisableVersionFilesValidation;
            set
            {
                App.LauncherSettings.DisableVersionFilesValidation = value;
                OnPropertyChanged();
            }
        }

        public bool DisableResourcesValidation
        {
            get => App.LauncherSettings.DisableResourcesValidation;
            set
            {
                App.LauncherSettings.DisableResourcesValidation = value;
                OnPropertyChanged();
            }
        }

        public ICommand BrowseJavaCommand { get; set; }

        public ICommand BrowseCommand { get; set; }

        public List<VisibilityItemModel> VisibilityList { get; } = new List<VisibilityItemModel>();

        public List<WorkingDirectoryItemModel> WorkingDirectoryList { get; } =
            new List<WorkingDirectoryItemModel>();

        /// <summary>
        /// ToString returns Text so list controls show the label.
        /// </summary>
        public class VisibilityItemModel
        {
            public override string ToString()
            {
                return Text;
            }

            public string Text { get; set; }
            public VisibilityStates Visibility { get; set; }
        }

        public class WorkingDirectoryItemModel
        {
            public override string ToString()
            {
                return Text;
            }

            public string Text { get; set; }
            public Common.Models.LauncherSettings.WorkingDirectoryMode Mode { get; set; }
        }

        /// <summary>
        /// Skipped until the flyout is initialized, so slider events during setup do not overwrite
        /// the saved arguments. F0 rounds the value, so 2047.6 gives "-Xmx2048M".
        /// </summary>
        private void ProfileRamSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized)
            {
                return;
            }

            DefaultJavaArguments = $"-Xmx{RamSlider.Value:F0}M";
        }
    }
}
