/*
 * Backs a combo box of checkable entries by wrapping each source object of type T in a
 * CheckedComboBoxItem. When a wrapper's IsSelected changes, the view model refreshes its two
 * summary texts and raises SelectedItemsChange. Assigning ItemsSource rebuilds the wrappers with
 * every entry unselected, so SelectedItems must be assigned after it to take effect.
 * DisplayMemberFunc is handed to each wrapper to produce its display name. DropDownClosed raises
 * SelectedItemsChangeCompleted, which gives listeners a single signal once checking is over.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SmartSearch.Plugin.Common.Controls.CheckedComboBox
{
    public class SimpleItem
    {
        public string Name { get; set; }
        /// <summary>
        /// When no DisplayMemberFunc is set, an item's Name falls back to ToString, so this makes
        /// the Name property the display text.
        /// </summary>
        public override string ToString() => Name;
    }

    public class CheckedComboBoxViewModel<T> : INotifyPropertyChanged, ICheckedComboBoxViewModel
    {
        private Func<T, string> _displayMemberFunc;

        private bool _showShort;
        /// <summary>
        /// 是否显示短文本
        /// </summary>
        public bool ShowShort
        {
            get => _showShort;
            set
            {
                // Equal values are ignored, so the bound texts get no redundant notifications.
                if (_showShort == value) return;

                _showShort = value;
                RaisePropertyChanged("SelectedItemsMainText");
                RaisePropertyChanged("SelectedItemsSuffixText");
            }
        }

        public bool HasItems => ComboboxItems.Any();

        /// <summary>
        /// 获取或设置选中的数据集合
        /// </summary>
        public IEnumerable<T> SelectedItems
        {
            // This is evaluated lazily, so each enumeration reflects the current checks.
            get { return ComboboxItems.Where(i => i.IsSelected).Select(x => x.InnerObject); }
            set
            {
                // Membership uses the default equality of T, and a null value clears every check.
                // Each assignment below raises IsSelected, so SelectedItemsChange fires once per
                // item.
                var selectedSet = new HashSet<T>(value ?? Enumerable.Empty<T>());
                foreach (var item in ComboboxItems)
                {
                    item.IsSelected = selectedSet.Contains(item.InnerObject);
                }
            }
        }

        /// <summary>
        /// 获取或设置数据源集合
        /// </summary>
        public IEnumerable<T> ItemsSource
        {
            get { return ComboboxItems.Select(x => x.InnerObject); }
            set
            {
                // The old wrappers are detached first, so they stop triggering notifications once
                // replaced.
                foreach (var item in _comboboxItems)
                    item.PropertyChanged -= OnItemPropertyChanged;

                // New wrappers start unselected and take the current display function, so any
                // earlier selection is discarded.
                _comboboxItems = (value ?? Enumerable.Empty<T>())
                    .Select(i => new CheckedComboBoxItem(i, _displayMemberFunc))
                    .ToList();

                foreach (var item in _comboboxItems)
                    item.PropertyChanged += OnItemPropertyChanged;

                RaisePropertyChanged("ItemsSource");
                RaisePropertyChanged("ComboboxItems");
                RaisePropertyChanged("HasItems");
                RaisePropertyChanged("SelectedItemsMainText");
                RaisePropertyChanged("SelectedItemsSuffixText");
            }
        }

        /// <summary>
        /// 获取或设置数据绑定的成员委托
        /// </summary>
        public Func<T, string> DisplayMemberFunc
        {
            get => _displayMemberFunc;
            set
            {
                _displayMemberFunc = value;
                // Existing wrappers receive the new function too, so their Name uses it on the
                // next read.
                foreach (var item in _comboboxItems)
                {
                    item.DisplayMemberFunc = _displayMemberFunc;
                }
            }
        }

        private List<CheckedComboBoxItem> _comboboxItems;

        /// <summary>
        /// 获取内部成员集合
        /// </summary>
        public IEnumerable<CheckedComboBoxItem> ComboboxItems { get { return _comboboxItems; } }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        private bool _itemEnableSelectedChanged = true;

        public CheckedComboBoxViewModel()
        {
            _comboboxItems = new List<CheckedComboBoxItem>();
        }

        /// <summary>
        /// Only IsSelected changes are relayed, and only while _itemEnableSelectedChanged is true.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsSelected")
            {
                return;
            }
            if (!_itemEnableSelectedChanged)
            {
                return;
            }
            RaisePropertyChanged("SelectedItemsMainText");
            RaisePropertyChanged("SelectedItemsSuffixText");
            if (SelectedItemsChange != null)
            {
                SelectedItemsChange(this, EventArgs.Empty);
            }
        }

        public string SelectedItemsMainText

        {
            get
            {
                var result = _comboboxItems.Where(i => i.IsSelected).Select(i => i.Name).ToList();
                if (result.Count == 0)
                {
                    return @"No Selected";
                }
                // Example: with A, B and C checked and ShowShort on, this returns "A" and
                // SelectedItemsSuffixText returns ";+2". With ShowShort off, it returns "A;B;C"
                // and the suffix is empty.
                if (ShowShort && result.Count > 1)
                {
                    return result[0];
                }
                return string.Join(";", result);
            }
        }

        public string SelectedItemsSuffixText
        {
            get
            {
                var selectedCount = _comboboxItems.Count(i => i.IsSelected);
                if (ShowShort && selectedCount > 1)
                {
                    return string.Format(";+{0}", selectedCount - 1);
                }
                return string.Empty;
            }
        }

        public event EventHandler SelectedItemsChangeCompleted;

        /// <summary>
        /// Nothing else here raises SelectedItemsChangeCompleted; callers trigger it through this
        /// method.
        /// </summary>
        public void DropDownClosed()
        {
            if (SelectedItemsChangeCompleted != null)
            {
                SelectedItemsChangeCompleted(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedItemsChange;

        public class CheckedComboBoxItem : INotifyPropertyChanged
        {
            public T InnerObject { get; private set; }

            public CheckedComboBoxItem(T innerObject, Func<T, string> displayMemberFunc)
            {
                InnerObject = innerObject;
                DisplayMemberFunc = displayMemberFunc;
                _isSelected = false; //默认都不选中
            }

            public Func<T, string> DisplayMemberFunc { get; set; }

            private bool _isSelected;

            /// <summary>
            /// 获取或设置该项是否处于选中状态
            /// </summary>
            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    // The event fires on every assignment, even when the value is unchanged.
                    _isSelected = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }

            public string Name
            {
                get
                {
                    if (DisplayMemberFunc == null)
                    {
                        // Without a display function, the wrapped object's own ToString is shown.
                        return InnerObject.ToString();
                    }
                    return DisplayMemberFunc(InnerObject);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
