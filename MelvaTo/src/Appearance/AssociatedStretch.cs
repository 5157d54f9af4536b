/*
 * Wraps a Stretch name for display: ToString gives a localized label, while the public Name and
 * Stretch expose the stored text and its parsed value.
 */
using System.Windows.Media;

namespace MelvaTo.Appearance
{
    public class AssociatedStretch
    {
        public string Name { get; }

        public Stretch Stretch => (Stretch) System.Enum.Parse(typeof(Stretch), Name);

        public AssociatedStretch(string name)
        {
            Name = name;
        }

        private string LocalizedName
        {
            get
            {
                // Stretch.None takes the fallback arm, as would any undefined value parsed from a
                // numeric name.
                return Stretch switch
                {
                    Stretch.Fill => "Растянуть",
                    Stretch.Uniform => "Изображение целиком",
                    Stretch.UniformToFill => "Заполнить",
                    _ => "Исходный размер",
                };
            }
        }

        public override string ToString()
        {
            return LocalizedName;
        }
    }
}
