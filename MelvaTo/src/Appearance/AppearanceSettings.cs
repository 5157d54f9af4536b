/*
 * Extends the common appearance settings with background images, panel opacity and a change
 * interval, all kept through JSON, and turns the images into WPF Image elements. Reads go through
 * a private list property that substitutes three built-in pack-URI images when no images are
 * configured. It never stores those defaults, so saved settings keep the null or empty list.
 * ApplyTheme passes the inherited colour and theme names to MahApps' ThemeManager for the running
 * application.
 */
using MahApps.Metro;
using Newtonsoft.Json;
using MelvaTo.Common.Models;
using MelvaTo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaTo.Appearance
{
    public class AppearanceSettings : MelvaTo.Common.Models.AppearanceSettings
    {
        /// <summary>
        /// Typed as object so whatever JSON value is read is kept;
        /// GetBackgroundImageChangeFrequancy is what turns it into an int.
        /// </summary>
        [JsonProperty]
        private object BackgroundImageChangeFrequancy { get; set; } = 15000;

        /// <summary>
        /// The getter only substitutes the defaults and never assigns them, so BackgroundImages
        /// stays null or empty after a read.
        /// </summary>
        private List<BackgroundImage> _backgroundImages
        {
            get
            {
                if (BackgroundImages == null || BackgroundImages.Any() == false) // If no background images are defined...
                {
                    return GetDefaultImages(); // Load default images.
                }
                else
                {
                    return BackgroundImages; // Return normally
                }
            }
            set
            {
                BackgroundImages = value; // Set
            }
        }

        [JsonProperty]
        public List<BackgroundImage> BackgroundImages { get; set; }

        [JsonIgnore]
        public IEnumerable<Image> ImageSource
        {
            get
            {
                // Default images skip the file check. ToList runs the query at once, so each read
                // builds fresh Image and BitmapImage objects, and every Source string must parse
                // as an absolute URI at that point.
                var toReturn = from image in _backgroundImages
                               where Common.Helpers.IsValidImageFile(image.Source) || image.IsDefault
                               select new Image
                               {
                                   Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(image.Source)),
                                   Stretch = image.Stretch,
                                   HorizontalAlignment = image.HorizontalAlignment,
                                   VerticalAlignment = image.VerticalAlignment
                               };
                return toReturn.ToList();
            }
        }

        [JsonProperty]
        public double PanelsOpacity { get; set; } = 0.9d;

        /// <summary>
        /// IsDefault marks these entries so the ImageSource filter lets them through without
        /// checking a file.
        /// </summary>
        private static List<BackgroundImage> GetDefaultImages()
        {
            var toReturn = from image in new string[3] { "image-1.png", "image-2.png", "image-3.png" }
                           select new BackgroundImage
                           {
                               Source = "pack://application:,,,/MelvaTo;component/../../Resources/Images/" + image,
                               IsDefault = true,
                               Stretch = Stretch.UniformToFill,
                               HorizontalAlignment = HorizontalAlignment.Center,
                               VerticalAlignment = VerticalAlignment.Top
                           };
            return toReturn.ToList();
        }

        public int GetBackgroundImageChangeFrequancy()
        {
            try
            {
                // Null, and any value whose text fails int.Parse, gives 15000: 20000 and "20000"
                // both give 20000, while 20000.5 is read as a double whose text does not parse.
                return int.Parse((BackgroundImageChangeFrequancy ?? 15000).ToString());
            }
            catch
            {
                return 15000;
            }
        }
        
        public void ApplyTheme()
        {
            ThemeManager.ChangeAppStyle(Application.Current, ThemeManager.GetAccent(BaseColour), ThemeManager.GetAppTheme(BaseTheme));
        }
    }
}
