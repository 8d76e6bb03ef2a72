/*
 * Which crossing direction of a line counts: A to B, B to A, or both.
 */
namespace SmartSearch.Plugin.Common.Roi
{
    internal enum LineDirection
    {
        Direction_A_B,
        Direction_B_A,
        Direction_ALL,
    }
}
