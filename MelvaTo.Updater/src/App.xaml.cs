/*
 * Starts the WPF updater: Main stores the raw arguments and runs the app with MainWindow. The
 * constructor first hooks handlers that show unhandled exceptions in message boxes. It then parses
 * the arguments into RuntimeArguments and copies the working and launcher folders into
 * DirectoryProvider, so every path built later uses them. OnStartup then applies the saved
 * appearance from the launcher's configs folder, creating a default file when there is none.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommandLine;
using MahApps.Metro;
using Newtonsoft.Json;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using MelvaTo.Common.Providers;
using Microsoft.Win32;

namespace MelvaTo.Updater
{
    public partial class App
    {
        /// <summary>
        /// Set by Main before the App is constructed, because the constructor parses it; MainWindow
        /// later appends configured arguments and passes the final list to the launcher.
        /// </summary>
        public static string[] Arguments { get; set; }
        /// <summary>
        /// Stays null when parsing fails, in which case DirectoryProvider keeps its default
        /// folders.
        /// </summary>
        public static RuntimeArguments RuntimeArguments { get; private set; }

        /// <summary>
        ///     Настройки внешнего вида лаунчера.
        /// </summary>
        private static AppearanceSettings AppearanceSettings { get; set; }

        /// <summary>
        ///     Конструктор.
        /// </summary>
        private App()
        {
            // When the registry check reports the required framework as missing, the user is
            // offered its download page, and the exception text itself is not shown.
            DispatcherUnhandledException += (sender, args) =>
            {
                if (!IsNetFrameworkInstalled())
                {
                    if (MessageBox.Show(
                            "Для обеспечения корректной работы лаунчера и его средства обновления необходимо установить следующий компонент:\n " +
                            ".NET Framework v4.6.1\n\nХотите перейти на официальную страницу загрузки?",
                            "MelvaTo.Wrapper - Ошибка запуска!", MessageBoxButton.YesNo, MessageBoxImage.Error) ==
                        MessageBoxResult.Yes) Process.Start("https://www.microsoft.com/ru-RU/download/details.aspx?id=49982");
                    return;
                }

                MessageBox.Show(args.Exception.ToString(), "DispatcherUnhandledException");
            };

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                MessageBox.Show(args.ExceptionObject.ToString(), "AppDomain.CurrentDomain.UnhandledException");
            };
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                MessageBox.Show(args.Exception.ToString(), "TaskScheduler.UnobservedTaskException");
            };

            // Обработка входящих аргументов.
            ParseArguments();

            // Инициализация компонентов.
            InitializeComponent();
        }

        /// <summary>
        ///     Запуск приложения.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            LoadAppearance();
            base.OnStartup(e);
        }

        /// <summary>
        ///     Обработка входящих аргументов.
        /// </summary>
        private static void ParseArguments()
        {
            // Matching is case-insensitive and unknown options are ignored, so arguments meant
            // only for the launcher do not make parsing fail.
            new Parser(with =>
                {
                    with.CaseSensitive = false;
                    with.IgnoreUnknownArguments = true;
                }).ParseArguments<RuntimeArguments>(Arguments)
                .WithParsed(args => RuntimeArguments = args)
                .WithNotParsed(Console.WriteLine);

            // Copying these values makes the LAUNCHER_CONFIGS path used by LoadAppearance honour
            // --launcher-directory.
            DirectoryProvider.McRootDirectory = RuntimeArguments?.WorkingDirectory;
            DirectoryProvider.LauncherDirectory = RuntimeArguments?.LauncherDirectory;
        }

        /// <summary>
        ///     Загрузка внешнего вида.
        /// </summary>
        private static void LoadAppearance()
        {
            var path = Path.Combine(
                DirectoryProvider.GetSpecialDirectory(DirectoryProvider.SpecialMcDirectory.LAUNCHER_CONFIGS),
                "launcher_appearance.json");

            // A missing file is first written with default settings, so the read below always has
            // a file to parse.
            if (!File.Exists(path))
            {
                Helpers.CheckAndCreateDirectory(Path.GetDirectoryName(path));
                AppearanceSettings = new AppearanceSettings();
                File.WriteAllText(path, JsonConvert.SerializeObject(AppearanceSettings, Formatting.Indented));
            }

            try
            {
                AppearanceSettings = JsonConvert.DeserializeObject<AppearanceSettings>(File.ReadAllText(path));
                ThemeManager.ChangeAppStyle(Current,
                    ThemeManager.GetAccent(AppearanceSettings.GetBaseColour()),
                    ThemeManager.GetAppTheme(AppearanceSettings.GetBaseTheme()));
            }
            catch
            {
                // Any parse or theme lookup failure deletes the file and calls this method again,
                // so the next pass regenerates the defaults.
                File.Delete(path);
                LoadAppearance();
            }
        }

        private static bool IsNetFrameworkInstalled()
        {
            // Reads the 32-bit registry view of the local machine hive. A missing key or Release
            // value counts as not installed; otherwise the value must be at least 394254.
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                    return (int) ndpKey.GetValue("Release") >= 394254;
                return false;
            }
        }

        /// <summary>
        ///     Точка запуска программы.
        /// </summary>
        [STAThread]
        private static void Main(string[] arguments)
        {
            Arguments = arguments;
            // MainWindow is constructed after App, so its constructor sees the already parsed
            // RuntimeArguments.
            new App().Run(new MainWindow());
        }
    }
}
