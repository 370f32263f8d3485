/*
 * Request bodies for adding a milk collection entry and for editing an existing one. Both carry
 * quantity, FAT, SNF, CLR, rate and amount as decimals exactly as the client sends them.
 */
namespace DairyPro.API.Models.Request
{
    public class AddCollectionRequest
    {
        public int    FarmerId        { get; set; }
        public int    Shift           { get; set; }
        public int    MilkTypeId      { get; set; }
        public decimal Quantity       { get; set; }
        public decimal FAT            { get; set; }
        public decimal SNF            { get; set; }
        public decimal CLR            { get; set; }
        public decimal Rate           { get; set; }
        public decimal Amount         { get; set; }
        /// <summary>
        /// Kept as a string, so its format is not checked by this type.
        /// </summary>
        public string  CollectionDate { get; set; } = string.Empty;
    }

    public class UpdateCollectionRequest
    {
        /// <summary>
        /// Only the collection id identifies the entry; farmer, shift, milk type and date are
        /// absent, so this request cannot change them.
        /// </summary>
        public int     CollectionId { get; set; }
        public decimal Quantity     { get; set; }
        public decimal FAT          { get; set; }
        public decimal SNF          { get; set; }
        public decimal CLR          { get; set; }
        public decimal Rate         { get; set; }
        public decimal Amount       { get; set; }
    }
}
