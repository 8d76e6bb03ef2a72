/*
 * Provides the editor for a custom action in which the user picks cameras and decides whether the
 * source applies, and converts those choices to and from a payload string. Deserialize parses the
 * stored payload, loads the camera list that the entity monitor reports as valid for this
 * ActionId, and restores the checked cameras. Serialize writes the flag and m_cams into an
 * ActionPayload and sets a readable ActionDescription. m_cams is the shared state: the selection
 * handler rebuilds it, and both event handlers then refresh Recipients through LoadRecipients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Components.CustomAction;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Request;
using SmartSearch.Plugin.Common.Controls.CheckedComboBox;

namespace SmartSearch.Plugin.Client
{
    public partial class CustomActionControl : CustomActionView
    {
        internal static readonly Logger _logger = Logger.CreateClassLogger(typeof(CustomActionControl));

        private readonly CheckedComboBoxViewModel<Camera> m_cameraModel;
        /// <summary>
        /// Set only while Deserialize assigns SelectedItems, so a change event raised by that
        /// assignment does not rebuild m_cams.
        /// </summary>
        private bool m_syncingCameraSelection;
        /// <summary>
        /// Holds camera GUID strings joined by ';', such as "guid1;guid2". It can keep GUIDs with
        /// no matching camera in the list until the user changes the selection.
        /// </summary>
        private string m_cams;
        /// <summary>
        /// Deserialize reads this to look up the action data, so it must be set before Deserialize
        /// runs.
        /// </summary>
        public Guid ActionId;

        public CustomActionControl()
        {
            InitializeComponent();
            DataContext = this;

            // In the Config application the row is collapsed, and LoadRecipients then treats
            // apply-source as off whatever the checkbox holds.
            if (Global.Workspace?.ApplicationType == Genetec.Sdk.ApplicationType.Config) ApplySourceRow.Visibility = Visibility.Collapsed;

            m_cameraModel = new CheckedComboBoxViewModel<Camera>
            {
                DisplayMemberFunc = camera => camera?.Name ?? string.Empty,
                ShowShort = true,
            };
            m_cameraModel.SelectedItemsChange += OnSelectedCamerasChanged;
            CameraSelector.DataContext = m_cameraModel;
        }

        protected override string Serialize()
        {
            try
            {
                GlobalLogger.Info(_logger, "Serialize");

                // An indeterminate (null) checkbox counts as checked here.
                var applySource = ApplySource.IsChecked.GetValueOrDefault(true);
                var descriptionParts = m_cameraModel.SelectedItems.Select(x => x.Name).ToList();
                if (applySource) descriptionParts.Add("Source");
                // Two cameras with the box checked give "Cam A;Cam B;Source"; no cameras with the
                // box unchecked give an empty description.
                ActionDescription = string.Join(";", descriptionParts);

                var payload = new ActionPayload
                {
                    applySource = applySource,
                    cams = m_cams,
                };
                return Encoding.UTF8.GetString(payload.Serialize());
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Serialize failed: {ex}");
                // An empty payload makes Deserialize fall back to the defaults of no cameras and a
                // checked box.
                return string.Empty;
            }
        }

        protected override void Deserialize(string payload)
        {
            try
            {
                GlobalLogger.Info(_logger, $"Deserialize payload:{payload}");

                if (!string.IsNullOrEmpty(payload))
                {
                    var result = JsonMessage<ActionPayload>.Deserialize(Encoding.UTF8.GetBytes(payload));
                    m_cams = result.cams;
                    ApplySource.IsChecked = result.applySource;
                }
                else
                {
                    m_cams = null;
                    ApplySource.IsChecked = true;
                }

                var actionData = Global.EntityMonitor.GetActionData(ActionId);
                // Falls back to an empty list when the monitor or its result is null.
                m_cameraModel.ItemsSource = Global.EntityMonitor?.GetValidCamerasOrdered(actionData)?.ToList() ?? [];

                // Each entry that is not a GUID maps to Guid.Empty and is then dropped, so
                // "x;;guid1" selects only guid1.
                var selectedGuids = new HashSet<Guid>(
                    (m_cams ?? string.Empty)
                        .Split([';'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => Guid.TryParse(id, out var guid) ? guid : Guid.Empty)
                        .Where(guid => guid != Guid.Empty));

                m_syncingCameraSelection = true;
                m_cameraModel.SelectedItems = m_cameraModel.ItemsSource
                    .Where(camera => selectedGuids.Contains(camera.Guid))
                    .ToList();
                m_syncingCameraSelection = false;

                LoadRecipients();
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Deserialize failed: {ex}");
            }
        }

        private void OnSelectedCamerasChanged(object sender, System.EventArgs e)
        {
            // Skips the rebuild while Deserialize is restoring the selection, which keeps the
            // GUIDs loaded from the payload.
            if (m_syncingCameraSelection) return;
            var selectedCameras = m_cameraModel.SelectedItems.ToList();
            m_cams = string.Join(";", selectedCameras.Select(camera => camera.Guid.ToString()));
            LoadRecipients();
        }

        private void OnCheckboxCheckedChanged(object sender, RoutedEventArgs e) => LoadRecipients();

        private void LoadRecipients()
        {
            // Returns without clearing when the view is not yet attached to a workspace SDK.
            if (Recipients is null || Workspace?.Sdk is null) return;
            Recipients.Clear();

            var applySource = ApplySourceRow.Visibility == Visibility.Visible && ApplySource.IsChecked.GetValueOrDefault();
            // With no cameras and apply-source off, Recipients stays empty.
            if (string.IsNullOrEmpty(m_cams) && !applySource) return;

            // Every role whose SubType equals the plugin id becomes a recipient.
            foreach (var role in Workspace.Sdk.GetEntities(EntityType.Role).OfType<Role>().Where(role => role.SubType == Global.SearchPluginId)) Recipients.Add(role.Guid);
        }
    }
}
