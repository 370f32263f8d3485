/*
 * Input shapes for editing a center's details, its map location, and a single key/value setting.
 * Only center names and status are non-nullable, and they start from defaults.
 */
namespace DairyPro.API.Models.Request
{
    public class UpdateCenterRequest
    {
        public string  CenterNameMT    { get; set; } = "";
        public string  CenterNameEn    { get; set; } = "";
        public string? Village         { get; set; }
        public string? Taluka          { get; set; }
        public string? District        { get; set; }
        public string? State           { get; set; }
        public string? AddressMT       { get; set; }
        public string? ChillingCenter  { get; set; }
        public string? VehicleRoute    { get; set; }
        public string? Block           { get; set; }
        /// <summary>
        /// Falls back to "Active" when the client omits it.
        /// </summary>
        public string  Status          { get; set; } = "Active";
    }

    public class UpdateLocationRequest
    {
        /// <summary>
        /// Coordinates are plain strings, so no numeric format or range is enforced here.
        /// </summary>
        public string Latitude  { get; set; } = "";
        public string Longitude { get; set; } = "";
    }

    public class UpdateSettingRequest
    {
        public string  Key   { get; set; } = "";
        /// <summary>
        /// Nullable, so a setting can be sent with no value at all.
        /// </summary>
        public string? Value { get; set; }
    }
}
