// Stand-in for MahApps.Metro's controls (MahApps.Metro is not served by any registry):
// MetroWindow with its dialog overlay, Flyout, ProgressRing and FlipView in plain WPF.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MahApps.Metro.Controls.Dialogs;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls.Dialogs")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    ///     Окно, которое показывает диалоги поверх своего содержимого, затемняя его.
    /// </summary>
    public class MetroWindow : Window
    {
        private readonly Rectangle _overlay = new Rectangle {Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0))};
        private Grid _host;

        public MetroWindow()
        {
            ThemeManager.ApplyDefaultTheme();
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");
        }

        public Storyboard OverlayFadeIn { get; set; } = CreateFade(0, 1);

        public Storyboard OverlayFadeOut { get; set; } = CreateFade(1, 0);

        private static Storyboard CreateFade(double from, double to)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(0.2));
            Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            return storyboard;
        }

        internal async Task ShowDialogAsync(BaseMetroDialog dialog)
        {
            if (!IsLoaded)
            {
                var loaded = new TaskCompletionSource<bool>();
                Loaded += (sender, args) => loaded.TrySetResult(true);
                await loaded.Task;
            }

            // On the first dialog this stub wraps the window's existing Content in a new Grid, so
            // Content is no longer the original element afterwards. MahApps instead shows dialogs
            // in a dedicated container inside the MetroWindow template.
            if (_host == null)
            {
                var content = Content as UIElement;
                Content = _host = new Grid();
                if (content != null)
                {
                    _host.Children.Add(content);
                }
            }

            if (!_host.Children.Contains(_overlay))
            {
                _host.Children.Add(_overlay);
            }

            OverlayFadeIn.Begin(_overlay);
            dialog.VerticalAlignment = VerticalAlignment.Center;
            _host.Children.Add(dialog);
        }

        /// <summary>
        /// This stub returns a completed task at once, before the overlay fade-out has finished.
        /// MahApps' HideMetroDialogAsync awaits the dialog's closing and the overlay's hide before
        /// completing.
        /// </summary>
        internal Task HideDialogAsync(BaseMetroDialog dialog)
        {
            if (_host == null || !_host.Children.Contains(dialog))
            {
                return Task.CompletedTask;
            }

            _host.Children.Remove(dialog);
            if (!_host.Children.OfType<BaseMetroDialog>().Any())
            {
                var fadeOut = OverlayFadeOut.Clone();
                fadeOut.Completed += (sender, args) =>
                {
                    if (!_host.Children.OfType<BaseMetroDialog>().Any())
                    {
                        _host.Children.Remove(_overlay);
                    }
                };
                fadeOut.Begin(_overlay);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    ///     Шаблон панелей и диалогов заменителя: фон элемента, заголовок сверху (у панелей с кнопкой
    ///     закрытия), содержимое под ним. Элементы задают его своим значением, потому что стиль темы
    ///     Windows перекрывает значение по умолчанию.
    /// </summary>
    internal static class TitledTemplate
    {
        internal static ControlTemplate Create(Type owner, string titlePath, RoutedEventHandler close = null)
        {
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(TextBlock.FontSizeProperty, 24d);
            title.SetBinding(TextBlock.TextProperty, new Binding(titlePath) {RelativeSource = RelativeSource.TemplatedParent});
            var header = new FrameworkElementFactory(typeof(DockPanel));
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            if (close != null)
            {
                var button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(DockPanel.DockProperty, Dock.Right);
                button.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                button.SetValue(ContentControl.ContentProperty, "✕");
                button.SetValue(FrameworkElement.ToolTipProperty, "Закрыть");
                button.SetValue(FrameworkElement.WidthProperty, 30d);
                button.AddHandler(ButtonBase.ClickEvent, close);
                header.AppendChild(button);
            }

            header.AppendChild(title);
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.SetValue(FrameworkElement.MarginProperty, new Thickness(10));
            panel.AppendChild(header);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.AppendChild(panel);
            return new ControlTemplate(owner) {VisualTree = border};
        }
    }

    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    ///     Выдвижная панель: видна, пока IsOpen, и прижата к краю Position.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen),
            typeof(bool), typeof(Flyout), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Flyout) d).Visibility = (bool) e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position),
            typeof(Position), typeof(Flyout), new PropertyMetadata(Position.Left, (d, e) => ((Flyout) d).Dock()));

        public static readonly DependencyProperty AreAnimationsEnabledProperty =
            DependencyProperty.Register(nameof(AreAnimationsEnabled), typeof(bool), typeof(Flyout), new PropertyMetadata(false));

        /// <summary>
        ///     Кнопка закрытия в заголовке закрывает панель, как отмена.
        /// </summary>
        private static readonly ControlTemplate _template = TitledTemplate.Create(typeof(Flyout), nameof(Header),
            (sender, args) => ((Flyout) ((FrameworkElement) sender).TemplatedParent).IsOpen = false);

        static Flyout()
        {
            HorizontalContentAlignmentProperty.OverrideMetadata(typeof(Flyout),
                new FrameworkPropertyMetadata(HorizontalAlignment.Left, (d, e) => ((Flyout) d).Dock()));
        }

        public Flyout()
        {
            Template = _template;
            Visibility = Visibility.Collapsed;
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            Dock();
        }

        public bool IsOpen
        {
            get => (bool) GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Position Position
        {
            get => (Position) GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        /// <summary>
        ///     Панель заменителя появляется сразу, без анимации.
        /// </summary>
        public bool AreAnimationsEnabled
        {
            get => (bool) GetValue(AreAnimationsEnabledProperty);
            set => SetValue(AreAnimationsEnabledProperty, value);
        }

        /// <summary>
        ///     Прижимает панель к краю Position; с HorizontalContentAlignment Stretch панель
        ///     растягивается на всю ширину.
        /// </summary>
        private void Dock()
        {
            var isVertical = Position == Position.Left || Position == Position.Right;
            HorizontalAlignment = HorizontalContentAlignment == HorizontalAlignment.Stretch ? HorizontalAlignment.Stretch
                : Position == Position.Left ? HorizontalAlignment.Left
                : Position == Position.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            VerticalAlignment = isVertical ? VerticalAlignment.Stretch
                : Position == Position.Top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        }
    }

    /// <summary>
    ///     Индикатор занятости: бесконечная полоса, видимая, пока IsActive.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive),
            typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, e) => ((ProgressRing) d).Visibility = (bool) e.NewValue ? Visibility.Visible : Visibility.Hidden));

        public ProgressRing()
        {
            IsIndeterminate = true;
            Visibility = Visibility.Hidden;
        }

        public bool IsActive
        {
            get => (bool) GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }

    /// <summary>
    ///     Перелистываемый список. Заменитель показывает элементы в ряд; без навигации полоса
    ///     прокрутки скрыта, как у настоящего скрыты кнопки перелистывания.
    /// </summary>
    public class FlipView : ListBox
    {
        public static readonly DependencyProperty IsNavigationEnabledProperty = DependencyProperty.Register(
            nameof(IsNavigationEnabled), typeof(bool), typeof(FlipView), new PropertyMetadata(true,
                (d, e) => ScrollViewer.SetHorizontalScrollBarVisibility(d,
                    (bool) e.NewValue ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden)));

        public FlipView()
        {
            var panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }

        public bool IsNavigationEnabled
        {
            get => (bool) GetValue(IsNavigationEnabledProperty);
            set => SetValue(IsNavigationEnabledProperty, value);
        }
    }
}
