/*
 * Holds the vehicle attributes that ObjectData's + operator merges. Text fields such as
 * plateNumber and vehicleColor accumulate as comma lists, while image and image-URL fields keep
 * the highest-likelihood value. Image strings start empty and boxes start as Rect.Empty so
 * unsupplied values can be told apart.
 */
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class VehicleData
    {
        public string plateColor;
        public string plateImageUrl;
        public string plateImage = string.Empty;
        public Rect plateBox = Rect.Empty;
        public string plateNumber;
        public string adrImageUrl;
        public string adrImage = string.Empty;
        public string plateAdr;
        public string countryCode;
        public string plateType;
        public string region;
        public string brand;
        public string speed;
        public string vehicleColor;
        public double vehicleColorLikelihood;
        public string vehicleImageUrl;
        public string vehicleImage = string.Empty;
        public Rect vehicleBox = Rect.Empty;
        public string vehicleType;
        public string direction;
    }
}
