using System.Windows;
using System.Windows.Media;

namespace MelvaTo.Common.Models
{
    /// <summary>
    ///     Фоновое изображение главного окна.
    /// </summary>
    public class BackgroundImage
    {
        /// <summary>
        ///     Путь к файлу или pack URI встроенного изображения.
        /// </summary>
        public string Source { get; set; }

        public bool IsDefault { get; set; }

        public Stretch Stretch { get; set; } = Stretch.UniformToFill;

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;

        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
    }
}
