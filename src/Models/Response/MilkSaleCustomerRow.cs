/*
 * A milk-sale customer as shown in listings; status defaults to "Active".
 */
namespace DairyPro.API.Models.Response
{
    public class MilkSaleCustomerRow
    {
        public int     Id          { get; set; }
        /// <summary>
        /// Code is an int here, while farmer codes elsewhere are strings.
        /// </summary>
        public int     Code        { get; set; }
        public string  Name        { get; set; } = "";
        public string  MilkType    { get; set; } = "";
        public string? Village     { get; set; }
        public string? PhoneNumber { get; set; }
        public string  Status      { get; set; } = "Active";
    }
}
