/*
 * Wraps a colour name for display. The name is parsed into ApplicationBaseColour, mapped to a
 * localized label, and looked up as a MahApps accent to get a preview brush. Every property
 * recomputes from Name on each read; nothing is cached.
 */
using MahApps.Metro;
using MelvaTo.Common.Models;
using System.Windows.Media;

namespace MelvaTo.Appearance
{
    public class AssociatedColour
    {
        private string Name { get; }

        /// <summary>
        /// The as cast yields null when the accent's AccentColorBrush resource is not a Brush.
        /// </summary>
        public Brush Brush => ThemeManager.GetAccent(Name).Resources["AccentColorBrush"] as Brush;

        public AssociatedColour(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive and throws ArgumentException for a name that is not a
        /// member, but a numeric string such as "42" parses even with no matching member.
        /// </summary>
        public ApplicationBaseColour ApplicationBaseColour => (ApplicationBaseColour) System.Enum.Parse(typeof(ApplicationBaseColour), Name);

        public string LocalizedName
        {
            get
            {
                // The switch reads ApplicationBaseColour first, so an unparsable name throws
                // before reaching the fallback arm. Only values not listed, such as a numeric one,
                // return Name unchanged.
                return ApplicationBaseColour switch
                {
                    ApplicationBaseColour.RED => "Красный",
                    ApplicationBaseColour.GREEN => "Зелёный",
                    ApplicationBaseColour.BLUE => "Синий",
                    ApplicationBaseColour.PURPLE => "Фиолетовый",
                    ApplicationBaseColour.ORANGE => "Оранжевый",
                    ApplicationBaseColour.LIME => "Лаймовый",
                    ApplicationBaseColour.EMERALD => "Изумрудный",
                    ApplicationBaseColour.TEAL => "Чирок",
                    ApplicationBaseColour.CYAN => "Циан",
                    ApplicationBaseColour.COBALT => "Кобальт",
                    ApplicationBaseColour.INDIGO => "Индиго",
                    ApplicationBaseColour.VIOLET => "Лиловый",
                    ApplicationBaseColour.PINK => "Розовый",
                    ApplicationBaseColour.MAGENTA => "Пурпурный",
                    ApplicationBaseColour.CRIMSON => "Малиновый",
                    ApplicationBaseColour.AMBER => "Янтарный",
                    ApplicationBaseColour.YELLOW => "Жёлтный",
                    ApplicationBaseColour.BROWN => "Коричневый",
                    ApplicationBaseColour.OLIVE => "Оливковый",
                    ApplicationBaseColour.STEEL => "Стальной",
                    ApplicationBaseColour.MAUVE => "Розовато-лиловый",
                    ApplicationBaseColour.TAUPE => "Тёмно-коричневый",
                    ApplicationBaseColour.SIENNA => "Сиена",
                    _ => Name,
                };
            }
        }
    }
}
