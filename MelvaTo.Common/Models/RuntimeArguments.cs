/*
 * Holds the command-line options that CommandLineParser fills by long name, such as
 * --working-directory. A property stays null when its option is not given, and callers then fall
 * back to default folders.
 */
using CommandLine;

namespace MelvaTo.Common.Models
{
    /// <summary>
    ///     Параметры командной строки лаунчера и средств обновления.
    /// </summary>
    public class RuntimeArguments
    {
        [Option("working-directory", HelpText = "Рабочая папка игры.")]
        public string WorkingDirectory { get; set; }

        [Option("launcher-directory", HelpText = "Папка лаунчера.")]
        public string LauncherDirectory { get; set; }

        [Option("override-default-java-path", HelpText = "Папка среды Java вместо установленной.")]
        public string OverrideDefaultJavaPath { get; set; }
    }
}
