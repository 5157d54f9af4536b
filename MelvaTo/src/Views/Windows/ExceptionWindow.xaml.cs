/*
 * Shows an error report in a window: setting Exception puts a header with the application version,
 * Windows edition, OS bitness, build number and total RAM in MB in front of the given text. The
 * copy button places the full text, header included, on the clipboard. Two other buttons pass
 * fixed web addresses to Process.Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using MahApps.Metro.Controls;
using MelvaTo.Common;

namespace MelvaTo.Views.Windows
{
    public partial class ExceptionWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Each assignment rebuilds the text from empty, so assigning twice gives one header and
        /// not two.
        /// </summary>
        public string Exception
        {
            get => _exception;
            set
            {
                _exception = string.Empty;
                _exception += $"MelvaTo {Assembly.GetExecutingAssembly().GetName().Version} OBT";
                _exception +=
                $"\n{Helpers.GetWindowsProductName()} {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}. Build: {Environment.OSVersion.Version.Build}";
                _exception += $"\nRAM: {Helpers.GetTotalPhysicalMemoryAmount()} MB\n\n";
                _exception += value;
                OnPropertyChanged();
            }
        }

        private string _exception { get; set; }

        public ExceptionWindow(string exception)
        {
            InitializeComponent();
            Exception = exception;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Copies the composed text, so the version and system header is included.
            Clipboard.SetText(Exception);
        }

        private void TopicButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://forum.example/categories-44/");
        }

        private void VkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://community.example/launcher");
        }
    }
}
