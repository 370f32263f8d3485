/*
 * Pairs a list of food dealer rows with Total, Active and Inactive counts; Data starts empty
 * rather than null.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodDealersPagedResponse
    {
        public int            Total     { get; set; }
        public int            Active    { get; set; }
        public int            Inactive  { get; set; }
        public List<FoodDealerRow> Data { get; set; } = new();
    }
}
