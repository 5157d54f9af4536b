/*
 * Edits a LauncherProfile inside a Metro dialog. Bound properties write straight into Profile,
 * while separate flags record which settings use defaults. The constructor reads the profile into
 * those flags, the directory index and the memory values, and sets _profileLoaded last so that
 * setters with side effects act only on user edits. The IDataErrorInfo indexer tracks failed
 * columns to drive IsSaveEnabled. Save nulls the defaulted fields; cancel and delete set
 * IsCanceled or IsDeleted, and Closed is raised in each case. Browsing for Java and confirming a
 * delete both hide this dialog behind faster overlay fades.
 */
using dotMCLauncher.Profiling;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using MelvaTo.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaTo.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ProfileEditorDialog.xaml
    /// </summary>
    public sealed partial class ProfileEditorDialog : BaseMetroDialog, INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Raised by Close and by a confirmed delete. The event carries EventArgs.Empty, so
        /// handlers tell the outcomes apart through IsCanceled and IsDeleted.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Get-only, so it can be assigned only in the constructor. It stays false until the
        /// constructor's last step, which stops the loading steps from showing the Java warning or
        /// rewriting JavaArguments.
        /// </summary>
        private bool _profileLoaded { get; }
        /// <summary>
        /// This is the caller's object, changed in place by every edit; cancelling does not undo
        /// those writes.
        /// </summary>
        public LauncherProfile Profile { get; }
        private ProfileManager _profileManager { get; }

        public string ProfileName
        {
            get
            {
                return Profile.Name;
            }
            set
            {
                Profile.Name = value;
                OnPropertyChanged(nameof(ProfileName));
            }
        }

        /// <summary>
        /// The three Use... flags are view state only. They reach Profile solely through
        /// ButtonSave_OnClick, which writes null for each one that is on.
        /// </summary>
        private bool _useDefaultWorkingDirectory { get; set; } = true;
        public bool UseDefaultWorkingDirectory
        {
            get
            {
                return _useDefaultWorkingDirectory;
            }
            set
            {
                _useDefaultWorkingDirectory = value;
                OnPropertyChanged(nameof(UseDefaultWorkingDirectory));
            }
        }

        /// <summary>
        /// 0 selects the Minecraft root, 1 selects a per-version folder under root\instance using
        /// the ${version_name} placeholder, and 2 keeps a custom path. The constructor and
        /// ButtonSave_OnClick share this mapping.
        /// </summary>
        private int _workingDirectoryIndex { get; set; } = 0;
        public int WorkingDirectoryIndex
        {
            get
            {
                return _workingDirectoryIndex;
            }
            set
            {
                _workingDirectoryIndex = value;
                OnPropertyChanged(nameof(WorkingDirectoryIndex));
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return Profile.GameDirectory;
            }
            set
            {
                Profile.GameDirectory = value;
                OnPropertyChanged(nameof(WorkingDirectory));
            }
        }

        private bool _useDefaultJavaExecutable { get; set; } = true;
        public bool UseDefaultJavaExecutable
        {
            get
            {
                return _useDefaultJavaExecutable;
            }
            set
            {
                _useDefaultJavaExecutable = value;
                OnPropertyChanged(nameof(UseDefaultJavaExecutable));
            }
        }

        /// <summary>
        /// Holds the path chosen through BrowseJavaCommand; Save keeps it only while
        /// UseDefaultJavaExecutable is off.
        /// </summary>
        public string JavaExecutable
        {
            get
            {
                return Profile.JavaDirectory;
            }
            set
            {
                Profile.JavaDirectory = value;
                OnPropertyChanged(nameof(JavaExecutable));
            }
        }

        private bool _useDefaultJavaArguments { get; set; } = true;
        public bool UseDefaultJavaArguments
        {
            get
            {
                return _useDefaultJavaArguments;
            }
            set
            {
                _useDefaultJavaArguments = value;
                OnPropertyChanged(nameof(UseDefaultJavaArguments));
            }
        }

        private bool _useAdvancedJavaArguments { get; set; }
        public bool UseAdvancedJavaArguments
        {
            get
            {
                return _useAdvancedJavaArguments;
            }
            set
            {
                _useAdvancedJavaArguments = value;
                // Warns only after loading and only when switching on. The message is not awaited,
                // so the change notification below fires while the message is still showing.
                if (_profileLoaded && value)
                {
                    DialogManager.ShowMessageAsync(App.MainWindow, "Внимание!", "Редактирование параметров Java может значительно повлиять на игровой процесс вплоть до невозможности запуска игры. Продолжайте только в том случае, если знаете, что делаете!", MessageDialogStyle.Affirmative);
                }
                OnPropertyChanged(nameof(UseAdvancedJavaArguments));
            }
        }

        /// <summary>
        /// Reads and writes Profile.JavaArguments directly; after loading, SelectedMemory also
        /// writes here.
        /// </summary>
        public string JavaArguments
        {
            get
            {
                return Profile.JavaArguments;
            }
            set
            {
                Profile.JavaArguments = value;
                OnPropertyChanged(nameof(JavaArguments));
            }
        }

        /// <summary>
        /// Upper limit for the memory choice. The constructor sets it from physical memory or to
        /// 1024, and raises it if the profile already asks for more.
        /// </summary>
        private int _maxMemory { get; set; } = 1024;
        public int MaxMemory
        {
            get
            {
                return _maxMemory;
            }
            set
            {
                _maxMemory = value;
                OnPropertyChanged(nameof(MaxMemory));
            }
        }

        private int _selectedMemory { get; set; } = 1024;
        public int SelectedMemory
        {
            get
            {
                return _selectedMemory;
            }
            set
            {
                _selectedMemory = value;
                // After loading, any memory change replaces all Java arguments: 2048 gives
                // "-Xmx2048M" and drops every other flag. During loading, the profile's own
                // arguments are kept.
                if (_profileLoaded)
                {
                    JavaArguments = string.Format("-Xmx{0}M", value);
                }
                OnPropertyChanged(nameof(SelectedMemory));
            }
        }

        /// <summary>
        /// Read from the app-wide settings on each access; this class raises no change notification
        /// for it.
        /// </summary>
        public bool DisplayExtendedProfileInformation => App.LauncherSettings.DisplayExtendedProfileInformation;

        /// <summary>
        /// Set only by the close button; the flag is the only record that edits were abandoned.
        /// </summary>
        public bool IsCanceled { get; private set; }
        /// <summary>
        /// Set only after a confirmed delete; this dialog never removes the profile from
        /// _profileManager itself.
        /// </summary>
        public bool IsDeleted { get; private set; }

        /// <summary>
        /// Reading this runs the indexer with an empty name. That matches no case and leaves
        /// IsSaveEnabled as the columns validated so far set it. Whitespace-only messages are
        /// reported as null.
        /// </summary>
        public string Error
        {
            get
            {
                var s = this[string.Empty];
                if (s is { } && s.Trim().Length == 0)
                {
                    s = null;
                }
                return s;
            }
        }

        /// <summary>
        /// Chosen by the isEditing argument given to the constructor.
        /// </summary>
        public string TitleText => _isEditing ? "Редактирование профиля" : "Добавление профиля";

        private bool _isEditing { get; }

        /// <summary>
        /// Enabled only when editing and the manager does not hold exactly one profile, so a lone
        /// profile cannot be deleted here.
        /// </summary>
        public bool IsDeleteEnabled => _profileManager.Values.Count != 1 && _isEditing;

        /// <summary>
        /// In this class only the indexer writes it, and the indexer also raises its change
        /// notification.
        /// </summary>
        public bool IsSaveEnabled { get; set; }

        /// <summary>
        /// Columns whose last validation failed; Save stays disabled while any remains.
        /// </summary>
        private HashSet<string> _invalidColumns { get; } = new HashSet<string>();

        public ICommand BrowseJavaCommand { get; set; }
        public ICommand BrowseCommand { get; set; }

        /// <summary>
        /// profileManager is read for the duplicate-name check and the delete rule; isEditing only
        /// picks the title and whether delete is offered.
        /// </summary>
        public ProfileEditorDialog(LauncherProfile profile, ProfileManager profileManager, bool isEditing = false)
        {
            Profile = profile;
            _profileManager = profileManager;
            _isEditing = isEditing;
            // Swaps in faster fades, hides this dialog, shows a JavaBrowserDialog started from the
            // current JavaExecutable (null when the default is used), and reopens this dialog when
            // the browser closes.
            BrowseJavaCommand = new SimpleCommand((object e) => true,
                                                  async (object a) =>
                                                  {
                                                      var normalFadeIn = App.MainWindow.OverlayFadeIn.Clone(); // Store original FadeIn and FadeOut animations so we can roll them back once we open the Java browser dialog
                                                      var normalFadeOut = App.MainWindow.OverlayFadeOut.Clone(); // ^
                                                      var fadeAnimation = normalFadeOut.Clone(); // Make a clone of the original FadeOut animation

                                                      fadeAnimation.SpeedRatio *= 2; // Double the speed at which the animation plays
                                                      App.MainWindow.OverlayFadeIn = fadeAnimation; // Set the animation to FadeIn and FadeOut
                                                      App.MainWindow.OverlayFadeOut = fadeAnimation; // ^

                                                      await DialogManager.HideMetroDialogAsync(App.MainWindow, this); // Close the current dialog
                                                      var browserDialog = new JavaBrowserDialog(JavaExecutable); // Make a new dialog
                                                      await DialogManager.ShowMetroDialogAsync(App.MainWindow, browserDialog); // And show it
                                                      // The handler restores the normal fades before
                                                      // reopening, so this dialog reappears at normal
                                                      // speed; a cancelled browse leaves JavaExecutable
                                                      // unchanged.
                                                      browserDialog.Closed += async (i, b) =>
                                                                              {
                                                                                  App.MainWindow.OverlayFadeIn = normalFadeIn; // Return original FadeIn and FadeOut animations
                                                                                  App.MainWindow.OverlayFadeOut = normalFadeOut; // ^
                                                                                  await DialogManager.ShowMetroDialogAsync(App.MainWindow, this); // Re-open the ProfileEditorDialog
                                                                                  if (!browserDialog.IsCanceled) // If the dialog has not been canceled
                                                                                  {
                                                                                      JavaExecutable = browserDialog.Result; // Set the JavaExecutable variable to the result of the JavaBrowserDialog
                                                                                  }
                                                                              };
                                                  });
            // Starts in the current working directory only if IsPathValid accepts it and the
            // folder exists, otherwise in the Minecraft root. Only an OK result writes the choice
            // back.
            BrowseCommand = new SimpleCommand((object x) => true,
                                              (object a) =>
                                              {
                                                  var dialog = new System.Windows.Forms.FolderBrowserDialog()
                                                  {
                                                      ShowNewFolderButton = true
                                                  };
                                                  if (Helpers.IsPathValid(WorkingDirectory, false))
                                                  {
                                                      dialog.SelectedPath = Directory.Exists(WorkingDirectory) ? WorkingDirectory
                                                                                                               : DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                                                  }
                                                  else
                                                  {
                                                      dialog.SelectedPath = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                                                  }
                                                  if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                                  {
                                                      WorkingDirectory = dialog.SelectedPath;
                                                  }
                                                  dialog.Dispose();
                                              });

            InitializeComponent();

            // Null means the default directory. WorkingDirectory is still filled with the
            // Minecraft root for display, and that write lands in Profile; Save sets it back to
            // null while the default switch stays on.
            if (profile.GameDirectory == null) // Working directory is using default setting
            {
                UseDefaultWorkingDirectory = true;
                WorkingDirectory = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
            }
            else
            {
                UseDefaultWorkingDirectory = false;
                // These are exact string comparisons: a path that differs in case, or by a
                // trailing separator, falls to index 2, so the root followed by \ counts as
                // custom.
                if (profile.GameDirectory == DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT))
                {
                    WorkingDirectoryIndex = 0;
                }
                else if (profile.GameDirectory == Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT), "instance", "${version_name}"))
                {
                    WorkingDirectoryIndex = 1;
                }
                else
                {
                    WorkingDirectoryIndex = 2;
                }
            }

            // A null JavaDirectory means the default executable; the path itself is left as it is.
            UseDefaultJavaExecutable = profile.JavaDirectory == null; // Java directory is using default setting

            // Only backslashes in the launcher path are escaped. For root X:\R this gives
            // ^X:\\R\\java\\(\w+)\\bin\\java.exe$, which matches java.exe inside one word-named
            // build folder.
            var portableJavaRegex = new Regex("^" + Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "java").Replace("\\", "\\\\") + "\\\\(\\w+)\\\\bin\\\\java.exe$");
            // && binds before ||, so this is true when a bundled Java matches on a 64-bit OS, or
            // whenever JavaBitInstallation is not "32". A null JavaDirectory is matched as empty
            // text and never matches.
            var is64bit = portableJavaRegex.Match(profile.JavaDirectory ?? string.Empty).Success && Environment.Is64BitOperatingSystem || JavaProvider.JavaBitInstallation != "32";

            // The physical memory total passes through its text to int.Parse; 32-bit setups are
            // capped at 1024.
            MaxMemory = is64bit ? int.Parse(Helpers.GetTotalPhysicalMemoryAmount().ToString()) : 1024;

            if (JavaArguments == null) // Java arguments is using default settings
            {
                UseDefaultJavaArguments = true;
            }
            else
            {
                UseDefaultJavaArguments = false;
                // Accepts only a lone -Xmx in megabytes: "-Xmx2048M" gives 2048, while "-Xmx2G" or
                // "-Xmx2048M -Xms512M" switch to advanced editing.
                var memoryArgumentRegex = new Regex("^-Xmx(\\d+)M$");
                if (memoryArgumentRegex.Match(JavaArguments).Success) // Matches simple -Xmx argument
                {
                    UseAdvancedJavaArguments = false;
                    var memory = int.Parse(memoryArgumentRegex.Match(JavaArguments).Groups[1].Value);
                    // The maximum is raised first so a stored value above the computed limit, such
                    // as 8192 against 4096, can be selected without change.
                    if (memory > MaxMemory)
                    {
                        MaxMemory = memory;
                    }
                    // Because _profileLoaded is still false, this assignment does not rewrite
                    // JavaArguments.
                    SelectedMemory = memory;
                }
                else // Doesn't match simple -Xmx argument
                {
                    // Set while _profileLoaded is false, so profiles that already use advanced
                    // arguments open without the warning.
                    UseAdvancedJavaArguments = true;
                }
            }

            // From here on, the setters' side effects apply to every change.
            _profileLoaded = true;
        }

        #region Profile workings
        /// <summary>
        /// Profile already holds the edited name, paths and arguments from the setters. Save only
        /// nulls the defaulted fields and resolves the preset directory, then closes with
        /// IsCanceled false. Index 2 keeps whatever GameDirectory was typed or browsed.
        /// </summary>
        private void ButtonSave_OnClick(object sender, RoutedEventArgs e)
        {
            if (UseDefaultWorkingDirectory)
            {
                Profile.GameDirectory = null;
            }
            else
            {
                switch (WorkingDirectoryIndex)
                {
                    case 0:
                        Profile.GameDirectory = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT);
                        break;
                    case 1:
                        Profile.GameDirectory = Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.MC_ROOT), "instance", "${version_name}");
                        break;
                }
            }

            // A custom executable is left as edited; only the default case is cleared.
            if (UseDefaultJavaExecutable)
            {
                Profile.JavaDirectory = null;
            }

            if (UseDefaultJavaArguments)
            {
                Profile.JavaArguments = null;
            }

            Close();
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Edits already written into Profile stay in place; the caller sees only this flag.
            IsCanceled = true;
            Close();
        }

        private void Close()
        {
            // Closed is raised before the hide starts, and the hide is not awaited.
            Closed?.Invoke(this, EventArgs.Empty);
            DialogManager.HideMetroDialogAsync(App.MainWindow, this);
        }

        /// <summary>
        /// IsSaveEnabled is reset on every call and set again only when no column has an error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // The column is marked invalid before checking, so each early return below leaves
                // it in the set and Save off.
                IsSaveEnabled = false;
                _invalidColumns.Add(columnName);
                OnPropertyChanged(nameof(IsSaveEnabled));
                // Unlisted names, including the empty one from Error, fall through and count as
                // valid.
                switch (columnName)
                {
                    case "ProfileName":
                        if (string.IsNullOrEmpty(ProfileName))
                        {
                            return "Название профиля не может быть пустым.";
                        }
                        // The edited profile itself is excluded from the duplicate-name check.
                        if (_profileManager.Values.Any(launcherProfile => launcherProfile.Name == ProfileName && launcherProfile.Id != Profile.Id))
                        {
                            return "Профиль с таким названием уже существует.";
                        }
                        break;
                    case "WorkingDirectory":
                        // An error is returned whenever Uri.IsWellFormedUriString accepts the
                        // text; any other text counts as valid here.
                        if (Uri.IsWellFormedUriString(WorkingDirectory, UriKind.RelativeOrAbsolute))
                        {
                            return "Неверно задан формат пути.";
                        }
                        break;
                }
                _invalidColumns.Remove(columnName);
                // If ProfileName now passes but WorkingDirectory is still in the set, Save stays
                // off until that column passes too.
                IsSaveEnabled = _invalidColumns.Count == 0;
                OnPropertyChanged(nameof(IsSaveEnabled));
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so the CallerMemberName default is
        /// never used.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The dialog stays hidden during confirmation. On "no" it reopens first and then restores
        /// the fades, so it reappears with the faster fade. On "yes" the fades are restored and
        /// Closed is raised without a second hide, since the dialog is already hidden. Removing the
        /// profile is left to Closed handlers.
        /// </summary>
        private async void ButtonDeleteProfile_OnClick(object sender, RoutedEventArgs e)
        {
            var normalFadeIn = App.MainWindow.OverlayFadeIn.Clone(); // Store original FadeIn and FadeOut animations so we can roll them back once we open the confirmation dialog
            var normalFadeOut = App.MainWindow.OverlayFadeOut.Clone(); // ^
            var fadeAnimation = normalFadeOut.Clone(); // Make a clone of the original FadeOut animation

            fadeAnimation.SpeedRatio *= 2; // Double the speed at which the animation plays
            App.MainWindow.OverlayFadeIn = fadeAnimation; // Set the animation to FadeIn and FadeOut
            App.MainWindow.OverlayFadeOut = fadeAnimation; // ^

            await DialogManager.HideMetroDialogAsync(App.MainWindow, this); // Close this dialog
            var result = await DialogManager.ShowMessageAsync(App.MainWindow, "Удаление профиля", "Вы действительно хотите удалить профиль?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings // Show confirmation dialog
            {
                AffirmativeButtonText = "Да",
                NegativeButtonText = "Нет"
            });
            if (result != MessageDialogResult.Affirmative) // User said 'no'
            {
                await DialogManager.ShowMetroDialogAsync(App.MainWindow, this); // Re-show this dialog
                App.MainWindow.OverlayFadeIn = normalFadeIn; // And return original FadeIn and FadeOut animations
                App.MainWindow.OverlayFadeOut = normalFadeOut; // ^
            }
            else // User said 'yes'
            {
                App.MainWindow.OverlayFadeIn = normalFadeIn; // Return original FadeIn and FadeOut animations, the dialog is closing
                App.MainWindow.OverlayFadeOut = normalFadeOut; // ^
                IsDeleted = true; // Tell the caller the profile should be removed
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
