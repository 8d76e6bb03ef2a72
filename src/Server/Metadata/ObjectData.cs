/*
 * Accumulates detections of one object into a single record and filters records for search. The +
 * operator folds a newer ObjectData into an older one in place. Descriptive text attributes merge
 * into comma-delimited lists of distinct values. Image and image-URL fields are replaced only when
 * the newer detection's likelihood beats the one recorded per attribute in attrLikelihood, which
 * init must build first. Static helpers pick a box or image for each object type and match the
 * comma lists against filters by subsequence, exact value or speed range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.RegularExpressions;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class ObjectData
    {
        public string guid;
        public string imageUrl;
        public ObjType objType;
        public string objectId;
        public DateTime dateTime;
        public double likelihood;
        public uint analyticsTime;
        public string image = string.Empty;
        public VehicleData vehicle;
        public HumanData human;
        
        /// <summary>
        /// One likelihood per ObjAttr slot, indexed by (int)ObjAttr; it stays null until init runs,
        /// so setValue throws on a record that was never initialised.
        /// </summary>
        private List<double> attrLikelihood; 
        
        /// <summary>
        /// Two likelihoods closer than this count as a tie in setValue; for example 0.6 and 0.6004
        /// differ by 0.0004 and are treated as equal.
        /// </summary>
        private const double MIN_LIKE = 0.001;
        /// <summary>
        /// Placeholder values treated the same as a missing value; the plate helpers also reject
        /// InvalidPlate and the Adr helpers reject InvalidAdr.
        /// </summary>
        private const string InvalidValue = "-";
        private const string InvalidPlate = "No Plates";
        private const string InvalidAdr = "Unknown";



        /// <summary>
        /// Creates both sub-records so the + operator and the static helpers can read vehicle and
        /// human fields without null checks, whatever objType the record ends up with.
        /// </summary>
        public ObjectData()
        {
            vehicle = new VehicleData();
            human = new HumanData();
        }
        /// <summary>
        /// Seeds every attribute slot with the record's own likelihood, so likelihood must be set
        /// first, and this must run on the left operand of + before + tries to set any image field.
        /// </summary>
        public void init()
        {
            attrLikelihood = Enumerable.Repeat(likelihood, (int)ObjAttr.AttrMax).ToList();
        }
        /// <summary>
        /// A merge delegate folds a value into origin; a set delegate replaces origin and reports
        /// whether it accepted the value, which decides whether the stored likelihood moves.
        /// </summary>
        private delegate void FnMerge(ref string origin, string value);
        private delegate bool FnSet(ref string origin, string value);

        /// <summary>
        /// An empty or placeholder origin takes the value outright and records next.likelihood even
        /// if that is lower than the stored one. Otherwise the value wins only with a strictly
        /// higher likelihood, and a near tie goes to fnMerge when one is given. For example, stored
        /// 0.6 with next 0.8 replaces and stores 0.8, while next 0.5 keeps the old value. The slot
        /// moves only when fnSet accepts the value, so a refused placeholder leaves both origin and
        /// likelihood alone.
        /// </summary>
        private void setValue(
          ref string origin,
          string value,
          ObjAttr attrIdx,
          ObjectData next,
          FnSet fnSet,
          FnMerge fnMerge)
        {
            double storedLikelihood = this.attrLikelihood[(int)attrIdx];
            if (origin == null || origin == string.Empty || origin == InvalidValue)
            {
                if (fnSet(ref origin, value))
                    this.attrLikelihood[(int)attrIdx] = next.likelihood;
            }
            else if (storedLikelihood < next.likelihood)
            {
                if (fnSet(ref origin, value))
                    this.attrLikelihood[(int)attrIdx] = next.likelihood;
            }
            else if (Math.Abs(storedLikelihood - next.likelihood) < MIN_LIKE && fnMerge != null)
            {
                fnMerge(ref origin, value);
            }
        }

        /// <summary>
        /// Refuses null, empty and InvalidValue so a missing reading never overwrites a real one;
        /// the false result keeps setValue from recording the new likelihood.
        /// </summary>
        private static bool SetValue(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue)
                return false;
            origin = value;
            return true;
        }

        /// <summary>
        /// A single value stays plain text; once a second distinct value arrives it becomes a
        /// comma-wrapped list, and the leading comma marks that list form. Example: origin "red"
        /// plus "blue" gives ",red,blue,". A later "red" is found as ",red," and skipped, while
        /// "white" gives ",red,blue,white,". Missing or placeholder values never displace anything,
        /// and an empty or placeholder origin simply takes the new value.
        /// </summary>
        private static void MergeValue(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue)
                return;
            if (origin == null || origin == string.Empty || origin == InvalidValue)
            {
                origin = value;
                return;
            }
            if (string.IsNullOrEmpty(origin) || origin[0] != ',')
            {
                if (origin == value)
                    return;
                origin = $",{origin},{value},";
            }
            else
            {
                // Wrapping the value in commas makes the search match whole items only, so "re" is
                // not found inside ",red,".
                var words = $",{value},";
                if (origin.Contains(words))
                    return;
                origin = origin + value + ",";
            }
        }

        /// <summary>
        /// Same as SetValue but also refuses InvalidPlate, so that string never replaces a plate or
        /// raises its likelihood.
        /// </summary>
        private static bool SetPlate(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue || value == InvalidPlate)
                return false;
            origin = value;
            return true;
        }

        /// <summary>
        /// Same list-building rules as MergeValue, with InvalidPlate treated as missing on both
        /// sides: a real plate replaces it, and it is never added to a list.
        /// </summary>
        private static void MergePlate(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue || value == InvalidPlate)
                return;
            if (origin == null || origin == string.Empty || origin == InvalidValue || origin == InvalidPlate)
            {
                origin = value;
                return;
            }
            if (string.IsNullOrEmpty(origin) || origin[0] != ',')
            {
                if (origin == value)
                    return;
                origin = $",{origin},{value},";
            }
            else
            {
                var valueWithComma = $",{value},";
                if (origin.Contains(valueWithComma))
                    return;
                origin = origin + value + ",";
            }
        }

        /// <summary>
        /// Same as SetValue but also refuses InvalidAdr.
        /// </summary>
        private static bool SetAdr(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue || value == InvalidAdr)
                return false;
            origin = value;
            return true;
        }

        /// <summary>
        /// Same list-building rules as MergeValue, with InvalidAdr treated as missing on both
        /// sides, so it is replaced by any real value and never listed.
        /// </summary>
        private static void MergeAdr(ref string origin, string value)
        {
            if (value == null || value == string.Empty || value == InvalidValue || value == InvalidAdr)
                return;
            if (origin == null || origin == string.Empty || origin == InvalidValue || origin == InvalidAdr)
            {
                origin = value;
                return;
            }
            if (string.IsNullOrEmpty(origin) || origin[0] != ',')
            {
                if (origin == value)
                    return;
                origin = $",{origin},{value},";
            }
            else
            {
                var valueWithComma = $",{value},";
                if (origin.Contains(valueWithComma))
                    return;
                origin = origin + value + ",";
            }
        }
        /// <summary>
        /// Mutates and returns pre itself, not a copy, so every other reference to pre sees the
        /// merged values; pre's attrLikelihood must already exist via init. objType is taken from
        /// next, and only the sub-record for that type is merged, so fields of the other type stay
        /// as pre had them. Text attributes merge regardless of likelihood, while image fields go
        /// through setValue. Fields not handled below, such as guid, dateTime, likelihood and the
        /// boxes, keep pre's values.
        /// </summary>
        public static ObjectData operator +(ObjectData pre, ObjectData next)
        {
            ObjectData objectData = pre;
            objectData.objType = next.objType;
            if (next.objType == ObjType.ObjType_Vehicle)
            {
                if (next.vehicle.plateNumber != null)
                    ObjectData.MergePlate(ref objectData.vehicle.plateNumber, next.vehicle.plateNumber);
                if (next.vehicle.plateAdr != null)
                    ObjectData.MergeAdr(ref objectData.vehicle.plateAdr, next.vehicle.plateAdr);
                if (next.vehicle.plateType != null)
                    ObjectData.MergeValue(ref objectData.vehicle.plateType, next.vehicle.plateType);
                if (next.vehicle.countryCode != null)
                    ObjectData.MergeValue(ref objectData.vehicle.countryCode, next.vehicle.countryCode);
                if (next.vehicle.plateColor != null)
                    ObjectData.MergeValue(ref objectData.vehicle.plateColor, next.vehicle.plateColor);
                if (next.vehicle.region != null)
                    ObjectData.MergeValue(ref objectData.vehicle.region, next.vehicle.region);
                if (next.vehicle.brand != null)
                    ObjectData.MergeValue(ref objectData.vehicle.brand, next.vehicle.brand);
                if (next.vehicle.vehicleType != null)
                    ObjectData.MergeValue(ref objectData.vehicle.vehicleType, next.vehicle.vehicleType);
                if (next.vehicle.direction != null)
                    ObjectData.MergeValue(ref objectData.vehicle.direction, next.vehicle.direction);
                if (next.vehicle.speed != null)
                    ObjectData.MergeValue(ref objectData.vehicle.speed, next.vehicle.speed);
                if (next.vehicle.vehicleColor != null)
                    ObjectData.MergeValue(ref objectData.vehicle.vehicleColor, next.vehicle.vehicleColor);
                // Image URLs keep the reading with the highest likelihood instead of accumulating;
                // null is skipped here and placeholders are refused by SetValue.
                if (next.vehicle.plateImageUrl != null)
                    objectData.setValue(ref objectData.vehicle.plateImageUrl, next.vehicle.plateImageUrl, ObjAttr.PlateImageUrl, next, SetValue, null);
                // Image strings default to empty, so this comparison skips images that next did
                // not carry; a null image still reaches SetValue, which refuses it.
                if (next.vehicle.plateImage != string.Empty)
                    objectData.setValue(ref objectData.vehicle.plateImage, next.vehicle.plateImage, ObjAttr.PlateImage, next, SetValue, null);
                if (next.vehicle.adrImageUrl != null)
                    objectData.setValue(ref objectData.vehicle.adrImageUrl, next.vehicle.adrImageUrl, ObjAttr.AdrImageUrl, next, SetValue, null);
                if (next.vehicle.adrImage != string.Empty)
                    objectData.setValue(ref objectData.vehicle.adrImage, next.vehicle.adrImage, ObjAttr.AdrImage, next, SetValue, null);
                if (next.vehicle.vehicleImageUrl != null)
                    objectData.setValue(ref objectData.vehicle.vehicleImageUrl, next.vehicle.vehicleImageUrl, ObjAttr.VehicleImageUrl, next, SetValue, null);
                if (next.vehicle.vehicleImage != string.Empty)
                    objectData.setValue(ref objectData.vehicle.vehicleImage, next.vehicle.vehicleImage, ObjAttr.VehicleImage, next, SetValue, null);

            }
            else if (next.objType == ObjType.ObjType_Human)
            {

                if (next.human.age != null)
                    ObjectData.MergeValue(ref objectData.human.age, next.human.age);
                if (next.human.gender != null)
                    ObjectData.MergeValue(ref objectData.human.gender, next.human.gender);
                if (next.human.mask != null)
                    ObjectData.MergeValue(ref objectData.human.mask, next.human.mask);
                if (next.human.hat != null)
                    ObjectData.MergeValue(ref objectData.human.hat, next.human.hat);
                if (next.human.glasses != null)
                    ObjectData.MergeValue(ref objectData.human.glasses, next.human.glasses);
                if (next.human.helmet != null)
                    ObjectData.MergeValue(ref objectData.human.helmet, next.human.helmet);
                if (next.human.vest != null)
                    ObjectData.MergeValue(ref objectData.human.vest, next.human.vest);
                if (next.human.topColorName != null)
                    ObjectData.MergeValue(ref objectData.human.topColorName, next.human.topColorName);
                if (next.human.bottomColorName != null)
                    ObjectData.MergeValue(ref objectData.human.bottomColorName, next.human.bottomColorName);
                if (next.human.faceImageUrl != null)
                    objectData.setValue(ref objectData.human.faceImageUrl, next.human.faceImageUrl, ObjAttr.FaceImageUrl, next, SetValue, null);
                if (next.human.faceImage != string.Empty)
                    objectData.setValue(ref objectData.human.faceImage, next.human.faceImage, ObjAttr.FaceImage, next, SetValue, null);
                if (next.human.humanImageUrl != null)
                    objectData.setValue(ref objectData.human.humanImageUrl, next.human.humanImageUrl, ObjAttr.HumanImageUrl, next, SetValue, null);
                if (next.human.humanImage != string.Empty)
                    objectData.setValue(ref objectData.human.humanImage, next.human.humanImage, ObjAttr.HumanImage, next, SetValue, null);
            }
            // The general image fields are handled for every object type, including types that
            // matched neither branch above.
            if (next.imageUrl != null)
                objectData.setValue(ref objectData.imageUrl, next.imageUrl, ObjAttr.ImageUrl, next, SetValue, null);
            if (next.image != string.Empty)
                objectData.setValue(ref objectData.image, next.image, ObjAttr.Image, next, SetValue, null);
            return objectData;
        }


        /// <summary>
        /// Prefers the whole vehicle or body box and falls back to the plate or face box when the
        /// larger one was never set; the fallback may itself be Rect.Empty. Any other objType
        /// yields new Rect(), a zero-size rectangle at the origin that is not Rect.Empty.
        /// </summary>
        public static Rect GetBoundingBox(ObjectData data)
        {
            if (data.objType == ObjType.ObjType_Vehicle)
            {
                if (data.vehicle.vehicleBox == Rect.Empty)
                    return data.vehicle.plateBox;
                return data.vehicle.vehicleBox;
            }
            if (data.objType != ObjType.ObjType_Human)
                return new Rect();
            if (data.human.humanBox == Rect.Empty)
                return data.human.faceBox;
            return data.human.humanBox;
        }
        /// <summary>
        /// Prefers the plate image over the vehicle image, the reverse of GetBoundingBox's order,
        /// and the body image over the face image. Other objTypes give an empty string. A null
        /// humanImage is not equal to string.Empty, so it is returned as null.
        /// </summary>
        public static string GetObjectImage(ObjectData data)
        {
            if (data.objType != ObjType.ObjType_Vehicle)
            {
                if (data.objType != ObjType.ObjType_Human)
                    return string.Empty;
                if (!(data.human.humanImage != string.Empty))
                    return data.human.faceImage;
                return data.human.humanImage;
            }
            if (data.vehicle.plateImage == string.Empty)
                return data.vehicle.vehicleImage;
            return data.vehicle.plateImage;
        }



        /// <summary>
        /// Maps detection labels to object types: several labels, including lowercase "helmet", map
        /// to human, and each listed VehicleType value maps to vehicle. Lookups use the default
        /// case-sensitive ordinal comparer. The initializer calls Add, so a VehicleType value equal
        /// to another key would throw when the type is first initialised.
        /// </summary>
        public static Dictionary<string, ObjType> DicObjType = new Dictionary<string, ObjType>
        {
            { "Human", ObjType.ObjType_Human },
            { "Face", ObjType.ObjType_Human },
            { "helmet", ObjType.ObjType_Human },
            { "Vehicle", ObjType.ObjType_Vehicle },
            { VehicleType.Bicycle, ObjType.ObjType_Vehicle },
            { VehicleType.Motorcycle, ObjType.ObjType_Vehicle },
            { VehicleType.Scooter, ObjType.ObjType_Vehicle },
            { VehicleType.EScooter, ObjType.ObjType_Vehicle },
            { VehicleType.Ambulance, ObjType.ObjType_Vehicle },
            { VehicleType.FireEngine, ObjType.ObjType_Vehicle },
            { VehicleType.Car, ObjType.ObjType_Vehicle },
            { VehicleType.SUV, ObjType.ObjType_Vehicle },
            { VehicleType.MPV, ObjType.ObjType_Vehicle },
            { VehicleType.Van, ObjType.ObjType_Vehicle },
            { VehicleType.Pickup, ObjType.ObjType_Vehicle },
            { VehicleType.Bus, ObjType.ObjType_Vehicle },
            { VehicleType.MiniTruck, ObjType.ObjType_Vehicle },
            { VehicleType.Truck, ObjType.ObjType_Vehicle },
            { VehicleType.Trailer, ObjType.ObjType_Vehicle }
        };
        /// <summary>
        /// Greedy two-pointer scan: each character of str that matches the next needed filter
        /// character advances index2, so the filter's characters must appear in order but need not
        /// be adjacent. Example: "abcde" with "ace" ends with index2 at 3 and returns true, while
        /// "aec" matches 'a' and 'e' and then runs out waiting for 'c'. An empty filter returns
        /// false, and the comparison is case-sensitive.
        /// </summary>
        public static bool IsSubsequence(string str, string filter)
        {
            if (filter == null || filter == string.Empty)
                return false;
            if (str == null || str == string.Empty || filter.Length > str.Length)
                return false;
            int index1 = 0;
            int index2 = 0;
            while (index1 < str.Length && index2 < filter.Length)
            {
                if (str[index1] == filter[index2])
                    ++index2;
                ++index1;
            }
            return index2 == filter.Length;
        }

        /// <summary>
        /// A blank filter means no restriction and matches everything, even a null value. The value
        /// is lowercased and split on commas so each item of a merged list is tested on its own,
        /// and the empty pieces from the list's outer commas are skipped. Example: ",Red,Blue,"
        /// with filter " BL " tests "red" and then "blue", and matches on "blue".
        /// </summary>
        public static bool ContainSubsequence(string val, string selectFilter)
        {
            string lower = selectFilter?.Trim().ToLower();
            if (lower == null || lower == string.Empty)
                return true;
            if (val == null)
                return false;
            foreach (string str in val.ToLower().Split(','))
            {
                if (str != null && str != string.Empty && ObjectData.IsSubsequence(str, lower))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests each comma-separated item for an exact, case-sensitive match in selectedVal, which
        /// must not be null. Example: selectedVal ["Car"] matches ",Bus,Car," but not ",bus,car,".
        /// </summary>
        public static bool ContainValue(List<string> selectedVal, string val)
        {
            if (val == null)
                return false;
            foreach (string str in val.Split(','))
            {
                if (str != null && str != string.Empty && selectedVal.Contains(str))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Takes the first run of digits in an item, so "45 km/h" reads as 45 and "12.5" as 12.
        /// </summary>
        private static readonly Regex SpeedPattern = new Regex("\\d+", RegexOptions.Compiled);

        /// <summary>
        /// filterCond 1 asks for a speed of at least speedValue and 2 for at most speedValue, both
        /// inclusive, and the first item that satisfies it returns true. Any other filterCond logs
        /// an error for each parsed item and ends in false. Items with no digits, or with a digit
        /// run too long for int, are skipped. Example: ",30,80," with filterCond 1 and speedValue
        /// 60 skips 30 and returns true on 80.
        /// </summary>
        public static bool ContainSpeed(int filterCond, int speedValue, string val)
        {
            try
            {
                if (val == null)
                    return false;
                foreach (string str in val.Split(','))
                {
                    if (str != null && str != string.Empty)
                    {
                        Match match = ObjectData.SpeedPattern.Match(str);
                        int result;
                        if (match.Success && int.TryParse(match.Value, out result))
                        {
                            if (filterCond == 1)
                            {
                                if (result >= speedValue)
                                    return true;
                                continue;
                            }
                            if (filterCond == 2)
                            {
                                if (result <= speedValue)
                                    return true;
                                continue;
                            }
                            Common.StaticLogger.Error(string.Format("ContainSpeed Invalid RangeCondition:{0}", filterCond));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as no match rather than thrown to the caller.
                Common.StaticLogger.Error("ContainSpeed Exception: " + ex.Message);
            }
            return false;
        }
    }
}
