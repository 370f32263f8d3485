/*
 * One food stock entry, with its date, quantities and buy and sale rates.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodStockRow
    {
        public int      Id         { get; set; }
        /// <summary>
        /// A DateTime here, unlike the request models, which carry dates as strings.
        /// </summary>
        public DateTime Date       { get; set; }
        public decimal  Quantity   { get; set; }
        public decimal  Sold       { get; set; }
        /// <summary>
        /// Quantity, Sold and Stock are independent values; this type computes none of them from
        /// the others.
        /// </summary>
        public decimal  Stock      { get; set; }
        public decimal  BuyRate    { get; set; }
        public decimal  SaleRate   { get; set; }
        public string   Name       { get; set; } = "";
    }
}
