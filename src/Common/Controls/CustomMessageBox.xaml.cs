/*
 * Modal dialog that shows a caption, wrapped message text, an optional clickable link and a chosen
 * set of buttons, and returns as a MessageBoxResult which one ended it. Show creates the dialog
 * owned by the application's main window and keeps it in a static set while ShowDialog blocks.
 * That set lets CloseAll close every open dialog, after first moving onto the UI thread if called
 * from elsewhere. Each button handler stores a result before setting DialogResult, which closes
 * the window. OnClosed then supplies Cancel for button sets that include cancel when the window is
 * closed any other way. OpenFileLocation opens Explorer at a file, folder or parent folder and
 * reports problems through this same dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SmartSearch.Plugin.Common.Resources;
using Size = System.Windows.Size;

namespace SmartSearch.Plugin.Common.Controls
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml,
    /// which is the alternative of Xceed.Wpf.Toolkit's MessageBox.
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        #region Public Methods

        /// <summary>
        /// Shows a message box that has a message, title bar caption, button, and link and returns a result.
        /// </summary>
        /// <param name="messageBoxText">A string that specifies the text to display.</param>
        /// <param name="caption">A string that specifies the title bar caption to display.</param>
        /// <param name="button">A CustomMessageBoxButton value that specifies the button or buttons to display.</param>
        /// <param name="linkName">A string that specifies the link name in message box.</param>
        /// <param name="onLinkClick">A link click handler.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption, CustomMessageBoxButton button, string linkName = null, Func<bool> onLinkClick = null)
        {
            // Null when there is no application or main window; the dialog then opens without an
            // owner.
            var ownerWindow = Application.Current?.MainWindow;
            var customMessageBox = new CustomMessageBox(messageBoxText, caption, button, linkName, onLinkClick)
            {
                Owner = ownerWindow,
            };
            // Added before ShowDialog blocks so CloseAll can reach it, and removed in the finally
            // block even if ShowDialog throws.
            s_openDialogs.Add(customMessageBox);
            try
            {
                customMessageBox.ShowDialog();
            }
            finally
            {
                s_openDialogs.Remove(customMessageBox);
            }
            // Set either by a button handler or by OnClosed before ShowDialog returned.
            return customMessageBox._result;
        }

        public static void CloseAll()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Off the UI thread, the method queues itself on the dispatcher and returns at once,
            // so the dialogs close after this call has returned.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(CloseAll));
                return;
            }

            // Iterates a copy, because closing a dialog leads to its removal from s_openDialogs in
            // the finally block of Show, which would break enumeration of the set itself.
            var dialogs = new System.Collections.Generic.List<CustomMessageBox>(s_openDialogs);
            foreach (var dialog in dialogs)
            {
                // A failure while closing one dialog is swallowed so the loop still reaches the
                // others.
                try
                {
                    dialog.Close();
                }
                catch
                {
                }
            }
        }


        public static void OpenFileLocation(string filePath)
        {
            try
            {
                // For a file, Explorer opens its folder with the file selected; the quotes keep
                // paths with spaces intact.
                if (System.IO.File.Exists(filePath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
                else if (System.IO.Directory.Exists(filePath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", filePath);
                }
                else
                {
                    // Neither the file nor the folder exists, so this falls back to the parent
                    // folder: e.g. after C:\logs\a.txt is deleted, C:\logs opens if it still
                    // exists.
                    string dir = System.IO.Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", dir);
                    }
                    else
                    {
                        CustomMessageBox.Show($"File or directory not found:\n{filePath}", "Error", CustomMessageBoxButton.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an invalid path passed to GetDirectoryName or a failed
                // process start, is shown in an error box instead of propagating.
                CustomMessageBox.Show($"Failed to open file location:\n{ex.Message}", "Error", CustomMessageBoxButton.OK);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Initializes a new instance of the CustomMessageBox class.
        /// </summary>
        /// <param name="messageBoxText">A string that specifies the text to display.</param>
        /// <param name="caption">A string that specifies the title bar caption to display.</param>
        /// <param name="button">A CustomMessageBoxButton value that specifies the button or buttons to display.</param>
        /// <param name="linkName">A string that specifies the link name in message box.</param>
        /// <param name="onLinkClick">A link click handler.</param>
        public CustomMessageBox(string messageBoxText, string caption, CustomMessageBoxButton button, string linkName, Func<bool> onLinkClick)
        {
            // Must run first, because it creates the named controls used below.
            InitializeComponent();
            _onLinkClick = onLinkClick;
            _messageBoxButton = button;
            Title = caption ?? string.Empty;
            // Turns literal backslash sequences in the text into real line breaks. The
            // backslash-r-backslash-n sequence is replaced before the single backslash-n; in the
            // other order, a stray backslash-r would remain in front of each break.
            m_messageTextBlock.Text = (messageBoxText ?? string.Empty).Replace(@"\r\n", Environment.NewLine).Replace(@"\n", Environment.NewLine);
            
            // A null or whitespace link name keeps the link collapsed, so onLinkClick never runs.
            if (!string.IsNullOrWhiteSpace(linkName))
            {
                m_linkTextBlock.Text = linkName;
                m_linkTextBlock.Visibility = Visibility.Visible;
            }
            
            ConfigureButtons(button);
            
            // Opens above other windows, then drops topmost whenever it loses activation, so it
            // does not stay above windows the user switches to.
            Topmost = true;
            this.Deactivated += (_, _) =>
            {
                Topmost = false;
            };
        }

        /// <summary>
        /// Occurs when the dialog is closed.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnClosed(EventArgs e)
        {
            // Button handlers set _result before closing, so only the title bar, CloseAll or the
            // link leave it None. For example, a YesCancel box closed that way returns Cancel,
            // while a YesNo box returns None.
            if (_result == MessageBoxResult.None)
            {
                _result = (_messageBoxButton == CustomMessageBoxButton.OKCancel || _messageBoxButton == CustomMessageBoxButton.DelCancel || _messageBoxButton == CustomMessageBoxButton.YesNoCancel || _messageBoxButton == CustomMessageBoxButton.YesCancel) ? MessageBoxResult.Cancel : MessageBoxResult.None;
            }
            base.OnClosed(e);
        }

        private void ConfigureButtons(CustomMessageBoxButton button)
        {
            m_cancelButton.Content = UIStrings.MessageBox.Button.Cancel;
            m_noButton.Content = UIStrings.MessageBox.Button.No;
            m_yesButton.Content = UIStrings.MessageBox.Button.Yes;
            m_okButton.Content = UIStrings.MessageBox.Button.OK;
            m_delButton.Content = UIStrings.MessageBox.Button.Del;

            // All buttons start collapsed in the XAML, so a value with no case here shows no
            // buttons, and the window can only be closed from its title bar.
            switch (button)
            {
                case CustomMessageBoxButton.OK:
                    ShowButton(m_okButton);
                    break;

                case CustomMessageBoxButton.OKCancel:
                    ShowButton(m_okButton);
                    ShowButton(m_cancelButton);
                    break;

                case CustomMessageBoxButton.DelCancel:
                    ShowButton(m_delButton);
                    ShowButton(m_cancelButton);
                    break;

                case CustomMessageBoxButton.YesNo:
                    ShowButton(m_yesButton);
                    ShowButton(m_noButton);
                    break;

                case CustomMessageBoxButton.YesCancel:
                    ShowButton(m_yesButton);
                    ShowButton(m_cancelButton);
                    break;

                case CustomMessageBoxButton.YesNoCancel:
                    ShowButton(m_yesButton);
                    ShowButton(m_noButton);
                    ShowButton(m_cancelButton);
                    break;
            }
        }

        private static void ShowButton(UIElement button)
        {
            button.Visibility = Visibility.Visible;
        }

        private void OnLinkClick(object sender, MouseButtonEventArgs e)
        {
            // If the handler returns true, the dialog closes with _result still None and OnClosed
            // decides the result; if it returns false, or there is no handler, the dialog stays
            // open.
            if (_onLinkClick?.Invoke() == true)
            {
                Close();
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Cancel;
            // Setting DialogResult on a window shown with ShowDialog closes it and ends the modal
            // wait in Show.
            DialogResult = false;
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Yes;
            DialogResult = true;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.OK;
            DialogResult = true;
        }

        private void OnDelClick(object sender, RoutedEventArgs e)
        {
            // Delete reports OK, so callers of a DelCancel box treat OK as confirmation.
            _result = MessageBoxResult.OK;
            DialogResult = true;
        }

        #endregion Private Methods

        #region Private Data Members

        private readonly Func<bool> _onLinkClick;
        private readonly CustomMessageBoxButton _messageBoxButton;
        private MessageBoxResult _result;
        /// <summary>
        /// Static and shared by all dialogs; CloseAll switches to the UI thread before reading it,
        /// and Show runs on that thread as WPF windows require.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<CustomMessageBox> s_openDialogs = new System.Collections.Generic.HashSet<CustomMessageBox>();

        #endregion Private Data Members
    }
}
