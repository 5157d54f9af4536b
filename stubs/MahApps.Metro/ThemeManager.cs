// Stand-in for MahApps.Metro's ThemeManager (MahApps.Metro is not served by any registry):
// accents and the light and dark themes as plain resource dictionaries that it merges into the
// application's resources, with the light theme for an application that picks none. A theme also
// gives the controls whose Windows style fixes their text colour the theme's text colour.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro
{
    public class Accent
    {
        /// <summary>
        ///     AccentColor и AccentColorBrush.
        /// </summary>
        public ResourceDictionary Resources { get; set; }
    }

    public class AppTheme
    {
        /// <summary>
        ///     WindowBackgroundBrush, TextBrush и стили с цветом TextBrush для флажков, переключателей,
        ///     меток и раскрывающихся панелей.
        /// </summary>
        public ResourceDictionary Resources { get; set; }
    }

    public static class ThemeManager
    {
        /// <summary>
        ///     Акценты, которых нет среди именованных цветов WPF.
        /// </summary>
        private static readonly Dictionary<string, string> _otherColours =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"Emerald", "#FF50C878"},
                {"Cobalt", "#FF0047AB"},
                {"Amber", "#FFFFBF00"},
                {"Steel", "#FF4682B4"},
                {"Mauve", "#FFE0B0FF"},
                {"Taupe", "#FF483C32"}
            };

        private static Accent _currentAccent;
        private static AppTheme _currentTheme;

        /// <summary>
        ///     Акцент по имени цвета в любом регистре, например "Blue" или "BLUE".
        /// </summary>
        public static Accent GetAccent(string name)
        {
            var colour = (Color) ColorConverter.ConvertFromString(_otherColours.TryGetValue(name, out var hex) ? hex : name);
            return new Accent
            {
                Resources = new ResourceDictionary
                {
                    ["AccentColor"] = colour,
                    ["AccentColorBrush"] = new SolidColorBrush(colour)
                }
            };
        }

        /// <summary>
        ///     Тема "BaseDark" или "BaseLight".
        /// </summary>
        public static AppTheme GetAppTheme(string name)
        {
            var isDark = name == "BaseDark";
            var text = new SolidColorBrush(isDark ? Colors.White : Colors.Black);
            var resources = new ResourceDictionary
            {
                ["WindowBackgroundBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White),
                ["TextBrush"] = text
            };

            // Стили Windows задают этим элементам системный цвет текста, который перекрывает унаследованный.
            foreach (var type in new[] {typeof(CheckBox), typeof(RadioButton), typeof(Label), typeof(Expander)})
            {
                resources[type] = new Style(type) {Setters = {new Setter(Control.ForegroundProperty, text)}};
            }

            return new AppTheme {Resources = resources};
        }

        /// <summary>
        ///     Светлая тема для окон приложения, которое не выбрало свою: без неё у окон нет ни фона,
        ///     ни цвета текста. ChangeAppStyle заменяет её.
        /// </summary>
        internal static void ApplyDefaultTheme()
        {
            if (_currentTheme != null || Application.Current == null)
            {
                return;
            }

            _currentTheme = GetAppTheme("BaseLight");
            Application.Current.Resources.MergedDictionaries.Add(_currentTheme.Resources);
        }

        public static void ChangeAppStyle(Application application, Accent accent, AppTheme theme)
        {
            var dictionaries = application.Resources.MergedDictionaries;
            dictionaries.Remove(_currentAccent?.Resources);
            dictionaries.Remove(_currentTheme?.Resources);
            dictionaries.Add(accent.Resources);
            dictionaries.Add(theme.Resources);
            _currentAccent = accent;
            _currentTheme = theme;
        }
    }
}
