/*
 * Starts and stops the launcher. On startup it parses the command line into RuntimeArguments and
 * points DirectoryProvider and JavaProvider at any paths given there. It then loads the two JSON
 * settings files, falling back to defaults, creates an empty marker file named after the process
 * id, and finally shows MainWindow. On exit it writes both settings objects back and deletes that
 * marker. The static settings properties are filled before MainWindow is constructed, so the
 * window can read them from its constructor on.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommandLine;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using MelvaTo.Views.Windows;
using Newtonsoft.Json;

namespace MelvaTo
{
    public partial class App
    {
        /// <summary>
        ///     Главное окно лаунчера.
        /// </summary>
        public new static MainWindow MainWindow { get; private set; }

        /// <summary>
        ///     Настройки лаунчера (launcher_configuration.json).
        /// </summary>
        public static Models.LauncherSettings LauncherSettings { get; private set; }

        /// <summary>
        ///     Настройки внешнего вида лаунчера (launcher_appearance.json).
        /// </summary>
        public static Appearance.AppearanceSettings AppearanceSettings { get; private set; }

        public static RuntimeArguments RuntimeArguments { get; private set; }

        /// <summary>
        ///     Файл, по которому средства обновления узнают запущенный лаунчер.
        /// </summary>
        private static string _processFile => Path.Combine(
            DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_ROOT), "temp",
            "processes", Process.GetCurrentProcess().Id.ToString());

        /// <summary>
        ///     Запуск лаунчера.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Marks any unhandled exception on the UI dispatcher as handled and shows its full
            // text in an ExceptionWindow, so such an exception does not end the process.
            DispatcherUnhandledException += (sender, args) =>
            {
                args.Handled = true;
                new ExceptionWindow(args.Exception.ToString()).Show();
            };

            // Options match regardless of case, and unknown options are skipped instead of failing
            // the parse. If parsing still fails, WithParsed never runs and RuntimeArguments stays
            // null, which is why the reads below use ?.
            new Parser(with =>
                {
                    with.CaseSensitive = false;
                    with.IgnoreUnknownArguments = true;
                }).ParseArguments<RuntimeArguments>(e.Args)
                .WithParsed(args => RuntimeArguments = args);

            DirectoryProvider.McRootDirectory = RuntimeArguments?.WorkingDirectory;
            DirectoryProvider.LauncherDirectory = RuntimeArguments?.LauncherDirectory;
            // The Java path is replaced only when the option is present, so JavaProvider keeps its
            // own value otherwise.
            if (RuntimeArguments?.OverrideDefaultJavaPath != null)
            {
                JavaProvider.JavaInstallationPath = RuntimeArguments.OverrideDefaultJavaPath;
            }

            LauncherSettings = LoadConfiguration<Models.LauncherSettings>("launcher_configuration.json");
            AppearanceSettings = LoadConfiguration<Appearance.AppearanceSettings>("launcher_appearance.json");
            AppearanceSettings.ApplyTheme();

            // File.WriteAllText does not create missing folders, so temp/processes is created
            // first.
            Helpers.CheckAndCreateDirectory(Path.GetDirectoryName(_processFile));
            File.WriteAllText(_processFile, string.Empty);

            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        ///     Сохранение настроек при выходе.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            SaveConfiguration("launcher_configuration.json", LauncherSettings);
            SaveConfiguration("launcher_appearance.json", AppearanceSettings);
            // File.Delete does not throw when the file is already gone.
            File.Delete(_processFile);
            base.OnExit(e);
        }

        /// <summary>
        ///     Чтение файла из LAUNCHER_CONFIGS; если его нет или он повреждён, берутся настройки по умолчанию.
        /// </summary>
        private static T LoadConfiguration<T>(string name) where T : new()
        {
            var path = Path.Combine(DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_CONFIGS), name);
            try
            {
                // A missing file, a JSON text that deserializes to null, or any exception while
                // reading or parsing all yield a new T with its default values.
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
            }
            catch
            {
                return new T();
            }
        }

        private static void SaveConfiguration(string name, object settings)
        {
            var directory = DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_CONFIGS);
            Helpers.CheckAndCreateDirectory(directory);
            // The directory may not exist yet on the first run. The whole file is overwritten with
            // indented JSON.
            File.WriteAllText(Path.Combine(directory, name), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
