/*
 * Pairs a list of advance rows with a total count; Data starts as an empty list rather than null.
 */
namespace DairyPro.API.Models.Response
{
    public class AdvancePagedResponse
    {
        public int TotalCount { get; set; }
        public List<AdvanceRow> Data { get; set; } = new List<AdvanceRow>();
    }
}
