/*
 * Query and body models for milk-sale customers and milk sales. The lists take optional filters
 * and paging that defaults to page 1 of 20 rows, and the add request carries one sale's values.
 */
namespace DairyPro.API.Models.Request
{
    public class GetMilkSaleCustomersRequest
    {
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class GetMilkSalesRequest
    {
        /// <summary>
        /// SaleDate defaults to an empty string, not to null like Shift and MilkType.
        /// </summary>
        public string  SaleDate { get; set; } = "";
        public string? Shift    { get; set; }
        public string? MilkType { get; set; }
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class AddMilkSaleRequest
    {
        public int     CustomerCode { get; set; }
        public string  Date         { get; set; } = "";
        public string  Shift        { get; set; } = "";
        public string  MilkType     { get; set; } = "";
        public decimal Liter        { get; set; }
        public decimal FAT          { get; set; }
        public decimal SNF          { get; set; }
        public decimal CLR          { get; set; }
        /// <summary>
        /// Rate, Amount and Paid all come from the caller, and nothing here derives Amount from
        /// Liter and Rate.
        /// </summary>
        public decimal Rate         { get; set; }
        public decimal Amount       { get; set; }
        public decimal Paid         { get; set; }
    }
}
