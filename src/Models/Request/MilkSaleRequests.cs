/*
 * Request bodies for creating and updating milk sale customers and for saving a rate chart built
 * from FAT and SNF steps. They hold data only, and defaults fill in when the client omits a field.
 */
namespace DairyPro.API.Models.Request
{
    public class AddMilkSaleCustomerRequest
    {
        public string CustomerName { get; set; } = "";
        public string? PhoneNumber { get; set; }
        public string MilkType { get; set; } = "CB";

        // Rates
        public decimal? CowRate { get; set; }
        public decimal? BuffaloRate { get; set; }
        public string? CowRateType { get; set; }
        public string? BuffaloRateType { get; set; }

        // Location
        public string? Address { get; set; }
        public string? Village { get; set; }
        public string? Taluka { get; set; }
        public string? District { get; set; }

        // Details
        public string? Details { get; set; }
        public string Status { get; set; } = "Active";
    }

    /// <summary>
    /// Update carries exactly the same fields as add, so any field added to the base class appears
    /// in both.
    /// </summary>
    public class UpdateMilkSaleCustomerRequest : AddMilkSaleCustomerRequest { }

    public class SaveRateChartRequest
    {
        public int MilkTypeId { get; set; }
        /// <summary>
        /// An omitted chart type defaults to "FAT_SNF_STEPS", the type that the nullable step lists
        /// belong to.
        /// </summary>
        public string ChartType { get; set; } = "FAT_SNF_STEPS";

        // FAT/SNF steps (for FAT_SNF_STEPS type)
        public List<FATStepRequest>? FATSteps { get; set; }
        public List<SNFStepRequest>? SNFSteps { get; set; }

        public decimal StartingAmount { get; set; }
        public decimal AdjustmentValue { get; set; }
    }

    public class FATStepRequest
    {
        public decimal FATValue { get; set; }
        public decimal StepAmount { get; set; }
    }

    public class SNFStepRequest
    {
        public decimal SNFValue { get; set; }
        public decimal StepAmount { get; set; }
    }
}
