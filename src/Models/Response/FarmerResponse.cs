/*
 * Farmer data returned to callers: the full record, counts of active and inactive farmers, and a
 * short lookup row of id, code, name and milk type.
 */
namespace DairyPro.API.Models.Response
{
    public class FarmerResponse
    {
        public int     FarmerId      { get; set; }
        public string  FarmerCode    { get; set; } = string.Empty;
        public string  FirstName     { get; set; } = string.Empty;
        public string  LastName      { get; set; } = string.Empty;
        public string? NameEnglish   { get; set; }
        public string? PhoneNumber   { get; set; }
        public string? MobileNumber  { get; set; }
        public int     MilkTypeId    { get; set; }
        public string? BankName      { get; set; }
        public string? BankBranch    { get; set; }
        public string? AccountNumber { get; set; }
        public string? IFSCCode      { get; set; }
        /// <summary>
        /// IsActive has no counterpart in the add and update requests.
        /// </summary>
        public bool    IsActive      { get; set; }
    }

    public class FarmerStatsResponse
    {
        public int Total    { get; set; }
        /// <summary>
        /// The three counts are set by whoever fills the object; Total is not computed from the
        /// other two.
        /// </summary>
        public int Active   { get; set; }
        public int Inactive { get; set; }
    }

    public class FarmerLookupRow
    {
        public int    FarmerId   { get; set; }
        public string FarmerCode { get; set; } = string.Empty;
        public string FarmerName { get; set; } = string.Empty;
        public int    MilkTypeId { get; set; }
    }
}
