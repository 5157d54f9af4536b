using System;
using System.IO;
using System.Net;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace MelvaTo.Common
{
    /// <summary>
    ///     Общие вспомогательные методы лаунчера и его средств обновления.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        ///     Создаёт папку, если её ещё нет.
        /// </summary>
        public static void CheckAndCreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        ///     Проверяет доступ к интернету одним коротким запросом к серверу метаданных версий.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                var request = (HttpWebRequest) WebRequest.Create("https://launchermeta.mojang.com/mc/game/version_manifest.json");
                request.Method = "HEAD";
                request.Timeout = 3000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Проверяет, что файл существует и читается как изображение.
        /// </summary>
        public static bool IsValidImageFile(string path)
        {
            try
            {
                using (System.Drawing.Image.FromFile(path))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Проверяет, что путь задан и правильно составлен; при <paramref name="mustExist" /> он также должен существовать.
        /// </summary>
        public static bool IsPathValid(string path, bool mustExist)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                return false;
            }

            try
            {
                Path.GetFullPath(path);
            }
            catch
            {
                return false;
            }

            return !mustExist || File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        ///     Объём физической памяти в мегабайтах.
        /// </summary>
        public static ulong GetTotalPhysicalMemoryAmount()
        {
            return new ComputerInfo().TotalPhysicalMemory / 1024 / 1024;
        }

        /// <summary>
        ///     Название установленной Windows.
        /// </summary>
        public static string GetWindowsProductName()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string
                   ?? Environment.OSVersion.VersionString;
        }
    }
}
