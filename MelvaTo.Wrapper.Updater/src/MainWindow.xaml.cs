/*
 * Runs the updater window that prepares the launcher before starting it. It keeps the command-line
 * arguments in _arguments, parses them into _runtimeArguments to locate the launcher folder, and
 * extends them from a configuration file. On load it warns about running launcher copies and
 * ensures a Java runtime, preferring a portable build under the launcher folder and offering to
 * download one. It then either unpacks an embedded launcher when offline, or loads the update
 * manifest, optionally replaces itself through a batch script, and runs CheckUpdates. Progress is
 * exposed through DownloadProgress, IsIndeterminate and ProgressText, which raise PropertyChanged
 * for the bound view.
 */
using CommandLine;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using MelvaTo.Wrapper.Updater.Models;
using Ionic.Zip;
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

namespace MelvaTo.Wrapper.Updater
{
    public sealed partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        private WebClient _webClient { get; }

        private string _branch { get; set; } = "stable";
        private bool _checkForUpdates { get; set; } = true;

        private UpdateManifest UpdateManifest { get; set; }
        private JavaManifest JavaManifest { get; set; }
        private string[] _arguments { get; set; }
        private Stopwatch _stopwatch { get; set; }

        /// <summary>
        /// Resolved from _runtimeArguments on each access, so it follows --launcher-directory once
        /// ParseArguments has run; when parsing fails, the application data default applies.
        /// </summary>
        private static string _launcherPath => 
            _runtimeArguments?.LauncherDirectory 
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                ".melvato"
            );

        private int _downloadProgress;
        public int DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                _downloadProgress = value;
                OnPropertyChanged();
            }
        }

        private bool _isIndeterminate = true;
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set
            {
                _isIndeterminate = value;
                OnPropertyChanged();
            }
        }

        private string _progressText = "Инициализация...";
        public string ProgressText
        {
            get => _progressText;
            set
            {
                _progressText = value;
                OnPropertyChanged();
            }
        }

        private static RuntimeArguments _runtimeArguments { get; set; }
        public MainWindow(string[] arguments)
        {
            // Set process-wide before any request, so all downloads may negotiate TLS 1.0 to 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _arguments = arguments;
            _webClient = new WebClient();

            // ParseArguments reads only the original arguments, so entries added later by
            // LoadRuntimeArguments or ValidatePortableJava reach the launcher's command line but
            // never _runtimeArguments.
            ParseArguments();
            LoadRuntimeArguments();
            InitializeComponent();
        }

        /// <summary>
        /// Runs the version check on a thread pool task, then always starts the launcher and ends
        /// the process.
        /// </summary>
        private async Task CheckUpdates()
        {
            await Task.Run(async () =>
            {
                ProgressText = "Выполняется проверка необходимости обновления...";
                // The configuration is read without a guard, so a malformed file throws out of
                // CheckUpdates to the catch in MetroWindow_Loaded, which shows the error, and the
                // launcher is not started.
                if (File.Exists(Path.Combine(_launcherPath, "configs", "launcher_configuration.json")))
                {
                    var settings = JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(
                        Path.Combine(_launcherPath, "configs", "launcher_configuration.json")
                    ));

                    _branch = settings.Branch ?? "stable";
                    _checkForUpdates = settings.CheckForUpdates;
                }

                if (File.Exists(Path.Combine(_launcherPath, "MelvaTo.exe")))
                {
                    string launcherVersion;
                    string manifestVersion;
                    try
                    {
                        launcherVersion = FileVersionInfo.GetVersionInfo(Path.Combine(_launcherPath, "MelvaTo.exe"))
                            .ProductVersion;
                        // Updates maps the branch to a key of Versions, whose FullVersion is the
                        // expected product version; a missing key, a missing file version or any
                        // other failure in this block downloads the launcher through the catch.
                        manifestVersion = UpdateManifest.Versions[UpdateManifest.Updates[_branch]].FullVersion;
                        if (launcherVersion != manifestVersion)
                        {
                            if (!_checkForUpdates)
                            {
                                if (UpdateManifest.Versions.ContainsKey(launcherVersion.Split('.')[3])) return;
                            }
                            await Task.Run(UpdateLauncher);
                        }
                    }
                    catch
                    {
                        await Task.Run(UpdateLauncher);
                    }
                }
                else
                {
                    await Task.Run(UpdateLauncher);
                }
            });

            LaunchLauncher();
            Environment.Exit(0);
        }

        /// <summary>
        /// Replaces MelvaTo.exe in the launcher folder with the build that the configured branch
        /// points to, reporting progress as it goes.
        /// </summary>
        private async Task UpdateLauncher()
        {
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            var webClient = new WebClient();
            webClient.DownloadProgressChanged += (sender, args) =>
            {
                DownloadProgress = args.ProgressPercentage;
                // Integer division gives whole kilobytes, and speed is the average since the
                // stopwatch started; 1048576 bytes after 4 seconds show 1024 and 256.00.
                ProgressText =
                    $"Обновление: {args.BytesReceived / 1024}/{args.TotalBytesToReceive / 1024} @ {(args.BytesReceived / 1024d) / _stopwatch.Elapsed.TotalSeconds:0.00} кбвс";
            };

            IsIndeterminate = false;
            await webClient.DownloadFileTaskAsync(
                $"https://launcher-updates.example/get/launcher/{UpdateManifest.Updates[_branch]}/MelvaTo.exe",
                Path.Combine(_launcherPath, "MelvaTo.exe")
            );
            _stopwatch.Reset();
            IsIndeterminate = true;
            ProgressText = "Готово.";
        }

        /// <summary>
        /// Joins _arguments into one command line: "--" options and values without spaces pass as
        /// they are, and values containing spaces get exactly one pair of surrounding quotes.
        /// </summary>
        private void LaunchLauncher()
        {
            ProgressText = "Запуск лаунчера...";
            var arguments = string.Empty;
            foreach (var argument in _arguments)
            {
                if (argument.StartsWith("--"))
                {
                    arguments += argument + ' ';
                }
                else if (argument.Contains(' '))
                {
                    // For a value ending in backslash-quote, the last two characters and up to two
                    // leading ones are removed: \"C:\a b\" (10 characters) starts at 2 and keeps
                    // 6, giving C:\a b.
                    if (argument.EndsWith(@"\"""))
                    {
                        var start = argument.StartsWith(@"\""") ? 2 : argument.StartsWith("\"") ? 1 : 0;
                        arguments += $"\"{argument.Substring(start, argument.Length - 2 - start)}\" ";
                    }
                    else if (argument.EndsWith("\""))
                    {
                        // Plain quotes are trimmed the same way: "C:\My Games" (13 characters)
                        // starts at 1 and keeps 11.
                        var start = argument.StartsWith("\"") ? 1 : 0;
                        arguments += $"\"{argument.Substring(start, argument.Length - 1 - start)}\" ";
                    }
                    else
                    {
                        arguments += $"\"{argument}\" ";
                    }
                }
                else
                {
                    arguments += $"{argument} ";
                }
            }

            Process.Start(Path.Combine(_launcherPath, "MelvaTo.exe"), arguments);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Every path through this handler ends the process: the offline start, an accepted
        /// self-update, or CheckUpdates.
        /// </summary>
        private async void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ProgressText = "Выполняется подготовка...";
            if (!Directory.Exists(_launcherPath)) Directory.CreateDirectory(_launcherPath);

            var tempPath = Path.Combine(_launcherPath, "temp");
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            await CheckProcesses();
            // Runs before the connection test and may append --override-default-java-path to
            // _arguments, which LaunchLauncher later passes on.
            await CheckIfAnyJavaInstallations();

            if (!Helpers.CheckForInternetConnection())
            {
                ProgressText = "Распаковка внедрённого лаунчера...";
                var launcher = Path.Combine(_launcherPath, "MelvaTo.exe");
                // Only a missing launcher is written from the embedded resource; an existing one
                // is started as it is.
                if (!File.Exists(launcher))
                {
                    using (var stream =
                        Assembly.GetExecutingAssembly().GetManifestResourceStream("MelvaTo.Updater.MelvaTo.exe"))
                    using (var fileStream = new FileStream(launcher, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
                
                LaunchLauncher();
                // Exiting here keeps the network steps below from running offline.
                Environment.Exit(0);
            }

            ProgressText = "Загрузка данных об обновлениях...";
            UpdateManifest = JsonConvert.DeserializeObject<UpdateManifest>(
                await _webClient.DownloadStringTaskAsync("https://launcher-updates.example/meta/update.json"));

            // Any mismatch with the running assembly version, including a manifest without an
            // Updater entry, offers the self-update; declining continues with the normal check.
            if (UpdateManifest.Updater?.Version != Assembly.GetExecutingAssembly().GetName().Version.ToString())
            {
                var result = await DialogManager.ShowMessageAsync(this,
                    "Внимание!",
                    "Доступно обновление программы обновления лаунчера." +
                    "\nНекоторые новые функции лаунчера могут работать нестабильно при использовании старой программы обновления." +
                    "\n\nЗагрузить новую версию?",
                    MessageDialogStyle.AffirmativeAndNegative,
                    new MetroDialogSettings()
                    {
                        AffirmativeButtonText = "Да",
                        NegativeButtonText = "Нет"
                    });
                if (result == MessageDialogResult.Affirmative)
                {
                    ProgressText = "Выполняется подготовка в самообновлению...";
                    var temporaryPath = Path.Combine(
                        Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                        Path.GetRandomFileName());

                    // New random names are drawn until none matches an existing file next to the
                    // executable, where the download will be stored.
                    while (File.Exists(temporaryPath))
                    {
                        temporaryPath = Path.Combine(
                            Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                            Path.GetRandomFileName());
                    }

                    // Placeholders: {0} and {3} are the running executable's full path, {1} is the
                    // downloaded file, and {2} is only the executable's file name, because REN
                    // takes a bare name as its target. The script waits five seconds so this
                    // process can exit and release its file, then deletes the file, renames the
                    // download into its place, starts it and deletes itself.
                    var script = @"@ECHO OFF
CHCP 1251
TIMEOUT 5

DEL /Q /F ""{0}""
REN ""{1}"" ""{2}""

START """" ""{3}""

DEL ""%~f0"" & EXIT";

                    // Written beside the executable in the system ANSI code page; any earlier
                    // update.temp.bat there is overwritten.
                    File.WriteAllText(Path.Combine(
                            Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                            @"update.temp.bat")
                        , string.Format(script,
                            new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath
                            , temporaryPath
                            , Path.GetFileName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                            new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), Encoding.Default);

                    ProgressText = "Загрузка обновлённой версии...";
                    await _webClient.DownloadFileTaskAsync(
                        "https://launcher-updates.example/get/updater/MelvaTo.Updater.exe",
                        temporaryPath
                    );

                    ProgressText = "Выполнение скрипта...";
                    // The script starts only after the download finishes, and the immediate exit
                    // lets it delete this executable.
                    Process.Start(Path.Combine(
                        Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                        @"update.temp.bat"));
                    Environment.Exit(0);
                }
            }

            try
            {
                // Cancel ends the process immediately, even during a download.
                ButtonCancel.Click += delegate { Environment.Exit(0); };

                await Task.Run(CheckUpdates);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString());
            }
        }

        private void LoadRuntimeArguments()
        {
            var pathCandidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".melvato", 
                    "configs", "runtime_configuration.json"),
                Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), 
                    "runtime_configuration.json")
            };
            
            var path = string.Empty;
            // Every candidate is checked, so the file beside the executable overrides the one in
            // application data when both exist.
            foreach (var pathCandidate in pathCandidates)
            {
                if (File.Exists(pathCandidate))
                {
                    path = pathCandidate;
                }
            }

            // With no file, _arguments stays as given and nothing is reported.
            if (path == string.Empty) return;
            var result = 0;
            try
            {
                var arguments = JArray.Parse(File.ReadAllText(path));
                var argumentsList = _arguments.ToList();
                // Each element must be an object with "name" and an optional "value". A name
                // already in the list is skipped together with its value, and a value is appended
                // in quotes, so {"name": "--working-directory", "value": "D:\Games"} adds two
                // items. Bad JSON or a non-object element goes to the catch before _arguments is
                // replaced.
                foreach (JObject argument in arguments)
                {
                    if (argument.ContainsKey("name"))
                    {
                        if (!argumentsList.Contains(argument["name"].ToString()))
                        {
                            argumentsList.Add(argument["name"].ToString());
                            if (argument.ContainsKey("value"))
                            {
                                argumentsList.Add($"\"{argument["value"]}\"");
                            }
                        }
                    }
                }

                _arguments = argumentsList.ToArray();
            }
            catch
            {
                result = 1;
            }

            // Окно ещё не создано, поэтому сообщение показывается отдельным окном.
            if (result == 1)
            {
                MessageBox.Show(
                    "Не удалось прочитать файл заданных параметров запуска: файл повреждён или содержит ошибки." +
                    "\n\nОн будет проигнорирован.",
                    "Ошибка!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Matching is case-insensitive and unknown options are ignored, so launcher-only arguments
        /// pass through; when parsing fails, _runtimeArguments stays null and _launcherPath uses
        /// its default.
        /// </summary>
        private void ParseArguments()
        {
            var parser = new Parser(with =>
            {
                with.CaseSensitive = false;
                with.IgnoreUnknownArguments = true;
            });
            parser.ParseArguments<RuntimeArguments>(_arguments)
                .WithParsed(args => { _runtimeArguments = args; })
                .WithNotParsed(Console.WriteLine);
        }

        /// <summary>
        /// Files in temp\processes are named by launcher process id. A match with a running MelvaTo
        /// process shows a warning that can only be acknowledged and does not stop the update.
        /// Files of ended processes are deleted.
        /// </summary>
        private async Task CheckProcesses()
        {
            var path = Path.Combine(_launcherPath, "temp", "processes");
            if (!Directory.Exists(path)) return;
            if (new DirectoryInfo(path).GetFiles().Length == 0) return;
            var processes = Process.GetProcessesByName("MelvaTo");
            foreach (var fileInfo in new DirectoryInfo(path).GetFiles())
            {
                if (processes
                    .Select(process => process.Id.ToString())
                    .ToList()
                    .Contains(fileInfo.Name))
                {
                    await DialogManager.ShowMessageAsync(this,
                        "Внимание!",
                        "Обнаружена запущенная копия лаунчера.\n\nПожалуйста, закройте её во избежание возможных ошибок в работе программы обновления.",
                        MessageDialogStyle.Affirmative,
                        new MetroDialogSettings()
                        {
                            ColorScheme = MetroDialogColorScheme.Accented
                        });
                }
                else
                {
                    File.Delete(fileInfo.FullName);
                }
            }
        }

        /// <summary>
        /// Decides whether to offer a portable Java. A usable portable build ends the check, and a
        /// missing installed Java prompts for a download. A 32-bit installation on a 64-bit system
        /// with enough memory prompts again. Declining either prompt leaves Java as it is.
        /// </summary>
        private async Task CheckIfAnyJavaInstallations()
        {
            var dialogSettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = "Да",
                NegativeButtonText = "Нет"
            };

            if (ValidatePortableJava()) return;
            // A null or empty JavaInstallationPath means no installed Java was found; after an
            // accepted download, the architecture check below still runs.
            if (string.IsNullOrEmpty(JavaProvider.JavaInstallationPath))
            {
                var result = await DialogManager.ShowMessageAsync(this,
                    "Внимание!",
                    "Среда Java не была найдена.\nОна необходима для запуска игры." +
                    "\n\nВыполнить установку портативной версии?",
                    MessageDialogStyle.AffirmativeAndNegative, dialogSettings);
                if (result == MessageDialogResult.Negative) return;
                await DownloadJava();
            }

            // Each condition can end the check; only a reported "32" installation on a 64-bit OS,
            // with memory above 1024 as Helpers.GetTotalPhysicalMemoryAmount reports it and no
            // portable build, reaches the second prompt.
            if (JavaProvider.JavaBitInstallation != "32") return;
            if (!Environment.Is64BitOperatingSystem) return;
            if (Helpers.GetTotalPhysicalMemoryAmount() <= 1024) return;
            if (ValidatePortableJava()) return;
            {
                var result = await DialogManager.ShowMessageAsync(this,
                    "Внимание!",
                    "Обнаружено несоответствие архитектуры установленной среды Java и архитектуры системы." +
                    "\n\nВыполнить установку портативной версии, чтобы исправить это?",
                    MessageDialogStyle.AffirmativeAndNegative, dialogSettings);
                if (result == MessageDialogResult.Negative) return;
                await DownloadJava();
            }
        }

        /// <summary>
        /// Scans the subfolders of java under the launcher folder. The first one holding
        /// bin\java.exe is passed to the launcher as --override-default-java-path &lt;folder&gt;,
        /// and the method returns true. Each successful call appends another such pair to
        /// _arguments.
        /// </summary>
        private bool ValidatePortableJava()
        {
            if (Directory.Exists(Path.Combine(_launcherPath, "java")))
            {
                foreach (var directoryInfo in new DirectoryInfo(Path.Combine(_launcherPath, "java")).GetDirectories())
                {
                    if (File.Exists(Path.Combine(directoryInfo.FullName, "bin", "java.exe")))
                    {
                        var arguments = _arguments.ToList();
                        arguments.Add("--override-default-java-path");
                        arguments.Add(directoryInfo.FullName);
                        _arguments = arguments.ToArray();
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task DownloadJava()
        {
            var javaMeta = await _webClient.DownloadStringTaskAsync("https://launcher-updates.example/meta/java.json");
            JavaManifest = JsonConvert.DeserializeObject<JavaManifest>(javaMeta);
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            var webClient = new WebClient();
            webClient.DownloadProgressChanged += (sender, args) =>
            {
                DownloadProgress = args.ProgressPercentage;
                ProgressText =
                    $"Загрузка Java: {args.BytesReceived / 1024}/{args.TotalBytesToReceive / 1024} @ {(args.BytesReceived / 1024d) / _stopwatch.Elapsed.TotalSeconds:0.00} кбвс";
            };

            var download = Environment.Is64BitOperatingSystem ? JavaManifest.Get64Download() : JavaManifest.Get32Download();
            IsIndeterminate = false;
            await webClient.DownloadFileTaskAsync(download, Path.Combine(_launcherPath, "temp", "update.zip"));
            _stopwatch.Reset();
            IsIndeterminate = true;
            ProgressText = "Распаковка сжатого архива...";
            // Extraction runs off the UI thread. Existing files are overwritten silently, and an
            // entry that fails is skipped but marks the build as incomplete.
            await Task.Run(() =>
            {
                var extracted = true;
                using (var zip = ZipFile.Read(Path.Combine(_launcherPath, "temp", "update.zip")))
                {
                    foreach (var entry in zip)
                    {
                        try
                        {
                            entry.Extract(Path.Combine(_launcherPath, "java", JavaManifest.Build), ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch
                        {
                            extracted = false;
                        }
                    }
                }

                // The archive is removed in either case; a complete build is then registered for
                // the launcher through ValidatePortableJava.
                File.Delete(Path.Combine(_launcherPath, "temp", "update.zip"));
                // Недораспакованная сборка удаляется, чтобы её не приняли за установленную.
                if (extracted) ValidatePortableJava();
                else Directory.Delete(Path.Combine(_launcherPath, "java", JavaManifest.Build), true);
            });
        }
    }
}
