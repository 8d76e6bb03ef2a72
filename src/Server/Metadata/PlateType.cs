/*
 * Labels for licence-plate list types, where None is null and means no list.
 */
namespace SmartSearch.Plugin.Server.Metadata;

public class PlateType
{
    public static readonly string None = null;
    public static readonly string White = "White List";
    public static readonly string Black = "Black List";
    public static readonly string Visitor = "Visitor";
}
