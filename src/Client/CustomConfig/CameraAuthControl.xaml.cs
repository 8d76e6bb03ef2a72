/*
 * A WPF control that lists cameras with checkboxes, lets the user filter, sort and check rows, and
 * asks for new credentials to be applied to the checked cameras. Update merges each incoming
 * camera list into m_listStatus by guid. Filtering, sorting and counting all go through the
 * default collection view of the list's ItemsSource, so only rows that pass the filter are counted
 * or sent. UpdateSelectLabel recounts checked rows, sets the header checkbox and then calls
 * UpdateButtonEnabled. OnSetPasswordClick checks its inputs again and raises SetPasswordRequested
 * with a serialized SetCamAuth; two flags stop check events from triggering each other.
 */
using Genetec.Sdk.Workspace.Pages;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SmartSearch.Plugin.Client.CustomConfig
{
    public partial class CameraAuthControl : UserControl
    {
        /// <summary>
        /// Update keeps existing row objects and edits them in place by guid, so a row's IsChecked
        /// survives each refresh.
        /// </summary>
        private ObservableCollection<CameraAuthStatus> m_listStatus = new ObservableCollection<CameraAuthStatus>();

        /// <summary>
        /// A null header means the default ascending Camera sort that Reset sets.
        /// </summary>
        private GridViewColumnHeader m_lastHeaderClicked = null;
        private ListSortDirection m_lastDirection = ListSortDirection.Ascending;

        /// <summary>
        /// While true, UpdateSelectLabel returns at once, so row and header changes made in a batch
        /// do not trigger a recount partway through.
        /// </summary>
        private bool m_suppressHeaderUpdate = false;
        /// <summary>
        /// Set while one row's check state is copied to the other selected rows, so the check
        /// events this raises only recount and do not copy again.
        /// </summary>
        private bool m_syncingRowChecks = false;

        public event Action<byte[]>? SetPasswordRequested;


        public CameraAuthControl()
        {
            InitializeComponent();

            m_listView.DataContext = m_listStatus;
            // Each change to the search text refilters the view, including the clear done by
            // Reset.
            DependencyPropertyDescriptor.FromProperty(SearchTextBox.TextProperty, typeof(SearchTextBox))
                                        .AddValueChanged(m_searchBox, (s, e) => { ApplyFilter(); });

            m_userName.TextChanged += (s, e) => UpdateButtonEnabled();
            m_password.PasswordChanged += (s, e) => UpdateButtonEnabled();

            m_infoLabel.Content = string.Format(UIStrings.CameraAuth.Info.CredentialsFormat, Global.ManufacturerName);
        }

        public void Reset()
        {
            // Clearing the text runs ApplyFilter through the handler registered in the
            // constructor.
            m_searchBox.Text = string.Empty;
            ClearAuth();

            var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription("Camera", ListSortDirection.Ascending));

            // The glyph may sit on a different column after a header click, so it is removed
            // before being put back on the camera column.
            if (m_lastHeaderClicked != null)
            {
                RemoveSortGlyph(m_lastHeaderClicked.Column);
            }
            m_lastHeaderClicked = null;
            m_lastDirection = ListSortDirection.Ascending;
            SetSortGlyph(m_cameraColumn, m_lastDirection);
        }

        public void ClearAuth()
        {
            m_userName.Text = string.Empty;
            m_password.Password = string.Empty;
        }

        public void Update(GetCamStatus data)
        {
            // A null message or list leaves the rows unchanged; a duplicate guid in the incoming
            // list makes ToDictionary throw.
            if (data?.list is null) return;

            var incoming = data.list.ToDictionary(c => c.guid);
            var existing = m_listStatus.ToDictionary(c => c.Guid);

            // The ToList snapshot is needed because removing from the collection while enumerating
            // it would throw.
            foreach (var item in m_listStatus.Where(x => !incoming.ContainsKey(x.Guid)).ToList())
                m_listStatus.Remove(item);

            foreach (var cam in data.list)
            {
                // A known guid keeps its row and its check state; only the displayed fields are
                // overwritten.
                if (existing.TryGetValue(cam.guid, out var row))
                {
                    row.Camera = cam.camera;
                    row.Model = cam.model;
                    row.MacAddr = cam.macAddr;
                    row.NetAddr = cam.netAddr;
                    row.Archiver = cam.archiver;
                    row.Status = cam.status;
                }
                else
                {
                    m_listStatus.Add(new CameraAuthStatus
                    {
                        Guid = cam.guid,
                        Camera = cam.camera,
                        Model = cam.model,
                        MacAddr = cam.macAddr,
                        NetAddr = cam.netAddr,
                        Archiver = cam.archiver,
                        Status = cam.status,
                    });
                }
            }

            UpdateSelectLabel();
        }

        private void OnContentAreaSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // UpdateLayout makes ActualHeight current before use. For example, a height of 400
            // with 80 of bottom controls gives 400 - 80 - 12 = 308, and the result is never below
            // 50.
            m_bottomControls.UpdateLayout();
            m_listView.MaxHeight = Math.Max(50, e.NewSize.Height - m_bottomControls.ActualHeight - 12);
        }

        private void OnListViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Column 1 takes the width that is left, so a GridView with at least two columns is
            // needed.
            if (m_listView.View is not GridView gridView || gridView.Columns.Count < 2) return;

            // This sums every column except column 1. For example, with widths 30, 100 and 120, a
            // 600 wide list and a 17 wide scrollbar, column 1 gets 600 - 250 - 17 - 4 = 329, and
            // never less than 200.
            double rightColumnsWidth = gridView.Columns[0].Width;
            for (int i = 2; i < gridView.Columns.Count; i++)
            {
                rightColumnsWidth += gridView.Columns[i].Width;
            }

            double availableWidth = e.NewSize.Width - rightColumnsWidth - SystemParameters.VerticalScrollBarWidth - 4;
            gridView.Columns[1].Width = Math.Max(200, availableWidth);
        }

        private void OnColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not GridViewColumnHeader header) return;
            // The padding header is the empty area to the right of the last column and has no
            // column to sort.
            if (header.Role == GridViewColumnHeaderRole.Padding) return;

            var direction = ListSortDirection.Ascending;
            // Only a second click on the same header while it is ascending gives descending; any
            // other click sorts ascending.
            if (header == m_lastHeaderClicked && m_lastDirection == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            string? field = null;

            // The sort property is the path of DisplayMemberBinding or, failing that, of the Text
            // binding on a TextBlock at the root of the cell template, so columns with neither are
            // ignored.
            if (header.Column?.DisplayMemberBinding is Binding binding)
                field = binding.Path?.Path;
            else if (header.Column?.CellTemplate?.LoadContent() is TextBlock tb)
                field = BindingOperations.GetBinding(tb, TextBlock.TextProperty)?.Path?.Path;

            if (string.IsNullOrEmpty(field)) return;

            var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(field, direction));
            view.Refresh();

            // When the same header is clicked again, nothing is removed, because SetSortGlyph
            // replaces the arrow itself; with no earlier click, the default glyph is on the camera
            // column.
            if (m_lastHeaderClicked != null && m_lastHeaderClicked != header)
            {
                RemoveSortGlyph(m_lastHeaderClicked.Column);
            }
            else if (m_lastHeaderClicked == null)
            {
                RemoveSortGlyph(m_cameraColumn);
            }

            SetSortGlyph(header.Column, direction);
            m_lastHeaderClicked = header;
            m_lastDirection = direction;
        }

        private static void SetSortGlyph(GridViewColumn? column, ListSortDirection direction)
        {
            // Only string headers get a glyph; TrimEnd removes any earlier arrow so arrows do not
            // pile up.
            if (column?.Header is not string title) return;
            title = title.TrimEnd(' ', '▲', '▼');
            column.Header = title + (direction == ListSortDirection.Ascending ? " ▲" : " ▼");
        }

        private static void RemoveSortGlyph(GridViewColumn? column)
        {
            if (column?.Header is not string title) return;
            column.Header = title.TrimEnd(' ', '▲', '▼');
        }

        private void OnHeaderCheckClick(object sender, RoutedEventArgs e)
        {
            // Each row change below would otherwise recount through OnRowCheckChanged; one recount
            // runs at the end instead.
            m_suppressHeaderUpdate = true;

            var list = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<CameraAuthStatus>().ToList();
            // If every visible row is already checked, all are unchecked; otherwise, including an
            // empty view, all visible rows are checked. Rows hidden by the filter keep their
            // state.
            var checkAll = !(list.Count > 0 && list.All(x => x.IsChecked));
            foreach (var item in list)
            {
                item.IsChecked = checkAll;
            }

            m_headerCheckBox.IsThreeState = false;
            m_headerCheckBox.IsChecked = checkAll;

            m_suppressHeaderUpdate = false;
            UpdateSelectLabel();
        }

        private void OnRowCheckChanged(object sender, RoutedEventArgs e)
        {
            if (m_syncingRowChecks)
            {
                UpdateSelectLabel();
                return;
            }

            // Checking a box on a row that belongs to a multi-row selection gives all selected
            // rows the same state; a row outside the selection changes alone.
            if (sender is CheckBox checkBox && checkBox.DataContext is CameraAuthStatus item &&
                m_listView.SelectedItems.Contains(item))
            {
                var isChecked = checkBox.IsChecked == true;

                m_syncingRowChecks = true;
                try
                {
                    foreach (var selected in m_listView.SelectedItems)
                    {
                        // Rows already in the target state are skipped, so they raise no extra
                        // events.
                        if (selected is CameraAuthStatus sel && sel != item &&
                            sel.IsChecked != isChecked)
                        {
                            sel.IsChecked = isChecked;
                        }
                    }
                }
                finally
                {
                    m_syncingRowChecks = false;
                }
            }

            UpdateSelectLabel();
        }

        private void ApplyFilter()
        {
            var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource);
            // The match ignores case and looks for the keyword as a substring in any field,
            // including both MAC forms.
            string keyword = m_searchBox.Text?.Trim().ToLower();

            if (string.IsNullOrEmpty(keyword))
            {
                view.Filter = null;
            }
            else
            {
                view.Filter = obj =>
                    obj is CameraAuthStatus row &&
                    ((row.Camera?.ToLower().Contains(keyword) ?? false) ||
                     (row.Model?.ToLower().Contains(keyword) ?? false) ||
                     (row.MacAddrDisplay?.ToLower().Contains(keyword) ?? false) ||
                     (row.MacAddr?.ToLower().Contains(keyword) ?? false) ||
                     (row.NetAddr?.ToLower().Contains(keyword) ?? false) ||
                     (row.Archiver?.ToLower().Contains(keyword) ?? false) ||
                     (row.Status?.ToLower().Contains(keyword) ?? false));
            }
            view.Refresh();
            // Counts depend on which rows are visible, so they are recomputed after each filter
            // change.
            UpdateSelectLabel();
        }

        private void UpdateSelectLabel()
        {
            if (m_suppressHeaderUpdate) return;

            // Counts cover only filtered rows. For example, 3 checked out of 10 visible sets the
            // header to the indeterminate state, and 0 visible disables it.
            var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<CameraAuthStatus>().ToList();

            var total = view.Count;
            var checkedCount = view.Count(x => x.IsChecked);
            m_selectLabel.Content = string.Format(UIStrings.Common.Hint.SelectedFormat, checkedCount, total);

            // Setting IsChecked on the header may raise its events; the flag keeps this from
            // recounting again.
            m_suppressHeaderUpdate = true;
            if (total == 0)
            {
                m_headerCheckBox.IsThreeState = false;
                m_headerCheckBox.IsChecked = false;
                m_headerCheckBox.IsEnabled = false;
            }
            else
            {
                m_headerCheckBox.IsEnabled = true;
                if (checkedCount == 0)
                {
                    m_headerCheckBox.IsThreeState = false;
                    m_headerCheckBox.IsChecked = false;
                }
                else if (checkedCount == total)
                {
                    m_headerCheckBox.IsThreeState = false;
                    m_headerCheckBox.IsChecked = true;
                }
                else
                {
                    m_headerCheckBox.IsThreeState = true;
                    m_headerCheckBox.IsChecked = null;
                }
            }
            m_suppressHeaderUpdate = false;
            UpdateButtonEnabled();
        }

        private void UpdateButtonEnabled()
        {
            var selected = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<CameraAuthStatus>().Where(x => x.IsChecked).ToList();
            // The user name is trimmed before the check, but the password is not, so a password of
            // spaces counts as given.
            bool hasAuth = !string.IsNullOrEmpty(m_userName.Text?.Trim()) &&
                           !string.IsNullOrEmpty(m_password.Password);

            m_setPasswordBtn.IsEnabled = selected.Any() && hasAuth;
        }

        private void OnSetPasswordClick(object sender, RoutedEventArgs e)
        {
            // Conditions are checked again here and reported to the user instead of being trusted
            // from the button state; checked rows hidden by the filter are left out.
            var selected = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<CameraAuthStatus>().Where(x => x.IsChecked).ToList();
            if (selected.Count == 0)
            {
                NotifyService.Notify(UIStrings.RoleConfig.Tab.CameraAuth + ": " + UIStrings.Common.Notify.NoCamSelected);
                return;
            }

            var username = m_userName.Text?.Trim();
            var password = m_password.Password;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                NotifyService.Notify(UIStrings.RoleConfig.Tab.CameraAuth + ": " + UIStrings.CameraAuth.Notify.NoAuthInput);
                return;
            }

            // Checked camera guids are joined with commas; the trimmed user name and the untrimmed
            // password go into the same message.
            var configItem = new SetCamAuth
            {
                cams = string.Join(",", selected.Select(x => x.Guid)),
                username = username,
                password = password,
            };

            SetPasswordRequested?.Invoke(configItem.Serialize());
        }
    }
}
