/*
 * A per-farmer deduction row and a paged wrapper that pairs those rows with a total count.
 */
namespace DairyPro.API.Models.Response
{
    public class DeductionFarmerRow
    {
        /// <summary>
        /// SrNo is carried as a plain int; nothing in this type assigns or orders it.
        /// </summary>
        public int     SrNo        { get; set; }
        public string  FarmerCode  { get; set; } = "";
        public string  FarmerName  { get; set; } = "";
        public string? PhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public class DeductionPagedResponse
    {
        public int                  TotalCount { get; set; }
        /// <summary>
        /// Data starts as an empty list rather than null.
        /// </summary>
        public List<DeductionFarmerRow> Data   { get; set; } = new();
    }
}
