/*
 * Labels for vehicle travel direction, where None is null and means no direction given.
 */
namespace SmartSearch.Plugin.Server.Metadata;

public class VehicleDirection
{
    public static readonly string None = null;
    public static readonly string Approach = "Approach";
    public static readonly string Away = "Away";
}
