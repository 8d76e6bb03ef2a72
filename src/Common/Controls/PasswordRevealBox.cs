/*
 * Password field with an eye button that shows the password as plain text and hides it again. The
 * PasswordBox holds the value; the plain TextBox mirrors it, and typing in either updates the other.
 * PasswordChanged is raised once for every change, whichever field it came from.
 */
using System.Windows;
using System.Windows.Controls;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Common.Controls
{
    public class PasswordRevealBox : UserControl
    {
        public event RoutedEventHandler PasswordChanged;

        private readonly PasswordBox m_passwordBox;
        private readonly TextBox m_textBox;
        private readonly Image m_eyeImage;
        private bool m_revealed;
        private bool m_syncing;

        public PasswordRevealBox()
        {
            m_passwordBox = new PasswordBox { VerticalContentAlignment = VerticalAlignment.Center };
            m_textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            m_passwordBox.PasswordChanged += OnInnerPasswordChanged;
            m_textBox.TextChanged += OnInnerTextChanged;

            m_eyeImage = new Image { Width = 16, Height = 16 };
            var eyeBtn = new Button { Content = m_eyeImage, MinWidth = 24, Margin = new Thickness(2, 0, 0, 0) };
            eyeBtn.Click += OnEyeClick;

            var fields = new Grid();
            fields.Children.Add(m_passwordBox);
            fields.Children.Add(m_textBox);
            var panel = new DockPanel();
            DockPanel.SetDock(eyeBtn, Dock.Right);
            panel.Children.Add(eyeBtn);
            panel.Children.Add(fields);
            Content = panel;

            UpdateReveal();
        }

        public string Password
        {
            get => m_passwordBox.Password;
            set => m_passwordBox.Password = value;
        }

        /// <summary>Called by TextBoxHelper when a watermark is attached to this box.</summary>
        internal void SetWatermark(string watermark)
        {
            TextBoxHelper.SetWatermark(m_passwordBox, watermark);
            TextBoxHelper.SetWatermark(m_textBox, watermark);
        }

        private void OnInnerPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!m_syncing)
            {
                m_syncing = true;
                m_textBox.Text = m_passwordBox.Password;
                m_syncing = false;
            }
            PasswordChanged?.Invoke(this, e);
        }

        private void OnInnerTextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_syncing)
            {
                return;
            }
            // Setting Password raises OnInnerPasswordChanged, which then reports the change.
            m_syncing = true;
            m_passwordBox.Password = m_textBox.Text;
            m_syncing = false;
        }

        private void OnEyeClick(object sender, RoutedEventArgs e)
        {
            m_revealed = !m_revealed;
            UpdateReveal();
        }

        private void UpdateReveal()
        {
            m_passwordBox.Visibility = m_revealed ? Visibility.Collapsed : Visibility.Visible;
            m_textBox.Visibility = m_revealed ? Visibility.Visible : Visibility.Collapsed;
            m_eyeImage.Source = m_revealed ? GlobalImage.EyeOpen : GlobalImage.EyeClose;
        }
    }
}
