using System.Collections.Generic;

namespace SmartSearch.Plugin.Common.Roi
{
    /// <summary>
    /// ROI data for one region. A single CGI response may return multiple regions.
    /// </summary>
    internal sealed class RoiRegion
    {
        /// <summary>
        /// Index becomes part of the overlay name, so it should be unique among a feature's
        /// regions.
        /// </summary>
        public int Index;
        public bool Enabled;
        public int DetectionObject;
        public int Direction;              // LineCross
        /// <summary>
        /// Points are in the Web UI canvas coordinates.
        /// </summary>
        public List<(double x, double y)> Points;
    }
}
