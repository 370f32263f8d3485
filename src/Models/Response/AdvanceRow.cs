/*
 * Row shapes for advance, invoice and deduction-type lists. DeductionService fills
 * DeductionTypeRow from the columns of usp_Deduction_GetTypes, matching names without regard to
 * case.
 */
namespace DairyPro.API.Models.Response
{
    public class AdvanceRow
    {
        public int     SrNo    { get; set; }
        public string  Code    { get; set; } = "";
        public string  Name    { get; set; } = "";
        public decimal Amount  { get; set; }
        public decimal Paid    { get; set; }
        /// <summary>
        /// Balance is carried as given; nothing here computes it from Amount and Paid.
        /// </summary>
        public decimal Balance { get; set; }
    }

    public class InvoiceRow
    {
        /// <summary>
        /// InvoiceRow's totals are likewise supplied by its query, not computed here.
        /// </summary>
        public int     FarmerId       { get; set; }
        public string  Code           { get; set; } = "";
        public string  Name           { get; set; } = "";
        public decimal Quantity       { get; set; }
        public decimal MilkAmount     { get; set; }
        public decimal TotalDeduction { get; set; }
        public decimal TotalAmount    { get; set; }
        public decimal Balance        { get; set; }
        public decimal Payment        { get; set; }
    }

    public class DeductionTypeRow
    {
        public int    Id   { get; set; }
        public string Name { get; set; } = "";
    }
}
