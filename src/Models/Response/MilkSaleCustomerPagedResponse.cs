/*
 * One page of milk-sale customers, with a row count and separate total, active and inactive
 * counts, each set on its own.
 */
namespace DairyPro.API.Models.Response
{
    public class MilkSaleCustomerPagedResponse
    {
        public int TotalCount { get; set; }
        public int Total      { get; set; }
        public int Active     { get; set; }
        public int Inactive   { get; set; }
        public List<MilkSaleCustomerRow> Data { get; set; } = new();
    }
}
