/*
 * Pairs a list of food sale rows with a total count; Data starts empty.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodSalesPagedResponse
    {
        public int          Total { get; set; }
        public List<FoodSaleRow> Data { get; set; } = new();
    }
}
