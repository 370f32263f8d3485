/*
 * One page of collection rows, plus the count of all matching rows and the page that was asked
 * for.
 */
namespace DairyPro.API.Models.Response
{
    public class CollectionPagedResponse
    {
        public List<CollectionRow> Data { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page       { get; set; }
        public int PageSize   { get; set; }
    }
}
