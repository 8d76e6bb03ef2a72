/*
 * Holds the person attributes of an ObjectData. The + operator merges the text attributes into
 * comma lists and keeps image fields by likelihood. Empty image strings and Rect.Empty boxes mark
 * values that were never supplied, which GetBoundingBox and GetObjectImage test for.
 */
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class HumanData
    {
        public string age;
        public string gender;
        public string mask;
        public string hat;
        public string glasses;
        public string helmet;
        public string vest;
        public string faceImageUrl;
        public string faceImage = string.Empty;
        public Rect faceBox = Rect.Empty;
        public double topColorLikelihood;
        public string topColorName;
        public double bottomColorLikelihood;
        public string bottomColorName;
        public string humanImageUrl;
        public string humanImage = string.Empty;

        public Rect humanBox = Rect.Empty;
    }
}
