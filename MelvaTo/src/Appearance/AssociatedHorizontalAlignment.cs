/*
 * Wraps a HorizontalAlignment name so a list can show a localized label. ToString returns that
 * label, which WPF displays for items that have no template.
 */
using System.Windows;

namespace MelvaTo.Appearance
{
    public class AssociatedHorizontalAlignment
    {
        private string Name { get; }

        public HorizontalAlignment HorizontalAlignment => (HorizontalAlignment)System.Enum.Parse(typeof(HorizontalAlignment), Name);

        public AssociatedHorizontalAlignment(string name)
        {
            Name = name;
        }

        private string LocalizedName
        {
            get
            {
                // Center, and any undefined value parsed from a numeric name, share the fallback
                // label.
                return HorizontalAlignment switch
                {
                    HorizontalAlignment.Left => "По левому краю",
                    HorizontalAlignment.Right => "По правому краю",
                    HorizontalAlignment.Stretch => "Растянуть",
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
