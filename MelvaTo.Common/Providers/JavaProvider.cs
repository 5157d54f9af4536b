using System;
using System.IO;
using Microsoft.Win32;

namespace MelvaTo.Common.Providers
{
    /// <summary>
    ///     Сведения об установленной среде Java из реестра Windows.
    /// </summary>
    public static class JavaProvider
    {
        static JavaProvider()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            foreach (var view in new[] {RegistryView.Registry64, RegistryView.Registry32})
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                    .OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment"))
                {
                    var version = key?.GetValue("CurrentVersion") as string;
                    var home = version == null ? null : key.OpenSubKey(version)?.GetValue("JavaHome") as string;
                    if (string.IsNullOrEmpty(home))
                    {
                        continue;
                    }

                    JavaInstallationPath = home;
                    JavaBitInstallation = view == RegistryView.Registry64 && Environment.Is64BitOperatingSystem ? "64" : "32";
                    return;
                }
            }
        }

        /// <summary>
        ///     Папка среды Java; пусто, если Java не найдена. Лаунчер подставляет сюда путь из --override-default-java-path.
        /// </summary>
        public static string JavaInstallationPath { get; set; }

        /// <summary>
        ///     Разрядность установленной Java: "32" или "64".
        /// </summary>
        public static string JavaBitInstallation { get; private set; }

        /// <summary>
        ///     Исполняемый файл Java или null, если Java не найдена.
        /// </summary>
        public static string JavaExecutable => string.IsNullOrEmpty(JavaInstallationPath)
            ? null
            : Path.Combine(JavaInstallationPath, "bin", "java.exe");
    }
}
