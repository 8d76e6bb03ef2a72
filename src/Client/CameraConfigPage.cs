/*
 * Describes one node of a tree: a name, an optional url, and an observable collection of child
 * nodes of the same type.
 */
using System.Collections.ObjectModel;

namespace SmartSearch.Plugin.Client
{
    public class CameraConfigPage
    {
        public string? name
        {
            get; set;
        }

        public string? url
        {
            get; set;
        }

        public ObservableCollection<CameraConfigPage>? child
        {
            get; set;
        }
    }
}
