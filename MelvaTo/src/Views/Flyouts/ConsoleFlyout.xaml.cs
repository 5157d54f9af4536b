/*
 * Collects a timestamped, indentable log in a shared text buffer and shows it in the console
 * flyout. AppendLog adds two spaces per indent level, AppendLogUnindented adds the timestamp, and
 * AppendLogToConsole moves the call onto the UI thread before writing to the buffer and raising
 * PropertyChanged for ConsoleText. Indent and Unindent change the level used by later AppendLog
 * calls. Properties bound to the view control wrapping, auto-scroll and flyout width, and
 * GetGameLoggingLevel turns two flags into one level.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MelvaTo.Views.Flyouts
{
    public partial class ConsoleFlyout : INotifyPropertyChanged
    {
        /// <summary>
        /// Value returned by GetGameLoggingLevel.
        /// </summary>
        public enum GameLoggingLevel
        {
            NONE = 0,
            EXCEPTIONS_ONLY = 1,
            ALL = 2
        }

        /// <summary>
        /// Current indent depth: each level adds two spaces in AppendLog, and Indent and Unindent
        /// keep it within 0–255.
        /// </summary>
        private byte _level;

        public ConsoleFlyout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read by ConsoleText_OnTextChanged each time the text changes, so turning it off stops
        /// auto-scrolling from the next change.
        /// </summary>
        public bool ScrollToEnd
        {
            get => _scrollToEnd;
            set
            {
                _scrollToEnd = value;
                OnPropertyChanged();
            }
        }

        private bool _scrollToEnd { get; set; } = true;

        public TextWrapping TextWrapping => _textWrapping;

        private TextWrapping _textWrapping { get; set; } = TextWrapping.Wrap;

        public ScrollBarVisibility ScrollBarVisibility => _scrollBarVisibility;

        /// <summary>
        /// Wrapping and the horizontal scroll bar are set together: wrapped text needs no
        /// horizontal scrolling, and unwrapped text gets a visible bar.
        /// </summary>
        public bool WrapText
        {
            get => _wrapText;
            set
            {
                _wrapText = value;
                _textWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
                _scrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Visible;
                OnPropertyChanged("TextWrapping");
                OnPropertyChanged("ScrollBarVisibility");
            }
        }

        private bool _wrapText { get; set; } = true;

        /// <summary>
        /// The default value of this enum is Disabled, which fits the wrapped default of _wrapText.
        /// </summary>
        private ScrollBarVisibility _scrollBarVisibility { get; set; }

        public bool GameLoggingAllThreads { get; set; }

        /// <summary>
        /// Raises no PropertyChanged. It is read when GetGameLoggingLevel is called.
        /// </summary>
        public bool GameLogging
        {
            get => _gameLogging;
            set => _gameLogging = value;
        }

        private bool _gameLogging { get; set; }

        /// <summary>
        /// Returns early when the value is unchanged. Otherwise the flyout is closed, its width is
        /// switched between stretched and a fixed 500, and it is reopened.
        /// </summary>
        public bool StretchEnabled
        {
            get => _stretchEnabled;
            set
            {
                if (value == _stretchEnabled)
                {
                    return;
                }

                _stretchEnabled = value;
                IsOpen = false;
                if (value)
                {
                    // Stretch
                    this.SetValue(WidthProperty, DependencyProperty.UnsetValue);
                    HorizontalContentAlignment = HorizontalAlignment.Stretch;
                }
                else
                {
                    // Unstretch
                    this.SetValue(HorizontalContentAlignmentProperty, DependencyProperty.UnsetValue);
                    Width = 500;
                }
                IsOpen = true;
                AreAnimationsEnabled = true;
            }
        }

        private bool _stretchEnabled { get; set; }

        private readonly StringBuilder _consoleText = new StringBuilder();
        public string ConsoleText => _consoleText.ToString();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// At level 2 the text "Loading" becomes "    Loading", with four spaces, before the
        /// timestamp is added.
        /// </summary>
        public void AppendLog(string text = "")
        {
            AppendLogUnindented(new string(' ', _level * 2) + text);
        }

        public void AppendLogUnindented(string text = "")
        {
            // "HH" is the 24-hour clock, so 13:05:07 prints as 13:05:07.xxxx.
            AppendLogToConsole($"[{DateTime.Now:HH:mm:ss.ffff}] {text}");
        }

        private void AppendLogToConsole(string log)
        {
            // Calls from other threads run this method again, synchronously, on the UI thread, so
            // the StringBuilder and PropertyChanged are only touched there.
            if (Dispatcher != null && !Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => { AppendLogToConsole(log); });
                return;
            }

            // The newline is added only before entries after the first. A buffer holding only
            // whitespace counts as empty.
            _consoleText.Append((string.IsNullOrWhiteSpace(ConsoleText) ? string.Empty : Environment.NewLine) + log);
            OnPropertyChanged("ConsoleText");
        }

        /// <summary>
        /// Stops at 255 so the byte never wraps around to 0.
        /// </summary>
        public void Indent()
        {
            if (_level != byte.MaxValue)
            {
                _level++;
            }
        }

        public void Unindent()
        {
            if (_level != 0)
            {
                _level--;
            }
        }

        /// <summary>
        /// With GameLogging off the result is NONE, whatever GameLoggingAllThreads holds. With it
        /// on, the all-threads flag picks ALL over EXCEPTIONS_ONLY.
        /// </summary>
        public GameLoggingLevel GetGameLoggingLevel()
        {
            if (!GameLogging)
            {
                return GameLoggingLevel.NONE;
            }

            if (!GameLoggingAllThreads)
            {
                return GameLoggingLevel.EXCEPTIONS_ONLY;
            }

            return GameLoggingLevel.ALL;
        }

        /// <summary>
        /// Empties the buffer and notifies the binding. Indentation is kept.
        /// </summary>
        private void ClearConsole_OnClicked(object sender, RoutedEventArgs e)
        {
            _consoleText.Clear();
            OnPropertyChanged("ConsoleText");
        }

        private void Copy_OnClicked(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(_consoleText.ToString());
        }

        /// <summary>
        /// The sender is cast to TextBox, so this handler must only be attached to a TextBox.
        /// </summary>
        private void ConsoleText_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (ScrollToEnd)
            {
                ((TextBox) sender).ScrollToEnd();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
