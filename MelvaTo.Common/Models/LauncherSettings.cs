namespace MelvaTo.Common.Models
{
    /// <summary>
    ///     Настройки лаунчера (launcher_configuration.json), которые читают и средства обновления.
    /// </summary>
    public class LauncherSettings
    {
        public enum SupportedLanguages
        {
            RUSSIAN
        }

        /// <summary>
        ///     Порядок значений важен: SettingsFlyout выбирает DEFAULT и EACH_INSTANCE по индексам 0 и 1.
        /// </summary>
        public enum WorkingDirectoryMode
        {
            DEFAULT,
            EACH_INSTANCE,
            CUSTOM
        }

        public string Branch { get; set; } = "stable";

        public bool CheckForUpdates { get; set; } = true;

        /// <summary>
        ///     null означает Java из JavaProvider.
        /// </summary>
        public string DefaultJavaExecutable { get; set; }

        public string DefaultJavaArguments { get; set; } = "-Xmx1024M";

        public WorkingDirectoryMode DefaultWorkingDirectoryMode { get; set; } = WorkingDirectoryMode.DEFAULT;

        public VisibilityStates VisibilityOnGameLaunch { get; set; } = VisibilityStates.HIDDEN;
    }

    public enum VisibilityStates
    {
        VISIBLE,
        HIDDEN,
        CLOSED
    }
}
