/*
 * Label whose tooltip opens on click as well as on hover, and closes when the mouse leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSearch.Plugin.Common.Controls
{

    public class InfoHint : Label
    {
        public InfoHint()
        {
            // Hovering shows the tooltip after one second and keeps it open for up to sixty
            // seconds.
            ToolTipService.SetInitialShowDelay(this, 1000);
            ToolTipService.SetShowDuration(this, 60000);

            MouseLeftButtonDown += OnClicked;
            MouseLeave += OnMouseLeave;
            
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
        }

        private void OnClicked(object sender, MouseButtonEventArgs e)
        {
            if (ToolTip == null)
            {
                return;
            }
            // Plain content such as a string is wrapped in a ToolTip aimed at this label so that
            // IsOpen can be set. The wrapper replaces the original value, so later clicks reuse
            // it.
            if (ToolTip is not ToolTip toolTip)
            {
                toolTip = new ToolTip()
                {
                    Content = ToolTip,
                    PlacementTarget = this
                };
                ToolTip = toolTip;
            }
            else if (toolTip.PlacementTarget == null)
            {
                toolTip.PlacementTarget = this;
            }

            toolTip.IsOpen = true;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Only a ToolTip object is closed here; content not yet wrapped is left to
            // ToolTipService.
            if (ToolTip is ToolTip toolTip && toolTip.IsOpen)
            {
                toolTip.IsOpen = false;
            }
        }
    }
}
