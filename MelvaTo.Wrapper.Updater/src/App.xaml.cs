/*
 * Starts the WPF updater by hand: it creates the app and a main window given the command-line
 * arguments, then runs with that window.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;

namespace MelvaTo.Wrapper.Updater
{
    public partial class App : Application
    {
        private App()
        {
            InitializeComponent();
        }

        [STAThread]
        private static void Main(string[] arguments)
        {
            var app = new App();
            var window = new MainWindow(arguments);
            app.DispatcherUnhandledException += (sender, args) =>
            {
                // Shows the full exception text, including its stack trace.
                MessageBox.Show(args.Exception.ToString());
            };
            app.Run(window);
        }
    }
}
