/*
 * Vehicle type labels held as exact strings with spaces and hyphens, such as "Fire engine",
 * "Pick-up" and "E-Scooter", so they must be compared by value and spelled exactly.
 */
namespace SmartSearch.Plugin.Server.Metadata;

public class VehicleType
{
    /// <summary>
    /// Null rather than an empty string, so a comparison with == treats a missing type as null.
    /// </summary>
    public static readonly string None = null;
    public static readonly string Bicycle = "Bicycle";
    public static readonly string Motorcycle = "Motorcycle";
    public static readonly string Scooter = "Scooter";
    public static readonly string Ambulance = "Ambulance";
    public static readonly string FireEngine = "Fire engine";
    public static readonly string Car = "Car";
    public static readonly string SUV = "SUV";
    public static readonly string MPV = "MPV";
    public static readonly string Van = "Van";
    public static readonly string Pickup = "Pick-up";
    public static readonly string Bus = "Bus";
    public static readonly string MiniTruck = "Mini Truck";
    public static readonly string Truck = "Truck";
    public static readonly string Trailer = "Trailer";
    public static readonly string EScooter = "E-Scooter";
}
