/*
 * Backs a MahApps Metro dialog where the user picks the application theme and accent colour, panel
 * opacity, and a list of background images with a stretch and alignment for each image. Most
 * properties read and write App.AppearanceSettings directly, so a value pushed by a binding lands
 * on the shared settings object at once, and the theme and colour setters also call ApplyTheme.
 * Options for one image are found by matching the settings entry whose Source, parsed as a Uri,
 * equals the UriSource of the BitmapImage in SelectedImage. Button handlers add or remove settings
 * entries, then raise PropertyChanged by name so bound views re-read the list and the enabled
 * states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls.Dialogs;
using MelvaTo.Appearance;
using MelvaTo.Common;
using MelvaTo.Common.Models;
using Image = System.Windows.Controls.Image;
using Stretch = System.Windows.Media.Stretch;

namespace MelvaTo.Views.Dialogs
{
    /// <summary>
    /// Логика взаимодействия для AppearanceConfigurationDialog.xaml
    /// </summary>
    public sealed partial class AppearanceConfigurationDialog : INotifyPropertyChanged
    {
        public AppearanceConfigurationDialog()
        {
            // The option lists are filled before InitializeComponent, so bindings created while
            // the XAML loads already find full collections. Each wrapper is built from one enum
            // member name, in the order Enum.GetNames returns them.
            Colours = new List<AssociatedColour>();
            Colours.AddRange(Enum.GetNames(typeof(ApplicationBaseColour)).Select(colour => new AssociatedColour(colour)));
            Themes = new List<AssociatedTheme>();
            Themes.AddRange(Enum.GetNames(typeof(ApplicationBaseTheme)).Select(theme => new AssociatedTheme(theme)));
            Stretches = new List<AssociatedStretch>();
            Stretches.AddRange(Enum.GetNames(typeof(Stretch)).Select(stretch => new AssociatedStretch(stretch)));
            HorizontalAlignments = new List<AssociatedHorizontalAlignment>();
            HorizontalAlignments.AddRange(Enum.GetNames(typeof(HorizontalAlignment)).Select(alignment => new AssociatedHorizontalAlignment(alignment)));
            VerticalAlignments = new List<AssociatedVerticalAlignment>();
            VerticalAlignments.AddRange(Enum.GetNames(typeof(VerticalAlignment)).Select(alignment => new AssociatedVerticalAlignment(alignment)));
            InitializeComponent();
        }

        public List<AssociatedColour> Colours { get; set; }
        public List<AssociatedTheme> Themes { get; set; }
        public List<AssociatedStretch> Stretches { get; set; }
        public List<AssociatedHorizontalAlignment> HorizontalAlignments { get; set; }
        public List<AssociatedVerticalAlignment> VerticalAlignments { get; set; }

        /// <summary>
        /// Null when App.AppearanceSettings is null; otherwise whatever ImageSource yields for the
        /// stored images.
        /// </summary>
        public IEnumerable<Image> BackgroundImages => App.AppearanceSettings?.ImageSource;

        /// <summary>
        /// False both when the list is null and when it is empty, so the options for a single image
        /// stay off until an image exists.
        /// </summary>
        public bool IsChangingOptionsAvailable => App.AppearanceSettings.BackgroundImages?.Any() ?? false;

        /// <summary>
        /// A null list makes the lifted comparison false, and with one image there is nothing to
        /// step to, so at least two are needed.
        /// </summary>
        public bool IsNavigationButtonsEnabled => App.AppearanceSettings.BackgroundImages?.Count > 1;

        /// <summary>
        ///     Gets or sets the value of Images Expanded
        /// </summary>
        public bool? IsImagesExpanded
        {
            // Until the user sets a non-null value, this follows whether any background images are
            // stored; after that, the stored value wins. The fallback is a plain bool, so the
            // getter never yields null.
            get => _isImagesExpanded ?? App.AppearanceSettings?.BackgroundImages?.Any() == true;
            set
            {
                _isImagesExpanded = value;
                OnPropertyChanged();
            }
        }

        private bool? _isImagesExpanded { get; set; }

        public AssociatedTheme SelectedTheme
        {
            // First throws if no wrapper matches the stored theme, so the settings must hold a
            // value that is a member of ApplicationBaseTheme.
            get => Themes.First(associatedTheme => associatedTheme.ApplicationBaseTheme == App.AppearanceSettings.ApplicationBaseTheme);
            set
            {
                App.AppearanceSettings.ApplicationBaseTheme = value.ApplicationBaseTheme;
                // ApplyTheme runs right after the value is stored, so the window changes as soon
                // as the user picks.
                App.AppearanceSettings.ApplyTheme();
                OnPropertyChanged();
            }
        }

        public AssociatedColour SelectedColour
        {
            get => Colours.First(colour => colour.ApplicationBaseColour == App.AppearanceSettings.ApplicationBaseColour);
            set
            {
                App.AppearanceSettings.ApplicationBaseColour = value.ApplicationBaseColour;
                App.AppearanceSettings.ApplyTheme();
            }
        }

        /// <summary>
        ///     Gets or sets the value of Image
        /// </summary>
        public Image SelectedImage
        {
            get => _selectedImage;
            set
            {
                // Change notifications go to the three per-image option properties, whose getters
                // depend on this image, rather than to SelectedImage itself.
                _selectedImage = value;
                OnPropertyChanged(nameof(SelectedStretch));
                OnPropertyChanged(nameof(SelectedVerticalAlignment));
                OnPropertyChanged(nameof(SelectedHorizontalAlignment));
            }
        }

        private Image _selectedImage { get; set; }

        public int SelectedIndex { get; set; }

        public AssociatedStretch SelectedStretch
        {
            // Finds the settings entry for the selected image and returns the wrapper holding its
            // Stretch, or null when no image is selected or no entry matches. An entry with a null
            // Source throws InvalidOperationException.
            get => Stretches.FirstOrDefault(stretch => App.AppearanceSettings?.BackgroundImages
                                                                                 ?.FirstOrDefault(image => new Uri(image.Source ?? throw new InvalidOperationException()) == (SelectedImage?.Source as BitmapImage)?.UriSource)?.Stretch == stretch.Stretch);
            set
            {
                // Unlike the getter, this needs a selected image with a matching entry; First
                // throws otherwise.
                App.AppearanceSettings.BackgroundImages.First(image => new Uri(image.Source) == (SelectedImage.Source as BitmapImage)?.UriSource).Stretch = value.Stretch;
                // The index is saved before BackgroundImages is re-announced and then announced
                // again, so the view's selection returns to the same position if the list refresh
                // changes it through its binding.
                var index = SelectedIndex;
                OnPropertyChanged(nameof(BackgroundImages));
                SelectedIndex = index;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        public AssociatedHorizontalAlignment SelectedHorizontalAlignment
        {
            // Same lookup as SelectedStretch, compared on HorizontalAlignment.
            get => HorizontalAlignments.FirstOrDefault(alignment => App.AppearanceSettings?.BackgroundImages
                                                                                           ?.FirstOrDefault(image => new Uri(image.Source ?? throw new InvalidOperationException()) == (SelectedImage?.Source as BitmapImage)?.UriSource)?.HorizontalAlignment == alignment.HorizontalAlignment);
            set
            {
                App.AppearanceSettings.BackgroundImages.First(image => new Uri(image.Source) == (SelectedImage.Source as BitmapImage)?.UriSource).HorizontalAlignment = value.HorizontalAlignment;
                // Same saving and restoring of the selected position as in SelectedStretch.
                var index = SelectedIndex;
                OnPropertyChanged(nameof(BackgroundImages));
                SelectedIndex = index;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        public AssociatedVerticalAlignment SelectedVerticalAlignment
        {
            // Same lookup as SelectedStretch, compared on VerticalAlignment.
            get => VerticalAlignments.FirstOrDefault(alignment => App.AppearanceSettings?.BackgroundImages
                                                                                         ?.FirstOrDefault(image => new Uri(image.Source ?? throw new InvalidOperationException()) == (SelectedImage?.Source as BitmapImage)?.UriSource)?.VerticalAlignment == alignment.VerticalAlignment);
            set
            {
                App.AppearanceSettings.BackgroundImages.First(image => new Uri(image.Source) == (SelectedImage.Source as BitmapImage)?.UriSource).VerticalAlignment = value.VerticalAlignment;
                var index = SelectedIndex;
                OnPropertyChanged(nameof(BackgroundImages));
                SelectedIndex = index;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>
        ///     Gets or sets the value of PanelOpacity
        /// </summary>
        public double PanelOpacity
        {
            // Falls back to 0.9 only when no settings object exists; the setter has no such guard.
            get => App.AppearanceSettings?.PanelsOpacity ?? .9;
            set => App.AppearanceSettings.PanelsOpacity = value;
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     Invokes <see cref="PropertyChanged" />
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name; members that notify for other
            // properties pass the name explicitly.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Negating a null bool? gives null, which the ?? turns into false. When the images
            // section is collapsed at closing, the stored image list is emptied.
            if (!IsImagesExpanded ?? false)
            {
                App.AppearanceSettings.BackgroundImages?.Clear();
            }

            Close();
        }

        private void Close()
        {
            // Subscribers hear of the close before the hide request; the hide task is not awaited,
            // so Close returns before the dialog is gone.
            Closed?.Invoke(this, EventArgs.Empty);
            DialogManager.HideMetroDialogAsync(App.MainWindow, this);
        }

        public event EventHandler Closed;

        private async void ButtonAddImage_OnClick(object sender, RoutedEventArgs e)
        {
            // Clones of the window's overlay animations keep the originals for restoring after a
            // message. fastFadeOut is cloned once more, so doubling its SpeedRatio leaves
            // normalFadeOut untouched; a ratio of 1 becomes 2, halving the fade time.
            var normalFadeIn = App.MainWindow.OverlayFadeIn.Clone();
            var normalFadeOut = App.MainWindow.OverlayFadeOut.Clone();
            var fastFadeOut = normalFadeOut.Clone();

            fastFadeOut.SpeedRatio *= 2;

            var fileDialog = new System.Windows.Forms.OpenFileDialog
            {
                CheckFileExists = true,
                Multiselect = false,
                Filter = "Изображения|*.png;*.jpg;*.jpeg"
            };

            // Cancelling the file picker leaves everything unchanged.
            if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            if (!Helpers.IsValidImageFile(fileDialog.FileName))
            {
                // While this dialog is hidden to show the message, both overlay transitions use
                // the fast fade-out; afterwards this dialog is shown again and the normal
                // animations come back.
                App.MainWindow.OverlayFadeIn = fastFadeOut;
                App.MainWindow.OverlayFadeOut = fastFadeOut;

                await DialogManager.HideMetroDialogAsync(App.MainWindow, this);
                await DialogManager.ShowMessageAsync(App.MainWindow, "Ошибка!", "Выбранный файл не является изображением!", settings: new MetroDialogSettings
                {
                    AffirmativeButtonText = "Хорошо",
                    ColorScheme = MetroDialogColorScheme.Accented
                });

                await DialogManager.ShowMetroDialogAsync(App.MainWindow, this);

                App.MainWindow.OverlayFadeIn = normalFadeIn;
                App.MainWindow.OverlayFadeOut = normalFadeOut;

                return;
            }

            // Paths are compared as Uris, so a file already listed is rejected instead of added
            // twice. A null list counts as no match.
            if (App.AppearanceSettings.BackgroundImages?.FirstOrDefault(image => new Uri(image.Source) == new Uri(fileDialog.FileName)) == null)
            {
                // The list is created here when absent, so adding the first image works without a
                // prior list.
                if (App.AppearanceSettings.BackgroundImages == null) App.AppearanceSettings.BackgroundImages = new List<BackgroundImage>();
                App.AppearanceSettings.BackgroundImages.Add(new BackgroundImage { Source = fileDialog.FileName });
                // All three dependent properties are announced because the count may have just
                // passed zero or one.
                OnPropertyChanged(nameof(BackgroundImages));
                OnPropertyChanged(nameof(IsChangingOptionsAvailable));
                OnPropertyChanged(nameof(IsNavigationButtonsEnabled));
            }
            else
            {
                App.MainWindow.OverlayFadeIn = fastFadeOut;
                App.MainWindow.OverlayFadeOut = fastFadeOut;

                await DialogManager.HideMetroDialogAsync(App.MainWindow, this);
                await DialogManager.ShowMessageAsync(App.MainWindow, "Ошибка!", "Файл уже присутствует в списке!", settings: new MetroDialogSettings
                {
                    AffirmativeButtonText = "Хорошо",
                    ColorScheme = MetroDialogColorScheme.Accented
                });

                await DialogManager.ShowMetroDialogAsync(App.MainWindow, this);

                App.MainWindow.OverlayFadeIn = normalFadeIn;
                App.MainWindow.OverlayFadeOut = normalFadeOut;

            }
        }

        private void ButtonDeleteImage_OnClick(object sender, RoutedEventArgs e)
        {
            // Removes the entry whose Source matches the selected image; First throws when no
            // image is selected or no entry matches.
            App.AppearanceSettings.BackgroundImages
               .Remove(App.AppearanceSettings.BackgroundImages.First(image => new Uri(image.Source) == (SelectedImage.Source as BitmapImage)?.UriSource));

            // The count may fall to one or zero, which changes both enabled states.
            OnPropertyChanged(nameof(BackgroundImages));
            OnPropertyChanged(nameof(IsChangingOptionsAvailable));
            OnPropertyChanged(nameof(IsNavigationButtonsEnabled));
        }
    }
}
