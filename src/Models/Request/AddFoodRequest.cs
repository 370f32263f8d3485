/*
 * Request bodies for a food sale, identified by stock id and farmer code, and for a food dealer
 * payment; they hold data only and do no validation.
 */
namespace DairyPro.API.Models.Request
{
    public class AddFoodSaleRequest
    {
        public int      FoodStockId     { get; set; }
        public string   FarmerCode      { get; set; } = "";
        public string   Date            { get; set; } = "";
        public decimal  Rate            { get; set; }
        public decimal  Quantity        { get; set; }
        public string?  ReceiptNo       { get; set; }
        public bool     CashPayment     { get; set; }
    }

    public class AddFoodDealerPaymentRequest
    {
        public int      DealerId  { get; set; }
        public string   Date      { get; set; } = "";
        public decimal  Amount    { get; set; }
        /// <summary>
        /// Left unset, the payment type is "Debit", and any other text is accepted as is.
        /// </summary>
        public string   Type      { get; set; } = "Debit";
        public string?  Note      { get; set; }
    }
}
