/*
 * Row shapes for the food sale, food dealer and food payment lists.
 */
namespace DairyPro.API.Models.Response
{
    public class FoodSaleRow
    {
        public int      Id          { get; set; }
        public int      PavtiNo     { get; set; }
        public string   Code        { get; set; } = "";
        public string   Name        { get; set; } = "";
        /// <summary>
        /// Date is a DateTime here, while the food requests send dates as strings.
        /// </summary>
        public DateTime Date        { get; set; }
        public string   Food        { get; set; } = "";
        public int      FoodStockId { get; set; }
        public decimal  Rate        { get; set; }
        public decimal  Quantity    { get; set; }
        public decimal  Amount      { get; set; }
        public string?  ReceiptNo   { get; set; }
        public bool     CashPayment { get; set; }
        /// <summary>
        /// FarmerId, FarmerCode and FarmerName are properties separate from Code and Name, and each
        /// is filled on its own.
        /// </summary>
        public int      FarmerId    { get; set; }
        public string   FarmerCode  { get; set; } = "";
        public string   FarmerName  { get; set; } = "";
    }

    public class FoodDealerRow
    {
        public int     Id       { get; set; }
        /// <summary>
        /// A dealer's Code is an int, unlike the string codes of the other rows.
        /// </summary>
        public int     Code     { get; set; }
        public string  Name     { get; set; } = "";
        public string? Mobile   { get; set; }
        public string? Address  { get; set; }
        public string? Village  { get; set; }
        public string? Taluka   { get; set; }
        public string? District { get; set; }
        public string? Details  { get; set; }
        /// <summary>
        /// Status defaults to "Active", as in AddFoodDealerRequest.
        /// </summary>
        public string  Status   { get; set; } = "Active";
    }

    public class FoodPaymentRow
    {
        public int     SrNo        { get; set; }
        public int     DealerId    { get; set; }
        public string  VendorName  { get; set; } = "";
        /// <summary>
        /// Credit, Debit and TotalAmount are carried as given; none is derived from the others
        /// here.
        /// </summary>
        public decimal Credit      { get; set; }
        public decimal Debit       { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
