/*
 * Kinds of configurable actions: HTTP POST, HTTP GET, or audio broadcast.
 */
namespace SmartSearch.Plugin.Client.CustomConfig
{
    public enum ActionKind
    {
        HttpPost,
        HttpGet,
        AudioBroadcast,        
    }
}
