/*
 * Shows the updater window that makes sure the launcher executable in the launcher folder is
 * present and current, then starts it and ends the process. On load it prepares folders and warns
 * about running launcher copies. Without internet it unpacks an embedded launcher; otherwise it
 * downloads the update manifest, may replace itself through a batch script, and runs CheckUpdates,
 * which compares the executable's product version with the manifest entry for the configured
 * branch. Progress is exposed through DownloadProgress, IsIndeterminate and ProgressText, which
 * raise PropertyChanged for the bound view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using File = System.IO.File;
using Path = System.IO.Path;
using MelvaTo.Common.Providers;

namespace MelvaTo.Updater
{
    public sealed partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        ///     WebClient для взаимодействия с API сайта лаунчера.
        /// </summary>
        private WebClient _webClient { get; }

        /// <summary>
        ///     Хронометр.
        /// </summary>
        private Stopwatch _stopwatch { get; set; }

        /// <summary>
        ///     Манифест обновлений.
        /// </summary>
        private UpdateManifest UpdateManifest { get; set; }

        /// <summary>
        /// Resolved on each access from App.RuntimeArguments, with the same default folder that
        /// DirectoryProvider uses for the launcher root; every file this window reads or writes
        /// lies under it.
        /// </summary>
        private static string _launcherPath =>
            App.RuntimeArguments?.LauncherDirectory ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".melvato");

        #region OnPropertyChanged

        /// <summary>
        ///     Конструктор окна.
        /// </summary>
        public MainWindow()
        {
            // Set process-wide before any request, so all downloads below may negotiate TLS 1.0 to
            // 1.2.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Only this shared client sends the User-Agent with the updater assembly version, the
            // OS version and an x64 or x32 suffix; it serves the manifest and self-update
            // downloads.
            _webClient = new WebClient
            {
                Headers =
                {
                    $"User-Agent: MelvaTo.Updater/{Assembly.GetExecutingAssembly().GetName().Version} (Windows NT {Environment.OSVersion.Version}; x{(Environment.Is64BitOperatingSystem ? "64" : "32")})"
                }
            };

            // Runs before InitializeComponent, so a bad runtime configuration file is reported
            // before the window exists, and App.Arguments already holds the extended list when
            // LaunchLauncher runs.
            LoadRuntimeArguments();
            InitializeComponent();
        }

        /// <summary>
        ///     Загруженный процент загрузки обновлений.
        /// </summary>
        public int DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                _downloadProgress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        ///     Должен ли прогресс-бар быть бесконечным.
        /// </summary>
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set
            {
                _isIndeterminate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        ///     Текущее сообщение обновлятора.
        /// </summary>
        public string ProgressText
        {
            get => _progressText;
            set
            {
                _progressText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These defaults apply when launcher_configuration.json is missing or unreadable: the
        /// stable branch, with update checks on.
        /// </summary>
        private string _branch { get; set; } = "stable";
        private bool _checkForUpdates { get; set; } = true;
        private int _downloadProgress;
        private bool _isIndeterminate = true;
        private string _progressText = "Инициализация...";

        /// <summary>
        ///     Событие, возникающее при любом обновлении свойства.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the check on a thread pool task, then always starts the launcher and ends the
        /// process, whether an update was downloaded, skipped or forced by a failed version check.
        /// UpdateManifest must already be loaded.
        /// </summary>
        private async Task CheckUpdates()
        {
            await Task.Run(async () =>
            {
                ProgressText = "Выполняется проверка необходимости обновления...";

                var configuration = Path.Combine(_launcherPath, "configs", "launcher_configuration.json");
                // A configuration that fails to parse is deleted and the defaults are kept; a
                // failing delete is ignored.
                if (File.Exists(configuration))
                    try
                    {
                        var melvatoSettings =
                            JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(configuration));
                        _branch = melvatoSettings.Branch ?? "stable";
                        _checkForUpdates = melvatoSettings.CheckForUpdates;
                    }
                    catch
                    {
                        try
                        {
                            File.Delete(configuration);
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                if (File.Exists(Path.Combine(_launcherPath, "MelvaTo.exe")))
                    try
                    {
                        var currentVersion =
                            FileVersionInfo.GetVersionInfo(Path.Combine(_launcherPath, "MelvaTo.exe"))
                                .ProductVersion;
                        // Updates maps the branch name to a key of Versions, whose entry holds the
                        // expected product version. Any failure in this block, such as a missing
                        // branch key or a missing file version, falls into the catch and downloads
                        // the launcher.
                        var newVersion = UpdateManifest.Versions[UpdateManifest.Updates[_branch]].FullVersion;

                        if (currentVersion != newVersion)
                        {
                            if (!_checkForUpdates && UpdateManifest.Versions.ContainsKey(currentVersion.Split('.')[3])) return;
                            await Task.Run(UpdateLauncher);
                        }
                    }
                    catch
                    {
                        await Task.Run(UpdateLauncher);
                    }
                else
                    await Task.Run(UpdateLauncher);
            });

            LaunchLauncher();
            Environment.Exit(0);
        }

        /// <summary>
        ///     Обновление лаунчера.
        /// </summary>
        private async Task UpdateLauncher()
        {
            // The stopwatch times the download so the progress handler can show the average speed
            // since the start.
            _stopwatch = new Stopwatch();
            _stopwatch.Start();

            var webclient = new WebClient();

            webclient.DownloadProgressChanged += (sender, args) =>
            {
                DownloadProgress = args.ProgressPercentage;
                // Sizes are whole kilobytes by integer division, and speed is kilobytes per
                // elapsed second; 512000 bytes received after 2 seconds show 500 and 250.00.
                ProgressText =
                    $"Обновление: {args.BytesReceived / 1024}/{args.TotalBytesToReceive / 1024} @ {args.BytesReceived / 1024d / _stopwatch.Elapsed.TotalSeconds:0.00} кбвс";
            };

            IsIndeterminate = false;
            // Overwrites the launcher executable in place with the build that the configured
            // branch points to in the manifest.
            await webclient.DownloadFileTaskAsync(
                "https://updates.example/get/launcher/" + UpdateManifest.Updates[_branch] +
                "/MelvaTo.exe", Path.Combine(_launcherPath, "MelvaTo.exe"));

            _stopwatch.Reset();
            IsIndeterminate = true;
            ProgressText = "Готово.";
        }

        /// <summary>
        /// Rebuilds one command line from App.Arguments for the launcher. Options starting with
        /// "--" and values without spaces pass unchanged. Values containing spaces are wrapped in
        /// one pair of quotes after any quotes they already carry are removed.
        /// </summary>
        private void LaunchLauncher()
        {
            ProgressText = "Запуск лаунчера...";
            var arguments = string.Empty;

            foreach (var argument in App.Arguments)
                if (argument.StartsWith("--"))
                    arguments += $"{argument} ";
                else if (argument.Contains(' '))
                {
                    // A value ending in backslash-quote loses its last two characters and up to
                    // two leading ones; \"C:\a b\" (10 characters) starts at 2 and keeps 6, giving
                    // "C:\a b".
                    if (argument.EndsWith("\\\""))
                    {
                        var start = argument.StartsWith("\\\"") ? 2 : argument.StartsWith("\"") ? 1 : 0;
                        arguments += $"\"{argument.Substring(start, argument.Length - (2 + start))}\" ";
                    }
                    else if (argument.EndsWith("\"")) 
                        arguments += $"\"{argument.Substring(argument.StartsWith("\"") ? 1 : 0, argument.Length - (1 + (argument.StartsWith("\"") ? 1 : 0)))}\" ";
                    else
                        arguments += $"\"{argument}\" ";
                }
                else arguments += $"{argument} ";

            Process.Start(Path.Combine(_launcherPath, "MelvaTo.exe"), arguments);
        }

        /// <summary>
        /// Every branch of this handler ends the process, so only one of the offline start, the
        /// self-update or CheckUpdates takes effect.
        /// </summary>
        private async void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ProgressText = "Выполняется подготовка...";
            Helpers.CheckAndCreateDirectory(_launcherPath);
            Helpers.CheckAndCreateDirectory(Path.Combine(_launcherPath, "temp"));

            // Выполнение проверки запущенных процессов лаунчера.
            await CheckProcesses();

            /*
             * Операции, связанные с сетью, выполняются
             *      только при наличии доступа к интернету.
             */
            if (!Helpers.CheckForInternetConnection())
            {
                ProgressText = "Распаковка внедрённого лаунчера...";
                var executable = Path.Combine(_launcherPath, "MelvaTo.exe");

                // An existing launcher executable is reused offline; only a missing one is written
                // from the resource embedded in this assembly.
                if (!File.Exists(executable))
                {
                    using (var stream = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("MelvaTo.Updater.MelvaTo.exe"))

                    {
                        using (var output = new FileStream(executable, FileMode.Create, FileAccess.Write))
                        {
                            stream?.CopyTo(output);
                        }
                    }
                }

                LaunchLauncher();
                // Exiting here keeps the network steps below from running without a connection.
                Environment.Exit(0);
            }

            ProgressText = "Загрузка данных об обновлениях...";
            UpdateManifest =
                JsonConvert.DeserializeObject<UpdateManifest>(
                    await _webClient.DownloadStringTaskAsync("https://updates.example/meta/update.json"));

            // Any difference from the running assembly version, including a manifest without an
            // Updater entry, offers the self-update; declining continues with the normal check.
            if (UpdateManifest.Updater?.Version != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                if (await DialogManager.ShowMessageAsync(this, "Внимание!",
                        "Доступно обновление программы обновления лаунчера.\n" +
                        "Новые функции могут работать нестабильно при использовании старой программы обновления.\n\n" +
                        "Загрузить новую версию?\n\n" +
                        "P.S. Если не удаётся автоматически обновить программу, обновите её вручную, загрузив новую версию по ссылке ниже:\n" +
                        "https://updates.example/exe",
                        MessageDialogStyle.AffirmativeAndNegative,
                        new MetroDialogSettings {AffirmativeButtonText = "Да", NegativeButtonText = "Нет"}) ==
                    MessageDialogResult.Affirmative)
                {
                    ProgressText = "Выполняется подготовка в самообновлению...";
                    // The new updater is stored in a fresh random folder under the system temp
                    // path, apart from the running executable it will replace.
                    var directory = GetTempDirectory();
                    var executable = Path.Combine(directory, "MelvaTo.exe");
                        
                    /*
                     * Этот скрипт позволяет обновлять
                     * неактуальные сборки (скрипт может
                     * обновить даже саму программу обновления).
                     */
                    var deployment =
                        "@ECHO OFF\r\nECHO ______      _                            _\r\n" +
                        "ECHO ^| ___ \\    ^| ^|                          ^| ^|\r\n" +
                        "ECHO ^| ^|_/ /   _^| ^|     __ _ _   _ _ __   ___^| ^|__   ___ _ __\r\n" +
                        "ECHO ^|    / ^| ^| ^| ^|    / _` ^| ^| ^| ^| '_ \\ / __^| '_ \\ / _ \\ '__^|\r\n" +
                        "ECHO ^| ^|\\ \\ ^|_^| ^| ^|___^| (_^| ^| ^|_^| ^| ^| ^| ^| (__^| ^| ^| ^|  __/ ^|\r\n" +
                        "ECHO \\_^| \\_\\__,_\\_____/\\__,_^|\\__,_^|_^| ^|_^|\\___^|_^| ^|_^|\\___^|_^| OBT\r\n" +
                        "ECHO.\r\n" +
                        "ECHO.\r\n" +
                        "CHCP 1251\r\n" +
                        "ECHO.\r\n" +
                        "ECHO Внимание! Через 5 секунд будет предпринята попытка обновления.\r\n" +
                        "ECHO.\r\n" +
                        "ECHO Не переживайте! Это часть процесса самообновления средства обновления MelvaTo. После этого всё должно будет заработать ещё лучше.\r\n" +
                        "ECHO.\r\n" +
                        "ECHO В случае возникновения проблем, пожалуйста, установите обновлённую версию вручную по ссылке:\r\n" +
                        "ECHO https://updates.example/exe\r\n" +
                        "TIMEOUT 5\r\n\r\n" +
                        "DEL /Q /F \"" + new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath + "\"\r\n" +
                        "MOVE /Y \"" + executable + "\" \"" +
                        new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath + "\"\r\n\r\n" +
                        "START \"\" \"" + new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath + "\"\r\n" +
                        "\r\nDEL \"%~f0\" & EXIT";

                    var scriptPath = Path.Combine(directory, "update.temp.bat");
                    // Encoding.Default writes the Cyrillic notice in the system ANSI code page,
                    // and the script switches the console to code page 1251 before echoing it.
                    File.WriteAllText(scriptPath, deployment, Encoding.Default);
                    ProgressText = "Загрузка обновлённой версии...";
                    await _webClient.DownloadFileTaskAsync("https://updates.example/get/updater/MelvaTo.Updater.exe",
                        executable);
                    ProgressText = "Выполнение скрипта...";
                    // The script starts only after the download completes, and the process exits
                    // at once so that its file can be deleted.
                    Process.Start(scriptPath);
                    Environment.Exit(0);
                }

            try
            {
                ButtonCancel.Click += delegate { Environment.Exit(0); };
                await Task.Run(CheckUpdates);
            }
            catch (Exception exception)
            {
                // Exceptions from the manifest lookups and downloads in CheckUpdates end here as a
                // message box, and the window stays open.
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Merges arguments from runtime_configuration.json into App.Arguments. App has already
        /// parsed its own arguments, so the merged names reach only the launcher's command line.
        /// </summary>
        private void LoadRuntimeArguments()
        {
            var path = string.Empty;
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".melvato",
                    "configs", "runtime_configuration.json"),
                Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) ??
                             throw new InvalidOperationException(), "runtime_configuration.json"),
            };

            // Every candidate is checked, so when both files exist the one beside the executable
            // wins over the one in application data.
            foreach (var itemPath in paths)
                if (File.Exists(itemPath))
                    path = itemPath;

            if (path == string.Empty) return;

            var error = 0;
            try
            {
                var parameters = JArray.Parse(File.ReadAllText(path));
                var arguments = App.Arguments.ToList();

                // Expects a JSON array of objects with "name" and an optional "value"; a name
                // already present is skipped together with its value. Example: {"name":
                // "--working-directory", "value": "D:\Games"} adds --working-directory and
                // "D:\Games" in quotes. Bad JSON or a non-object element jumps to the catch before
                // App.Arguments is replaced, so the arguments stay unchanged.
                foreach (JObject argument in parameters)
                    if (argument.ContainsKey("name") && !arguments.Contains(argument["name"].ToString()))
                    {
                        arguments.Add(argument["name"].ToString());
                        if (argument.ContainsKey("value")) arguments.Add($"\"{argument["value"]}\"");
                    }

                App.Arguments = arguments.ToArray();
            }
            catch
            {
                error = 1;
            }

            // Окно ещё не создано, поэтому сообщение показывается отдельным окном.
            if (error == 1)
                MessageBox.Show(
                    "Не удалось прочитать файл заданных параметров запуска: файл повреждён или содержит ошибки.\n\n" +
                    "Он будет проигнорирован.", "Ошибка!", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Files in temp\processes are named after launcher process ids. A file matching a running
        /// process named MelvaTo shows a warning that can only be acknowledged, and the update goes
        /// on. A file for a process no longer running is deleted.
        /// </summary>
        private async Task CheckProcesses()
        {
            var processesCheckerPath = Path.Combine(_launcherPath, "temp", "processes");
            if (!Directory.Exists(processesCheckerPath)) return;
            if (new DirectoryInfo(processesCheckerPath).GetFiles().Length == 0) return;

            var processes = Process.GetProcessesByName("MelvaTo");
            foreach (var item in new DirectoryInfo(processesCheckerPath).GetFiles())
                if (processes.Select(process => process.Id.ToString()).ToList().Contains(item.Name))
                    await DialogManager.ShowMessageAsync(this, "Внимание!",
                        "Обнаружена запущенная копия лаунчера.\n\nПожалуйста, закройте её во избежание возможных ошибок в работе программы обновления.",
                        MessageDialogStyle.Affirmative,
                        new MetroDialogSettings {ColorScheme = MetroDialogColorScheme.Accented});
                else File.Delete(item.FullName);
        }

        /// <summary>
        /// Picks a random name under the system temp path, removes an existing empty folder of that
        /// name, and returns a newly created folder.
        /// </summary>
        private static string GetTempDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

            if (Directory.Exists(directory))
                Directory.Delete(directory);

            Directory.CreateDirectory(directory);
            return directory;
        }

        #endregion
    }
}
