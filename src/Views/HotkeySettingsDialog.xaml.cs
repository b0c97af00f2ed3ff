/*
 * Dialog that captures a new Ctrl+Alt+letter hotkey. PreviewKeyDown swallows every key in the
 * input box and checks the live Ctrl and Alt state. On a letter, it builds the text into
 * _newHotkey and passes it to ValidateHotkey, which enables OK; any other non-modifier key shows a
 * prompt for one second. OK copies _newHotkey to NewHotkey and sets IsConfirmed and DialogResult,
 * which callers read after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FrameTuning.Views
{
    public partial class HotkeySettingsDialog : Window
    {
        /// <summary>
        /// Gates the OK button: set true only by ValidateHotkey, and reset by every invalid key
        /// press.
        /// </summary>
        private bool _isValidHotkey = false;

        public string CurrentHotkey { get; set; }
        public string NewHotkey { get; private set; }
        public bool IsConfirmed { get; private set; } = false;

        public HotkeySettingsDialog(string currentHotkey)
        {
            InitializeComponent();
            CurrentHotkey = currentHotkey;
            CurrentHotkeyTextBox.Text = currentHotkey;
            
            // 窗口加载完成后自动聚焦到输入框
            this.Loaded += (s, e) => NewHotkeyTextBox.Focus();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is allowed only on a window opened with ShowDialog; otherwise
            // WPF throws.
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Second guard besides the disabled button: nothing is returned unless the last key
            // press produced a valid combination.
            if (_isValidHotkey)
            {
                NewHotkey = _newHotkey;
                IsConfirmed = true;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Holds the last valid combination, or empty if none has been captured. Invalid presses do
        /// not clear it, and the reset timer reads it to decide whether to restore the placeholder.
        /// </summary>
        private string _newHotkey = "";

        private void NewHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops the TextBox from inserting typed characters, so the
            // box only shows text set by this code.
            e.Handled = true;
            
            // 检查修饰键状态
            bool ctrlPressed = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool altPressed = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            
            // 获取按键（考虑 Alt 组合键情况）
            var key = e.Key;
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so an Alt
            // press itself arrives as Key.System with SystemKey LeftAlt or RightAlt.
            if (key == Key.System)
            {
                key = e.SystemKey;
            }
            // 单独的修饰键不算无效按键，等待后面的字母键
            bool isModifierKey = key == Key.LeftCtrl || key == Key.RightCtrl || 
                key == Key.LeftAlt || key == Key.RightAlt;

            // 必须同时按下 Ctrl 和 Alt
            if (ctrlPressed && altPressed)
            {
                // 只允许英文字母键
                if (IsValidLetterKey(key))
                {
                    // Example: Ctrl+Alt+C gives Key.C, GetLetterFromKey returns 'C', and the text
                    // becomes Ctrl+Alt+C.
                    char letter = GetLetterFromKey(key);
                    _newHotkey = $"Ctrl+Alt+{letter}";
                    NewHotkeyTextBox.Text = _newHotkey;
                    NewHotkeyTextBox.Foreground = new SolidColorBrush(Colors.White); // 白色正常文字
                    ValidateHotkey(_newHotkey);
                }
                else if (!isModifierKey)
                {
                    ShowInvalidKeyMessage();
                }
            }
            else
            {
                // 如果没有同时按下 Ctrl 和 Alt，显示提示（排除单独的修饰键）
                if (!isModifierKey)
                {
                    // Only Ctrl and Alt count as modifiers here, so any other key pressed without
                    // both of them, Shift alone included, shows the prompt.
                    ShowInvalidKeyMessage();
                }
            }
        }

        private void NewHotkeyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Key.A through Key.Z are consecutive enum values, so this range check admits exactly the
        /// 26 letters.
        /// </summary>
        private bool IsValidLetterKey(Key key)
        {
            // 只允许 A-Z 字母键
            return key >= Key.A && key <= Key.Z;
        }

        private char GetLetterFromKey(Key key)
        {
            // The offset from Key.A maps onto the ASCII letters, e.g. Key.D - Key.A = 3 and 'A' +
            // 3 = 'D'.
            return (char)('A' + (key - Key.A));
        }

        private void ValidateHotkey(string hotkey)
        {
            // "Ctrl+Alt+" is 9 characters, so a valid string is exactly 10 long with the letter at
            // index 9. Strings built by PreviewKeyDown always pass.
            if (hotkey.StartsWith("Ctrl+Alt+") && hotkey.Length == 10)
            {
                char letter = hotkey[9];
                if (letter >= 'A' && letter <= 'Z')
                {
                    // 有效快捷键
                    _isValidHotkey = true;
                    OkButton.IsEnabled = true;
                    ValidationMessage.Text = "✓ 快捷键有效";
                    ValidationMessage.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    return;
                }
            }
            
            // 无效快捷键
            _isValidHotkey = false;
            OkButton.IsEnabled = false;
            ValidationMessage.Text = "快捷键必须是 Ctrl+Alt+一个英文字母（A-Z）";
            ValidationMessage.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
        }

        private void ShowInvalidKeyMessage()
        {
            NewHotkeyTextBox.Text = "请按 Ctrl+Alt+字母键";
            NewHotkeyTextBox.Foreground = new SolidColorBrush(Color.FromRgb(255, 87, 34)); // 红色错误提示
            _isValidHotkey = false;
            OkButton.IsEnabled = false;
            ValidationMessage.Text = "快捷键必须是 Ctrl+Alt+一个英文字母（A-Z）";
            ValidationMessage.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            
            // 1秒后恢复原始状态
            var timer = new DispatcherTimer();
            // Each invalid press starts its own timer, which stops itself on the first tick. After
            // a second, the placeholder returns only if no combination was ever captured;
            // otherwise the prompt text stays and OK stays disabled until the next valid press.
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (string.IsNullOrEmpty(_newHotkey))
                {
                    NewHotkeyTextBox.Text = "按下快捷键...";
                    NewHotkeyTextBox.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
                }
            };
            timer.Start();
        }
    }
}
