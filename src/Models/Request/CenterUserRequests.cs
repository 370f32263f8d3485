/*
 * Request bodies for a centre's billing details, for adding a user to a centre and for recording a
 * subscription. None carry validation attributes, so omitted text fields stay null or empty.
 */
namespace DairyPro.API.Models.Request
{
    public class UpdateBillingRequest
    {
        public string? Name    { get; set; }
        public string? Address { get; set; }
        public string? Pincode { get; set; }
        public string? Phone   { get; set; }
        public string? Email   { get; set; }
        public string? GSTIN   { get; set; }
    }

    public class AddCenterUserRequest
    {
        public string Name   { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Role   { get; set; } = "";
    }

    public class AddSubscriptionRequest
    {
        public string  PlanName { get; set; } = "";
        public decimal Amount   { get; set; }
        /// <summary>
        /// The dates are plain strings and are not parsed here.
        /// </summary>
        public string  FromDate { get; set; } = "";
        public string  ToDate   { get; set; } = "";
    }
}
