/*
 * Presence labels for worn items, with helpers that update a stored label and ignore null, empty
 * or "-" input.
 */
namespace SmartSearch.Plugin.Server.Metadata;

public class WearType
{
    /// <summary>
    /// Returns false and leaves origin untouched when the value was ignored.
    /// </summary>
    public static bool Set(ref string origin, string value)
    {
        if (value == null || value == string.Empty || value == "-")
        {
            return false;
        }

        origin = value;
        return true;
    }

    /// <summary>
    /// Present always wins: Absent followed by Present gives Present, and Present followed by
    /// Absent stays Present.
    /// </summary>
    public static void Merge(ref string origin, string value)
    {
        if (value == null || value == string.Empty || value == "-")
        {
            return;
        }

        if (origin == WearType.Present)
        {
            return;
        }

        origin = value;
    }

    public static readonly string None = null;
    public static readonly string Present = "Present";
    public static readonly string Absent = "Absent";
}
