/*
 * Refresh schedule choices, from manual only up to once every 24 hours.
 */
namespace SmartSearch.Plugin.Common.Request
{
    public enum RefreshFrequencyKind
    {
        Manually,
        Every10Minutes,
        Every30Minutes,
        Every1Hour,
        Every24Hour,
    }
}
