using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSearch.Plugin.Common.Controls.CheckedComboBox
{
	public partial class CheckedComboBoxView : UserControl
	{
		/// <summary>
		/// Identifies the <see cref="AllowItemCheck"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty AllowItemCheckProperty =
			DependencyProperty.Register("AllowItemCheck", typeof(bool), typeof(CheckedComboBoxView), new PropertyMetadata(true));

		/// <summary>
		/// Gets or sets a value indicating whether allow item check.
		/// </summary>
		public bool AllowItemCheck
		{
			get { return (bool)this.GetValue(AllowItemCheckProperty); }
			set { this.SetValue(AllowItemCheckProperty, value); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CheckedComboBoxView"/> class.
		/// </summary>
		public CheckedComboBoxView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Allows the user to search with a keyboard.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void ComboBox_OnDropDownOpened(object sender, EventArgs e)
		{
			if (!(sender is ComboBox comboBox)) return;

			comboBox.IsTextSearchEnabled = true;
			// This clears any selection so that no entry shows as selected when the list opens.
			comboBox.SelectedItem = null;
		}

		/// <summary>
		/// Handles the OnSelectionChanged event of the ComboBox control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
		private void ComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!(sender is ComboBox comboBox)) return;

			// The entries are ticked rather than selected, so a selection is cleared at once. The
			// null check stops the clearing from running again when it raises this event a second
			// time.
			if (comboBox.SelectedItem != null) comboBox.SelectedItem = null;
		}

		/// <summary>
		/// Ends the keyboard search and notifies the view model.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void ComboBox_OnDropDownClosed(object sender, EventArgs e)
		{
			if (!(sender is ComboBox comboBox)) return;

			comboBox.IsTextSearchEnabled = false;
			comboBox.SelectedItem = null;

			// The view model is told only when the data context implements the interface;
			// otherwise the close goes unreported.
			if (DataContext is ICheckedComboBoxViewModel viewModel) viewModel.DropDownClosed();
		}

		/// <summary>
		/// Raises an event on the parent if the combobox is not open.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="MouseWheelEventArgs"/> instance containing the event data.</param>
		private void ComboBox_OnComboboxMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (!(sender is ComboBox comboBox)) return;

			// While the drop-down is open, the wheel scrolls the item list itself.
			if (comboBox.IsDropDownOpen) return;

			// Marking it handled stops the closed combo box from using the wheel to change its
			// selection.
			e.Handled = true;

			// The event is re-raised on the parent so an enclosing scroll viewer scrolls the page
			// while the list is closed. Source stays the combo box.
			var comboBoxParent = comboBox.Parent as UIElement;

			comboBoxParent?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
			{
				RoutedEvent = MouseWheelEvent,
				Source      = sender
			});
		}

		/// <summary>
		/// Updates the text width when the display grid is resized.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs"/> instance containing the event data.</param>
		private void DisplayGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateMainTextWidth();
		}

		/// <summary>
		/// Sets the maximum width of the main text block
		/// </summary>
		private void UpdateMainTextWidth()
		{
			// Size changes can fire before the named parts are connected.
			if (m_displayGrid == null || m_mainTextBlock == null || m_suffixTextBlock == null) return;

			// Keeps the main text from pushing the suffix out of view; the spare pixel gives some
			// slack. For example, a 200-wide grid with a 40-wide suffix caps the main text at 159.
			// Max keeps the width at zero or above when the suffix is wider than the grid.
			m_mainTextBlock.MaxWidth = Math.Max(0, m_displayGrid.ActualWidth - m_suffixTextBlock.ActualWidth - 1);
		}
	}
}
