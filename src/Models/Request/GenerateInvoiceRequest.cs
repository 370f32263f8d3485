/*
 * Request body for generating invoices over a date range, with one precomputed row of quantities
 * and amounts per farmer.
 */
namespace DairyPro.API.Models.Request
{
    public class GenerateInvoiceRequest
    {
        public string FromDate { get; set; } = "";
        public string ToDate   { get; set; } = "";
        /// <summary>
        /// The list starts out empty, so a body without Rows binds to an empty list rather than
        /// null.
        /// </summary>
        public List<InvoiceGenerateRow> Rows { get; set; } = new();
    }

    public class InvoiceGenerateRow
    {
        public int     FarmerId       { get; set; }
        public decimal Quantity       { get; set; }
        public decimal MilkAmount     { get; set; }
        public decimal TotalDeduction { get; set; }
        public decimal TotalAmount    { get; set; }
        public decimal Balance        { get; set; }
        public decimal Payment        { get; set; }
    }
}
