/*
 * Pairs a list of milk sale rows with a total count; Data starts empty.
 */
namespace DairyPro.API.Models.Response
{
    public class MilkSalePagedResponse
    {
        public int            TotalCount { get; set; }
        public List<MilkSaleRow> Data    { get; set; } = new();
    }
}
