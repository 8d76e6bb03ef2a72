/*
 * Attribute keys for detected objects, mostly URL and image pairs, plus object types; AttrMax, the
 * last key, equals the count of keys before it.
 */
namespace SmartSearch.Plugin.Server.Metadata
{
    public enum ObjAttr
    {
        PlateColor,
        PlateImageUrl,
        PlateImage,
        AdrImageUrl,
        AdrImage,
        VehicleImageUrl,
        VehicleImage,
        FaceImageUrl,
        FaceImage,
        HumanImageUrl,
        HumanImage,
        ImageUrl,
        Image,
        AttrMax,
    }

    public enum ObjType
    {
        ObjType_None,
        ObjType_Vehicle,
        ObjType_Human,
    }
}
