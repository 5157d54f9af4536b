/*
 * Wraps a base theme name and gives its localized label, the parsed ApplicationBaseTheme, and a
 * preview brush taken from the matching MahApps theme.
 */
using MahApps.Metro;
using MelvaTo.Common.Models;
using System.Windows.Media;

namespace MelvaTo.Appearance
{
    public class AssociatedTheme
    {
        private string Name { get; }

        /// <summary>
        /// Only the exact string "DARK" selects BaseDark; any other name, including "dark",
        /// previews BaseLight.
        /// </summary>
        public Brush Brush => ThemeManager.GetAppTheme(Name == "DARK" ? "BaseDark" : "BaseLight").Resources["WindowBackgroundBrush"] as Brush;

        public AssociatedTheme(string name)
        {
            Name = name;
        }

        public ApplicationBaseTheme ApplicationBaseTheme => (ApplicationBaseTheme) System.Enum.Parse(typeof(ApplicationBaseTheme), Name);

        public string LocalizedName
        {
            get
            {
                // Parsing runs first, so a name that is not a member throws before the fallback
                // arm.
                return ApplicationBaseTheme switch
                {
                    ApplicationBaseTheme.DARK => "Тёмная",
                    ApplicationBaseTheme.LIGHT => "Светлая",
                    _ => Name,
                };
            }
        }
    }
}
