/*
 * Request bodies for adding a farmer and for updating one; the update inherits every field of the
 * add request and adds the id of the farmer to change.
 */
namespace DairyPro.API.Models.Request
{
    public class AddFarmerRequest
    {
        /// <summary>
        /// FarmerCode may be null, and no attribute here requires it.
        /// </summary>
        public string? FarmerCode    { get; set; }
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
    }

    public class UpdateFarmerRequest : AddFarmerRequest
    {
        public int FarmerId { get; set; }
    }
}
