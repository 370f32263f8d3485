/*
 * Pairs a list of invoice rows with a total count; Data starts as an empty list.
 */
namespace DairyPro.API.Models.Response
{
    public class InvoicePagedResponse
    {
        public int TotalCount { get; set; }
        public List<InvoiceRow> Data { get; set; } = new List<InvoiceRow>();
    }
}
