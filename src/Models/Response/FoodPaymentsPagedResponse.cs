/*
 * Pairs a list of food payment rows with a total count; Data starts empty.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodPaymentsPagedResponse
    {
        public int                 Total { get; set; }
        public List<FoodPaymentRow> Data  { get; set; } = new();
    }
}
