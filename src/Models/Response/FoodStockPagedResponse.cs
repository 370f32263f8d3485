/*
 * Pairs a list of food stock rows with a total count; Data starts empty.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodStockPagedResponse
    {
        public int            Total { get; set; }
        public List<FoodStockRow> Data { get; set; } = new();
    }
}
