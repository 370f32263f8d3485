/*
 * Query and body models for advance, invoice and deduction lists and for adding a deduction, with
 * paging that defaults to page 1 of 20 rows.
 */
namespace DairyPro.API.Models.Request
{
    public class GetAdvancesRequest
    {
        public bool    IncludePaid { get; set; }
        public string? Search      { get; set; }
        public int     Page        { get; set; } = 1;
        public int     PageSize    { get; set; } = 20;
    }

    public class GetInvoicesRequest
    {
        public string  FromDate { get; set; } = "";
        public string  ToDate   { get; set; } = "";
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class GetDeductionsRequest
    {
        public string? Search   { get; set; }
        public int     Page     { get; set; } = 1;
        public int     PageSize { get; set; } = 20;
    }

    public class AddDeductionRequest
    {
        /// <summary>
        /// DeductionService.AddAsync looks this code up among the centre's farmers not marked
        /// deleted, and it parses Date with DateTime.Parse. An unknown code gives NOT_FOUND, and
        /// unparsable text gives EXCEPTION.
        /// </summary>
        public string  FarmerCode      { get; set; } = "";
        public int     DeductionTypeId { get; set; }
        public decimal Amount          { get; set; }
        public string  Date            { get; set; } = "";
        public string? Comments        { get; set; }
    }
}
