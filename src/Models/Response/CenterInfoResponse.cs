/*
 * Read-side view of a center, combining the fields that UpdateCenterRequest edits with billing
 * details, coordinates and subscription information. Apart from the id, unique id, both names and
 * status, every field is nullable and may come back null.
 */
namespace DairyPro.API.Models.Response
{
    public class CenterInfoResponse
    {
        public int    CenterId          { get; set; }
        public string UniqueId          { get; set; } = "";
        public string CenterNameMT      { get; set; } = "";
        public string CenterNameEn      { get; set; } = "";
        /// <summary>
        /// The address has MT and En variants, like the center name, but UpdateCenterRequest only
        /// carries AddressMT.
        /// </summary>
        public string? AddressMT        { get; set; }
        public string? AddressEn        { get; set; }
        public string? Village          { get; set; }
        public string? Taluka           { get; set; }
        public string? District         { get; set; }
        public string? State            { get; set; }
        public string? ChillingCenter   { get; set; }
        public string? VehicleRoute     { get; set; }
        public string? Block            { get; set; }
        /// <summary>
        /// Defaults to "Active", matching UpdateCenterRequest.
        /// </summary>
        public string  Status           { get; set; } = "Active";
        public string? BillingName      { get; set; }
        public string? BillingAddress   { get; set; }
        public string? BillingPincode   { get; set; }
        public string? BillingPhone     { get; set; }
        public string? BillingEmail     { get; set; }
        public string? BillingGstin     { get; set; }
        /// <summary>
        /// Held as strings, in the same form as UpdateLocationRequest sends them.
        /// </summary>
        public string? Latitude         { get; set; }
        public string? Longitude        { get; set; }

        /// <summary>
        /// Subscription fields are nullable strings and may be left null.
        /// </summary>
        public string? SubscriptionName   { get; set; }
        public string? SubscriptionPeriod { get; set; }
        public string? SubscriptionStatus { get; set; }
    }
}
