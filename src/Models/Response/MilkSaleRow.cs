/*
 * One milk sale, holding quantity, quality readings, rate, amount, payment and date.
 */
namespace DairyPro.API.Models.Response
{
    public class MilkSaleRow
    {
        public int      Id      { get; set; }
        public int      Code    { get; set; }
        public string   Name    { get; set; } = "";
        /// <summary>
        /// Shift and Milk are text here, whereas CollectionRow carries numeric ids alongside
        /// separate name fields.
        /// </summary>
        public string   Shift   { get; set; } = "";
        public string   Milk    { get; set; } = "";
        public decimal  Liter   { get; set; }
        public decimal  FAT     { get; set; }
        public decimal  SNF     { get; set; }
        public decimal  CLR     { get; set; }
        public decimal  Rate    { get; set; }
        public decimal  Amount  { get; set; }
        /// <summary>
        /// Paid and Balance are stored values; nothing here derives Balance from Amount and Paid.
        /// </summary>
        public decimal  Paid    { get; set; }
        public decimal  Balance { get; set; }
        public DateTime Date    { get; set; }
    }
}
