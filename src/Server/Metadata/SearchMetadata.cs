/*
 * Holds one search result: the merged ObjectData for a source, its timing values and a path of
 * timestamped points. The box starts as Rect.Empty so an unset box can be detected.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class TimedPoint
    {
        public Point Point;
        public DateTime Time;
    }
    public class SearchMetadata
    {
        public Guid sourceId;
        public ObjectData objData;
        public long updateTime;
        public DateTime triggerTime;
        public bool setTriggerTime;
        public List<TimedPoint> pathPoints = new List<TimedPoint>();
        public Rect box = Rect.Empty;
        public DateTime beginTime;
        public DateTime endTime;
    }

}
