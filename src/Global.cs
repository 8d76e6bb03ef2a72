/*
 * Holds the identifiers and shared state the client and server parts rely on: fixed GUIDs for the
 * report, plugin, privileges and contextual actions, and static references to the workspace,
 * entity monitor and action managers. Those references are set and cleared by other code, such as
 * the server plugin's load and dispose steps, and stay null until then. Two helpers check a
 * manufacturer string and build WPF resource URIs from the manufacturer name.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace;
using SmartSearch.Plugin.Client.ContextualAction;
using SmartSearch.Plugin.Client.CustomAction;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin
{
  public static class Global
  {
    public static readonly string ManufacturerName = "Torvonix";

    /// <summary>
    /// A new list is built on every read, so a caller that changes the returned list does not
    /// affect later readers.
    /// </summary>
    public static List<string> ApplicationId => new List<string>
    {
      "<APPLICATION_ID_1>",
      "<APPLICATION_ID_2>",
    };

    #region report
    public static readonly Guid SearchReportId = new Guid("B833DE16-94A2-BA98-3AEC-9B3DDA4FBFC9");
    #endregion

    #region plugin
    public static readonly Guid SearchPluginId = new Guid("3B6C8FBF-5E92-F620-9718-1FA125275333");
    public static readonly string SearchPluginName = "Torvonix Plugin";
    public static readonly string SearchPluginDescription = "";
    #endregion plugin

    #region privilege
    /// <summary>
    /// Group and action ids must stay fixed, because they identify the same items across every
    /// place that reads them.
    /// </summary>
    public static readonly int PrivilegeGroupPriority = 1000;
    public static readonly Guid PrivilegeGroupId = Guid.Parse("C0CED880-6DBE-4D2B-966D-CAF7E8FB436F");
    public static readonly Guid SearchPagePrivilegeId = new Guid("ED9C90A8-87DC-9AF6-E15A-DE6CF3C8D72E");
    public static readonly Guid PluginConfigPrivilegeId = new Guid("389923A5-9092-4915-9678-1075266E0355");
    public static readonly Guid CameraWebPrivilegeId = new Guid("8C36DAEF-5819-421D-B579-8F48F14B2019");
    #endregion

    #region camera contextual action
    public static readonly int CameraContextualActionGroupPriority = 1000;
    public static readonly Guid CameraContextualActionGroupId = new Guid("15A60F86-37CD-4404-B851-129E97D021BA");

    public static readonly Guid CameraTileWidgetId = new Guid("A83ED610-C4A1-4DBF-83C3-A9C3C0E28E50");
    #endregion

    #region roi contextual action
    public static readonly int RoiContextualActionGroupPriority = 1001;
    public static readonly Guid RoiContextualActionGroupId = new Guid("48BE8DFB-A982-4D3A-B595-0CAB6D6A8311");
    public static readonly Guid RoiShowActionId = new Guid("BAEA5016-263B-407A-8588-AC81C34198AE");
    public static readonly Guid RoiHideActionId = new Guid("FF62C99A-26E5-4A6A-897C-1957780573E8");
    public static readonly Guid RoiRefreshActionId = new Guid("CC2ACA0E-A786-425B-A127-6268BBD3D7CB");
    #endregion

    public static Workspace? Workspace { get; set; }

    /// <summary>
    /// Created in the server plugin's load step and disposed and set back to null in its Dispose.
    /// </summary>
    public static EntityMonitor? EntityMonitor { get; set; }

    public static CameraContextualActionMgr? ContextualActionMgr { get; set; }

    public static CustomActionMgr? ActionMgr { get; set; }

    public static PresetActionMgr? PresetMgr { get; set; }

    /// <summary>
    /// Null or empty input returns false; otherwise this is a case-sensitive substring test, so any
    /// string that contains the manufacturer name passes, and a different casing of it fails.
    /// </summary>
    public static bool IsManufacturerValid(string manufacturer)
    {
      return !string.IsNullOrEmpty(manufacturer) && manufacturer.Contains(ManufacturerName);
    }

    /// <summary>
    /// Builds a WPF pack URI into the assembly named after the manufacturer with ".SmartSearch"
    /// appended; for example, "Images/x.png" resolves to component/Resources/Images/x.png inside
    /// that assembly.
    /// </summary>
    public static string GetResourcePath(string name)
    {
      return $"pack://application:,,,/{ManufacturerName}.SmartSearch;component/Resources/{name}";
    }
  }
}
