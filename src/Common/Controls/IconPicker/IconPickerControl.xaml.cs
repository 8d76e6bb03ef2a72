/*
 * Shows a category list and an icon grid for one category at a time, and highlights the icon named
 * by SelectedIconName. Any change to SelectedIconName, whether from a binding or from code, runs
 * ApplySelection, which switches to the icon's category if needed and then highlights the icon.
 * Loaded runs ApplySelection once more. Clicking a category cell only swaps the grid, while
 * clicking an icon cell sets SelectedIconName and raises IconPicked with that name. The items
 * carry a change-notifying Background, so highlights update without rebuilding the lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SmartSearch.Plugin.Common.Resources;

namespace SmartSearch.Plugin.Common.Controls.IconPicker
{
    public partial class IconPickerControl : UserControl
    {
        /// <summary>
        /// The property binds two-way by default, so a picked icon flows back to the bound source.
        /// </summary>
        public static readonly DependencyProperty SelectedIconNameProperty =
            DependencyProperty.Register(
                nameof(SelectedIconName),
                typeof(string),
                typeof(IconPickerControl),
                new FrameworkPropertyMetadata(
                    default(string),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedIconNameChanged));

        public string SelectedIconName
        {
            get => (string)GetValue(SelectedIconNameProperty);
            set => SetValue(SelectedIconNameProperty, value);
        }

        public event EventHandler<string> IconPicked;

        private readonly ObservableCollection<CategoryItem> _categories = new ObservableCollection<CategoryItem>();
        private readonly ObservableCollection<IconItem> _currentIcons = new ObservableCollection<IconItem>();
        private string _currentCategory;

        public IconPickerControl()
        {
            InitializeComponent();
            // Adds the vertical scroll bar width to a 252-unit content width. IconPickerPopup
            // reads this fixed size to build its frame.
            Width = 252d + SystemParameters.VerticalScrollBarWidth;
            Height = 168d;

            foreach (string category in IconCatalog.Categories)
            {
                _categories.Add(new CategoryItem
                {
                    Name = category,
                    Image = GlobalImage.GetIcon32(category),
                    Background = ColorBrush.GrayAreaBrush
                });
            }

            CategoryList.ItemsSource = _categories;
            IconGrid.ItemsSource = _currentIcons;

            Loaded += (_, _) => ApplySelection(SelectedIconName);
        }

        private static void OnSelectedIconNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((IconPickerControl)d).ApplySelection((string)e.NewValue);
        }

        private void ApplySelection(string iconPath)
        {
            // A null or unknown name falls back to the first category. The grid is rebuilt only
            // when the category actually changes.
            string category = IconCatalog.FindCategory(iconPath) ?? IconCatalog.Categories[0];
            if (category != _currentCategory)
            {
                LoadCategory(category);
            }

            HighlightIcon(iconPath);
        }

        private void LoadCategory(string category)
        {
            _currentCategory = category;

            // The active category gets the dark background and every other category gets the gray
            // one.
            foreach (var cat in _categories)
            {
                cat.Background = cat.Name == category
                    ? ColorBrush.BlackAreaBrush
                    : ColorBrush.GrayAreaBrush;
            }

            // The grid is cleared and refilled from the category's group, so every IconItem is new
            // and unhighlighted until HighlightIcon runs.
            _currentIcons.Clear();
            foreach (string iconName in IconCatalog.Groups[category])
            {
                _currentIcons.Add(new IconItem
                {
                    Name = iconName,
                    Image = GlobalImage.GetIcon32(iconName),
                    Background = Brushes.Transparent
                });
            }
        }

        // Only pings changed items
        private void HighlightIcon(string iconPath)
        {
            foreach (var icon in _currentIcons)
            {
                // A name that belongs to another category matches nothing here, which leaves the
                // whole grid unhighlighted.
                icon.Background = icon.Name == iconPath
                    ? ColorBrush.BlueBrush
                    : Brushes.Transparent;
            }
        }

        private void CategoryCell_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked Border's Tag carries the category name. Clicking the current category
            // again does nothing.
            if (sender is Border cell && cell.Tag is string category && category != _currentCategory)
            {
                LoadCategory(category);
                // Highlights again so the selected icon shows if it lives in the category just
                // displayed.
                HighlightIcon(SelectedIconName);
            }
        }

        private void IconCell_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border cell && cell.Tag is string iconName)
            {
                // Setting the property runs ApplySelection through the change callback before
                // IconPicked is raised. IconPicked still fires when the same icon is clicked
                // again, even though no property change occurs then.
                SelectedIconName = iconName;
                IconPicked?.Invoke(this, iconName);
            }
        }

        private sealed class CategoryItem : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public BitmapImage Image { get; set; }

            private Brush _background;
            public Brush Background
            {
                get => _background;
                set
                {
                    // The comparison is by reference, so assigning the same brush instance raises
                    // nothing.
                    if (_background == value) 
                        return;         

                    _background = value;
                    OnPropertyChanged(nameof(Background));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private sealed class IconItem : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public BitmapImage Image { get; set; }

            private Brush _background;
            public Brush Background
            {
                get => _background;
                set
                {
                    if (_background == value) 
                        return;         

                    _background = value;
                    OnPropertyChanged(nameof(Background));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
