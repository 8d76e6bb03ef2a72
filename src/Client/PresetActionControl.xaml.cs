/*
 * Edits a custom action made of a set of cameras plus an "apply to source" flag. Deserialize turns
 * the stored JSON payload into m_cams and the checkbox state. It then fills the camera selector
 * from the entity monitor's valid cameras, leaving out the preset's own cameras, which are shown
 * by name in PresetCameraText. User selection changes rewrite m_cams as joined GUIDs. Serialize
 * writes m_cams and the flag back and builds ActionDescription from camera names. Recipients is
 * refilled after each of these steps.
 */
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Components.CustomAction;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls.CheckedComboBox;
using SmartSearch.Plugin.Common.Request;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SmartSearch.Plugin.Client
{
    public partial class PresetActionControl : CustomActionView
    {
        internal static readonly Logger _logger = Logger.CreateClassLogger(typeof(PresetActionControl));
        private readonly CheckedComboBoxViewModel<Camera> m_cameraModel;
        /// <summary>
        /// True only while Deserialize sets the selection in code, so OnSelectedCamerasChanged does
        /// not overwrite m_cams or reload recipients in the middle of loading.
        /// </summary>
        private bool m_syncingCameraSelection;
        /// <summary>
        /// Selected camera GUIDs joined by ';'. Null after an empty payload.
        /// </summary>
        private string m_cams;

        public Guid ActionId;

        public PresetActionControl()
        {
            InitializeComponent();

            // Set the context of the control, to its own context. 
            DataContext = this;

            // In the Admin application the apply-source row is hidden, but its checkbox value is
            // still serialized.
            if(Global.Workspace is { ApplicationType: ApplicationType.Admin}) 
            {
                ApplySourceRow.Visibility = Visibility.Collapsed;
            }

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
                // An indeterminate (null) checkbox counts as checked.
                bool applySource = ApplySource.IsChecked ?? true;
                var cameraNames = m_cameraModel.SelectedItems.Select(x=>x.Name).ToList();
                if(applySource)
                {
                    cameraNames.Add("Source");
                }

                if(!string.IsNullOrWhiteSpace(PresetCameraText.Text))
                {
                    cameraNames.Add(PresetCameraText.Text);
                }

                // For example, selected cameras A and B, with applySource set and preset text "P",
                // give "A;B;Source;P".
                ActionDescription = string.Join(";", cameraNames);

                var actionPayload = new ActionPayload()
                {
                    applySource = applySource,
                    cams = m_cams
                };

                // The payload is stored as a UTF-8 string. Any exception falls through to return
                // an empty string.
                return Encoding.UTF8.GetString(actionPayload.Serialize());

            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Serialize failed: {ex}");
            }

            return string.Empty;
        }

        protected override void Deserialize(string payload)
        {
            try
            {
                GlobalLogger.Info(_logger, "Deserialize payload:" + payload);

                if(!string.IsNullOrEmpty(payload))
                {
                    var actionPayload = JsonMessage<ActionPayload>.Deserialize((Encoding.UTF8.GetBytes(payload)));
                    m_cams = actionPayload.cams;
                    ApplySource.IsChecked = actionPayload.applySource;
                }
                else
                {
                    m_cams = null;
                    ApplySource.IsChecked = false;
                }

                var presetInfo = Global.EntityMonitor.GetPresetData(ActionId);
                var actionDataInfo = presetInfo != null ? Global.EntityMonitor.GetActionData(presetInfo.actionId) : null;
                var validCameras = (Global.EntityMonitor?.GetValidCamerasOrdered(actionDataInfo)?.ToList() ?? new List<Camera>());
                // Unparsable entries become Guid.Empty and are then dropped. For example,
                // "x;<guid>" yields a single GUID.
                var presetGuids = new HashSet<Guid>((presetInfo?.cams ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => { return Guid.TryParse(id, out var guid) ? guid : Guid.Empty; }).Where(guid => guid != Guid.Empty));

                // Preset cameras cannot be picked here. They appear only in PresetCameraText.
                m_cameraModel.ItemsSource = validCameras.Where(camera => !presetGuids.Contains(camera.Guid)).ToList();

                var selectedGuids = new HashSet<Guid>((m_cams ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => { return Guid.TryParse(id, out var guid) ? guid : Guid.Empty; }).Where(guid => guid != Guid.Empty));
                m_syncingCameraSelection = true;
                // Only GUIDs that match a listed camera are selected. Stale GUIDs stay in m_cams
                // until the user changes the selection.
                m_cameraModel.SelectedItems = m_cameraModel.ItemsSource.Where(camera => selectedGuids.Contains(camera.Guid)).ToList();
                m_syncingCameraSelection = false;
                // Names follow the order of validCameras, not the order of the preset's GUIDs.
                PresetCameraText.Text = string.Join(";", validCameras.Where(camera => presetGuids.Contains(camera.Guid)).Select(camera => camera.Name));

                LoadRecipients();
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Deserialize failed: {ex}");
            }
        }

        private void OnSelectedCamerasChanged(object sender, EventArgs e)
        {
            if(m_syncingCameraSelection)
            {
                return;
            }

            var selectedCameras = m_cameraModel.SelectedItems.ToList();
            // For example, two selected cameras give "guid1;guid2". An empty selection gives an
            // empty string, not null.
            m_cams = string.Join(";", selectedCameras.Select(camera => camera.Guid.ToString()));
            LoadRecipients();
        }

        private void OnCheckboxCheckedChanged(object sender, RoutedEventArgs e)
        {
            LoadRecipients();
        }

        private void LoadRecipients()
        {
            // Skipped until both the recipient list and the SDK are available.
            if (Recipients != null && Workspace?.Sdk != null)
            {
                Recipients.Clear();

                // Every role whose SubType equals the plugin id becomes a recipient, whatever
                // cameras are selected.
                foreach (var role in Workspace.Sdk.GetEntities(EntityType.Role).OfType<Role>().Where(role => role.SubType == Global.SearchPluginId))
                    Recipients.Add(role.Guid);
            }
        }
    }
}
