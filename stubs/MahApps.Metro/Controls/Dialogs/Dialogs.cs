// Stand-in for MahApps.Metro's dialogs (MahApps.Metro is not served by any registry): dialogs
// shown inside a MetroWindow, and the message dialog with one or two buttons under a message
// that scrolls when the window is too small for it.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    ///     Диалог внутри окна: заголовок над содержимым.
    /// </summary>
    public class BaseMetroDialog : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(BaseMetroDialog));

        private static readonly ControlTemplate _template = TitledTemplate.Create(typeof(BaseMetroDialog), nameof(Title));

        public BaseMetroDialog()
        {
            Template = _template;
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        }

        public string Title
        {
            get => (string) GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public enum MetroDialogColorScheme
    {
        Theme,
        Accented
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        /// <summary>
        /// MahApps uses "Cancel" as the default here; this stub uses the Russian "Отмена".
        /// </summary>
        public string NegativeButtonText { get; set; } = "Отмена";

        /// <summary>
        ///     Accented окрашивает диалог в цвет акцента.
        /// </summary>
        public MetroDialogColorScheme ColorScheme { get; set; } = MetroDialogColorScheme.Theme;
    }

    public static class DialogManager
    {
        /// <summary>
        /// In this stub this is a plain static method that ignores settings and only calls
        /// window.ShowDialogAsync; in MahApps it is an extension method on MetroWindow.
        /// </summary>
        public static Task ShowMetroDialogAsync(MetroWindow window, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            return window.ShowDialogAsync(dialog);
        }

        public static Task HideMetroDialogAsync(MetroWindow window, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            return window.HideDialogAsync(dialog);
        }

        /// <summary>
        ///     Показывает сообщение и ждёт, какую кнопку нажмут.
        /// </summary>
        public static async Task<MessageDialogResult> ShowMessageAsync(MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            var result = new TaskCompletionSource<MessageDialogResult>();
            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right};
            DockPanel.SetDock(buttons, Dock.Bottom);

            // Кнопки всегда внизу диалога, а сообщение занимает оставшееся место и прокручивается,
            // если не помещается в окно.
            var panel = new DockPanel();
            panel.Children.Add(buttons);
            panel.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new TextBlock {Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10)}
            });
            var dialog = new BaseMetroDialog {Title = title, Content = panel};
            if (settings.ColorScheme == MetroDialogColorScheme.Accented)
            {
                dialog.SetResourceReference(Control.BackgroundProperty, "AccentColorBrush");
            }

            void AddButton(string text, MessageDialogResult value)
            {
                var button = new Button {Content = text, MinWidth = 80, Margin = new Thickness(5, 0, 0, 10)};
                button.Click += (sender, args) => result.TrySetResult(value);
                buttons.Children.Add(button);
            }

            AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
            if (style == MessageDialogStyle.AffirmativeAndNegative)
            {
                AddButton(settings.NegativeButtonText, MessageDialogResult.Negative);
            }

            await window.ShowDialogAsync(dialog);
            var answer = await result.Task;
            await window.HideDialogAsync(dialog);
            return answer;
        }
    }
}
