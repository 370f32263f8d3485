/*
 * Three counts, Total, Active and Inactive, with no rule here tying them together.
 */
namespace DairyPro.API.Models.Response
{
    public class MilkSaleCustomerStatsRow
    {
        public int Total    { get; set; }
        public int Active   { get; set; }
        public int Inactive { get; set; }
    }
}
