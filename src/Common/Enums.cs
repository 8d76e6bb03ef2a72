/*
 * Shared enums for ROI shape kinds, ROI pending operations as distinct bits, ROI shown or hidden
 * status, and role configuration change flags.
 */
using System;

namespace SmartSearch.Plugin.Common
{
    public enum RoiGeometryKind
    {
        None,
        Polygon,
        Line,
    }

    public enum RoiOperations
    {
        None = 0,
        Hide = 1,
        Show = 2,
        Refresh = 4,
    }

    public enum RoiStatus
    {
        Hide,
        Show,
    }

    [Flags]
    public enum RoleConfigurationChange
    {
        None = 0,
        TsConfig = 1,
        TsCamAuth = 2,
        All = 0xFFFF,
    }
}
