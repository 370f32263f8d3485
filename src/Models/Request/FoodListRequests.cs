/*
 * Query and body models for food sales, food stock and food dealers. List requests take optional
 * filters and paging that defaults to page 1 of 20 rows, while add requests carry the new record's
 * fields.
 */
namespace DairyPro.API.Models.Request
{
    public class GetFoodSalesRequest
    {
        /// <summary>
        /// Dates are strings, null when not given.
        /// </summary>
        public string? FromDate { get; set; }
        public string? ToDate   { get; set; }
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class GetFoodStockRequest
    {
        public bool    StockOnly { get; set; }
        public string? Search    { get; set; }
    }

    public class AddFoodStockRequest
    {
        /// <summary>
        /// Name and Date default to empty strings and the amounts to 0 when omitted.
        /// </summary>
        public string  Name     { get; set; } = "";
        public string  Date     { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal BuyRate  { get; set; }
        public decimal SaleRate { get; set; }
    }

    public class GetFoodDealersRequest
    {
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class AddFoodDealerRequest
    {
        public string  Name     { get; set; } = "";
        public string? Mobile   { get; set; }
        public string? Address  { get; set; }
        public string? Village  { get; set; }
        public string? Taluka   { get; set; }
        public string? District { get; set; }
        public string? Details  { get; set; }
        /// <summary>
        /// Status is "Active" unless the caller sends another value.
        /// </summary>
        public string  Status   { get; set; } = "Active";
    }

    public class GetFoodDealerPaymentsRequest
    {
        /// <summary>
        /// IncludePaid is false when omitted.
        /// </summary>
        public bool    IncludePaid { get; set; }
        public string? Search      { get; set; }
        public int     Page        { get; set; } = 1;
        public int     PageSize    { get; set; } = 20;
    }
}
