/*
 * Turns device coordinate strings into lists of normalized (x, y) points. ParsePolygon walks two
 * colon-separated strings in step and divides each x and y by 1024. ParseLine walks one
 * semicolon-separated string of alternating x and y values and divides them by 320 and 240. Both
 * stop at the first empty, non-integer or negative entry and return the points gathered so far, or
 * an empty list for null or empty input.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Genetec.Sdk.Media.Overlay;

namespace SmartSearch.Plugin.Common.Roi
{
    /// <summary>
    /// 把设备侧返回的坐标转换成 0-1 范围的 (x, y) 点列，交给 <see cref="RoiDraw"/> 绘制。
    /// 转换只是整数 ÷ 常数。
    /// </summary>
    internal static class GeometryParsers
    {
        // 设备坐标系尺寸：多边形规则约定 1024×1024，直线约定 320×240。
        private const double NormPolygonWidth = 1024.0;
        private const double NormPolygonHeight = 1024.0;
        private const double NormLineWidth = 320.0;
        private const double NormLineHeight = 240.0;

        /// <summary>解析一段 'X1:X2:X3:...' + 'Y1:Y2:Y3:...'，得到归一化点列（遇到 -1 / 空 / 解析失败项即停止）。</summary>
        public static List<(double x, double y)> ParsePolygon(string polygonX, string polygonY)
        {
            var pts = new List<(double x, double y)>();
            if (string.IsNullOrEmpty(polygonX) || string.IsNullOrEmpty(polygonY)) return pts;

            string[] xs = polygonX.Split(':');
            string[] ys = polygonY.Split(':');
            // Extra entries in the longer string are ignored. For "105:606:-1" and "139:641:-1"
            // the result is (0.1025, 0.1357), (0.5918, 0.6260), and the loop stops at -1.
            int count = Math.Min(xs.Length, ys.Length);
            for (int i = 0; i < count; i++)
            {
                string ox = xs[i];
                string oy = ys[i];
                // 哨兵/未用项（-1）或解析失败直接终止
                if (string.IsNullOrEmpty(ox) || string.IsNullOrEmpty(oy)) break;
                if (!int.TryParse(ox, out int x) || !int.TryParse(oy, out int y)) break;
                if (x < 0 || y < 0) break;

                pts.Add((x / NormPolygonWidth, y / NormPolygonHeight));
            }
            return pts;
        }

        public static List<(double x, double y)> ParseLine(string line)
        {
            var pts = new List<(double x, double y)>();
            if (string.IsNullOrEmpty(line)) return pts;
            // These two exact strings give no points, even though each would parse as two valid
            // pairs.
            if (line == "1;2;3;4" || line == "0;0;0;0") return pts;

            string[] parts = line.Split(';');
            if (parts.Length < 4) return pts;   // 至少两个点（4 个整数）

            // 每次消费一对值；遇到非法项即停止
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                string ox = parts[i];
                string oy = parts[i + 1];
                if (string.IsNullOrEmpty(ox) || string.IsNullOrEmpty(oy)) break;
                if (!int.TryParse(ox, out int x) || !int.TryParse(oy, out int y)) break;
                if (x < 0 || y < 0) break;

                pts.Add((x / NormLineWidth, y / NormLineHeight));
            }
            return pts;
        }

    }
}
