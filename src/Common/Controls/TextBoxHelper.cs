/*
 * Attached Watermark: a grey hint drawn in an empty TextBox or PasswordBox. On a PasswordRevealBox
 * it is handed to the box's inner fields. The hint is painted as the box's background while the
 * box is empty; the background is cleared again as soon as there is text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SmartSearch.Plugin.Common.Controls
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper),
                new PropertyMetadata(null, OnWatermarkChanged));

        public static string GetWatermark(DependencyObject obj) => (string)obj.GetValue(WatermarkProperty);

        public static void SetWatermark(DependencyObject obj, string value) => obj.SetValue(WatermarkProperty, value);

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch (d)
            {
                case TextBox textBox:
                    // Removed first so that setting the watermark again does not hook twice.
                    textBox.TextChanged -= OnTextChanged;
                    textBox.TextChanged += OnTextChanged;
                    Update(textBox, textBox.Text);
                    break;
                case PasswordBox passwordBox:
                    passwordBox.PasswordChanged -= OnPasswordChanged;
                    passwordBox.PasswordChanged += OnPasswordChanged;
                    Update(passwordBox, passwordBox.Password);
                    break;
                case PasswordRevealBox revealBox:
                    revealBox.SetWatermark((string)e.NewValue);
                    break;
            }
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            Update(textBox, textBox.Text);
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            Update(passwordBox, passwordBox.Password);
        }

        private static void Update(Control box, string text)
        {
            var watermark = GetWatermark(box);
            if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(watermark))
            {
                box.Background = new VisualBrush(new TextBlock
                {
                    Text = watermark,
                    Foreground = ColorBrush.GrayBrush,
                    Margin = new Thickness(4, 0, 0, 0),
                })
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center,
                };
            }
            else
            {
                box.ClearValue(Control.BackgroundProperty);
            }
        }
    }
}
