/*
 * Carries the input for recording an advance against a farmer code, with the date kept as text and
 * an interest rate that may be left out.
 */
namespace DairyPro.API.Models.Request
{
    public class AddAdvanceRequest
    {
        public string   FarmerCode   { get; set; } = "";
        public decimal  Amount       { get; set; }
        public string?  Comments     { get; set; }
        public string   Date         { get; set; } = "";
        public decimal? InterestRate { get; set; }
    }
}
