/*
 * Filters for a paged collection list; each filter may be null, and paging defaults to page 1 of
 * 20 rows.
 */
namespace DairyPro.API.Models.Request
{
    public class GetCollectionsRequest
    {
        public string? Date       { get; set; }
        public int?    Shift      { get; set; }
        public int?    MilkTypeId { get; set; }
        public string? Search     { get; set; }
        public int     Page       { get; set; } = 1;
        public int     PageSize   { get; set; } = 20;
    }
}
