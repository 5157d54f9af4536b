/*
 * Wraps a VerticalAlignment name so a list can show a localized label. ToString returns that
 * label, which WPF displays for items that have no template.
 */
using System.Windows;

namespace MelvaTo.Appearance
{
    public class AssociatedVerticalAlignment
    {
        private string Name { get; }

        public VerticalAlignment VerticalAlignment => (VerticalAlignment)System.Enum.Parse(typeof(VerticalAlignment), Name);

        public AssociatedVerticalAlignment(string name)
        {
            Name = name;
        }

        private string LocalizedName
        {
            get
            {
                // Center, and any undefined value parsed from a numeric name, share the fallback
                // label.
                return VerticalAlignment switch
                {
                    VerticalAlignment.Top => "По верхнему краю",
                    VerticalAlignment.Bottom => "По нижнему краю",
                    VerticalAlignment.Stretch => "Растянуть",
                    _ => "По центру",
                };
            }
        }

        public override string ToString()
        {
            return LocalizedName;
        }
    }
}
