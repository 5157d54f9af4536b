/*
 * Stores the accent colour and theme as enums, the only parts serialized, and derives from them
 * the names that ThemeManager.GetAccent and GetAppTheme take.
 */
using Newtonsoft.Json;

namespace MelvaTo.Common.Models
{
    /// <summary>
    ///     Цвет и тема оформления (launcher_appearance.json).
    /// </summary>
    public class AppearanceSettings
    {
        public ApplicationBaseColour ApplicationBaseColour { get; set; } = ApplicationBaseColour.BLUE;

        public ApplicationBaseTheme ApplicationBaseTheme { get; set; } = ApplicationBaseTheme.LIGHT;

        /// <summary>
        ///     Название акцента для ThemeManager, например "Blue".
        /// </summary>
        [JsonIgnore]
        public string BaseColour
        {
            get
            {
                var name = ApplicationBaseColour.ToString();
                // Turns the enum name into title case, for example EMERALD gives "E" plus
                // "merald", so "Emerald".
                return name.Substring(0, 1) + name.Substring(1).ToLowerInvariant();
            }
        }

        /// <summary>
        ///     Название темы для ThemeManager: "BaseDark" или "BaseLight".
        /// </summary>
        [JsonIgnore]
        public string BaseTheme => ApplicationBaseTheme == ApplicationBaseTheme.DARK ? "BaseDark" : "BaseLight";

        public string GetBaseColour()
        {
            return BaseColour;
        }

        public string GetBaseTheme()
        {
            return BaseTheme;
        }
    }

    /// <summary>
    /// Once cased by BaseColour, each name here is either a WPF named colour or a key in
    /// ThemeManager's own colour table.
    /// </summary>
    public enum ApplicationBaseColour
    {
        RED,
        GREEN,
        BLUE,
        PURPLE,
        ORANGE,
        LIME,
        EMERALD,
        TEAL,
        CYAN,
        COBALT,
        INDIGO,
        VIOLET,
        PINK,
        MAGENTA,
        CRIMSON,
        AMBER,
        YELLOW,
        BROWN,
        OLIVE,
        STEEL,
        MAUVE,
        TAUPE,
        SIENNA
    }

    /// <summary>
    /// BaseTheme maps DARK to "BaseDark" and every other value to "BaseLight".
    /// </summary>
    public enum ApplicationBaseTheme
    {
        DARK,
        LIGHT
    }
}
