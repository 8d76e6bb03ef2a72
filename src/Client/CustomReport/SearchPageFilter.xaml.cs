using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using SmartSearch.Plugin.Common.Report;
using SmartSearch.Plugin.Common.Resources;
using SmartSearch.Plugin.Server.Metadata;

namespace SmartSearch.Plugin.Client.CustomReport
{
    /// <summary>
    /// The Smart Search page's own filter. Its FilterData is SearchReportFilter.Serialize(), the
    /// JSON the role's MetadataSearch reads: the object type with the people or vehicle attribute
    /// lists, plate, ADR plate, snapshot, and per camera the scenario drawn on the overlay.
    /// </summary>
    public partial class SearchPageFilter : ReportFilter
    {
        /// <summary>
        /// One pair per attribute row: the reader adds the row's values to a filter's list, the
        /// writer shows a filter's list in the row.
        /// </summary>
        private readonly List<Action<SearchReportFilter>> m_readers = new List<Action<SearchReportFilter>>();
        private readonly List<Action<SearchReportFilter>> m_writers = new List<Action<SearchReportFilter>>();

        /// <summary>
        /// Shared with the drawing, which copies these values into each camera's scenario.
        /// </summary>
        private readonly ScenarioInfo m_scenarioParams = new ScenarioInfo();
        private DrawScenario m_draw;
        private bool m_loading;

        public SearchPageFilter()
        {
            InitializeComponent();

            // Colours, gender, brand, country and region are the cameras' own words, typed as a
            // comma-separated list; the other values are the fixed ones the metadata parser gives.
            AddTextRow(m_humanPanel, "Top color", f => f.TopColor);
            AddTextRow(m_humanPanel, "Lower color", f => f.LowerColor);
            AddTextRow(m_humanPanel, "Gender", f => f.Gender);
            AddChoiceRow(m_humanPanel, "Age", f => f.Age, "Child", "Teenager", "Adult", "Middle-aged", "Senior", "Other");
            AddChoiceRow(m_humanPanel, "Hat", f => f.Hat, WearType.Present, WearType.Absent);
            AddChoiceRow(m_humanPanel, "Glasses", f => f.Glasses, WearType.Present, WearType.Absent);
            AddChoiceRow(m_humanPanel, "Mask", f => f.Mask, WearType.Present, WearType.Absent);
            AddChoiceRow(m_humanPanel, "Helmet", f => f.Helmet, WearType.Present, WearType.Absent);
            AddChoiceRow(m_humanPanel, "Vest", f => f.Vest, WearType.Present, WearType.Absent);

            AddChoiceRow(m_vehiclePanel, "Vehicle type", f => f.VehicleType,
                VehicleType.Car, VehicleType.SUV, VehicleType.MPV, VehicleType.Van, VehicleType.Pickup,
                VehicleType.Bus, VehicleType.MiniTruck, VehicleType.Truck, VehicleType.Trailer,
                VehicleType.Motorcycle, VehicleType.Bicycle, VehicleType.Scooter, VehicleType.EScooter,
                VehicleType.Ambulance, VehicleType.FireEngine);
            AddTextRow(m_vehiclePanel, "Vehicle color", f => f.VehicleColor);
            AddTextRow(m_vehiclePanel, "Brand", f => f.Brand);
            AddTextRow(m_vehiclePanel, "Plate color", f => f.PlateColor);
            AddChoiceRow(m_vehiclePanel, "Plate list", f => f.PlateType, PlateType.White, PlateType.Black, PlateType.Visitor);
            AddTextRow(m_vehiclePanel, "Country", f => f.Country);
            AddTextRow(m_vehiclePanel, "Region", f => f.Region);
            AddChoiceRow(m_vehiclePanel, "Direction", f => f.Direction, VehicleDirection.Approach, VehicleDirection.Away);

            m_scenarioBox.ItemsSource = Enum.GetValues(typeof(ScenarioType));
            m_scenarioBox.SelectedIndex = 0;

            Loaded += OnLoaded;
        }

        protected override string FilterName => string.Format(UIStrings.SearchPage.NameFormat, Global.ManufacturerName);

        /// <summary>
        /// Setting it shows a saved filter's attributes; the drawn scenarios stay as they are,
        /// since the drawings keep their shapes only from the mouse.
        /// </summary>
        protected override string FilterData
        {
            get
            {
                var filter = new SearchReportFilter
                {
                    ObjectType = m_vehicleRadio.IsChecked == true ? ObjType.ObjType_Vehicle : ObjType.ObjType_Human,
                    Snapshot = m_snapshotBox.IsChecked == true,
                    Plate = m_plateBox.Text.Trim(),
                    Adr = m_adrBox.Text.Trim(),
                };
                foreach (var read in m_readers)
                {
                    read(filter);
                }

                // Speed is [condition, value]: condition 1 is "at least" and 2 "at most", the
                // index of the choice.
                if (m_speedCondBox.SelectedIndex > 0 && int.TryParse(m_speedBox.Text.Trim(), out var speed))
                {
                    filter.Speed.Add(m_speedCondBox.SelectedIndex);
                    filter.Speed.Add(speed);
                }

                m_scenarioParams.Entrance = m_entranceBox.IsChecked == true;
                m_scenarioParams.Exiting = m_exitingBox.IsChecked == true;
                m_scenarioParams.AToB = m_aToBBox.IsChecked == true;
                m_scenarioParams.BtoA = m_bToABox.IsChecked == true;
                int.TryParse(m_loiteringBox.Text.Trim(), out m_scenarioParams.MinLoiteringTime);

                // A camera with no drawn shape has no scenario, so all its objects count.
                var scenario = m_draw.GetScenarioData();
                filter.Scenario = scenario.Count > 0 ? scenario : null;
                return filter.Serialize();
            }
            set
            {
                var filter = SearchReportFilter.Deserialize(value);

                m_loading = true;
                m_vehicleRadio.IsChecked = filter.ObjectType == ObjType.ObjType_Vehicle;
                m_humanRadio.IsChecked = filter.ObjectType != ObjType.ObjType_Vehicle;
                ShowObjectPanel();
                m_snapshotBox.IsChecked = filter.Snapshot;
                m_plateBox.Text = filter.Plate ?? string.Empty;
                m_adrBox.Text = filter.Adr ?? string.Empty;
                foreach (var write in m_writers)
                {
                    write(filter);
                }

                var hasSpeed = filter.Speed != null && filter.Speed.Count >= 2 && (filter.Speed[0] == 1 || filter.Speed[0] == 2);
                m_speedCondBox.SelectedIndex = hasSpeed ? filter.Speed[0] : 0;
                m_speedBox.Text = hasSpeed ? filter.Speed[1].ToString() : string.Empty;
                m_loading = false;
            }
        }

        private void AddChoiceRow(Panel panel, string label, Func<SearchReportFilter, List<string>> field, params string[] values)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            row.Children.Add(new Label { Content = label, Width = 110 });
            var boxes = values.Select(v => new CheckBox { Content = v, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }).ToList();
            foreach (var box in boxes)
            {
                box.Click += OnCheckClick;
                row.Children.Add(box);
            }
            panel.Children.Add(row);

            m_readers.Add(f => field(f).AddRange(boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content)));
            m_writers.Add(f => boxes.ForEach(b => b.IsChecked = field(f)?.Contains((string)b.Content) == true));
        }

        private void AddTextRow(Panel panel, string label, Func<SearchReportFilter, List<string>> field)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            row.Children.Add(new Label { Content = label, Width = 110 });
            var box = new TextBox { Width = 200, ToolTip = "Values separated by commas" };
            box.TextChanged += OnTextChanged;
            row.Children.Add(box);
            panel.Children.Add(row);

            m_readers.Add(f => field(f).AddRange(box.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)));
            m_writers.Add(f => box.Text = string.Join(",", field(f) ?? new List<string>()));
        }

        /// <summary>
        /// The camera list is read again each time the filter is shown. Drawn scenarios of
        /// cameras that left the list are dropped.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var selected = (m_cameraBox.SelectedItem as Camera)?.Guid;
            var cameras = Global.EntityMonitor?.GetValidCamerasOrdered()?.ToList() ?? [];
            foreach (var id in m_draw.GetScenarioData().Keys.Where(id => cameras.All(c => c.Guid != id)))
            {
                m_draw.OnRemove(id);
            }

            m_cameraBox.ItemsSource = cameras;
            m_cameraBox.SelectedItem = cameras.FirstOrDefault(c => c.Guid == selected) ?? cameras.FirstOrDefault();
        }

        private void ShowObjectPanel()
        {
            var vehicle = m_vehicleRadio.IsChecked == true;
            m_humanPanel.Visibility = vehicle ? Visibility.Collapsed : Visibility.Visible;
            m_vehiclePanel.Visibility = vehicle ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnObjectTypeClick(object sender, RoutedEventArgs e)
        {
            ShowObjectPanel();
            OnModified();
        }

        private void OnCheckClick(object sender, RoutedEventArgs e)
        {
            OnModified();
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!m_loading) OnModified();
        }

        private void OnSpeedChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!m_loading) OnModified();
        }

        private void OnCameraChanged(object sender, SelectionChangedEventArgs e)
        {
            var cameraId = (m_cameraBox.SelectedItem as Camera)?.Guid ?? Guid.Empty;
            m_draw.SetCurrentCamera(cameraId);
            m_draw.RestoreOverlay(cameraId);
        }

        /// <summary>
        /// One scenario type holds for all cameras; choosing another drops the shapes drawn for
        /// the previous one. Normal is drawn as rectangles, the others as zones or a line.
        /// </summary>
        private void OnScenarioChanged(object sender, SelectionChangedEventArgs e)
        {
            var type = (ScenarioType)m_scenarioBox.SelectedItem;
            m_draw?.ClearAll();
            m_draw = type == ScenarioType.Normal ? new DrawScenarioRect(m_overlay) : new DrawScenarioLines(m_overlay, type);
            m_draw.SetScenarioParams(m_scenarioParams);
            m_draw.SetCurrentCamera((m_cameraBox.SelectedItem as Camera)?.Guid ?? Guid.Empty);

            m_entryParams.Visibility = type == ScenarioType.RegionEntry ? Visibility.Visible : Visibility.Collapsed;
            m_lineParams.Visibility = type == ScenarioType.LineCrossing ? Visibility.Visible : Visibility.Collapsed;
            m_loiteringParams.Visibility = type == ScenarioType.RegionLoitering ? Visibility.Visible : Visibility.Collapsed;
            OnModified();
        }

        private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_draw.OnMouseDown(e)) OnModified();
        }

        private void OnOverlayMouseMove(object sender, MouseEventArgs e)
        {
            m_draw.OnMouseMove(e);
        }

        private void OnOverlayMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (m_draw.OnMouseUp(e)) OnModified();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            m_draw.Clear();
            OnModified();
        }

        private void OnClearAllClick(object sender, RoutedEventArgs e)
        {
            m_draw.ClearAll();
            OnModified();
        }
    }
}
