/*
 * Two shapes of a milk-type rate chart. RateChartDbRow keeps the FAT and SNF steps and the grid as
 * JSON strings, with IsActive as an int. RateChartResponse holds the steps as typed lists and
 * keeps only the grid as JSON.
 */
namespace DairyPro.API.Models.Response
{
    public class RateChartDbRow
    {
        /// <summary>
        /// Nullable, so a row can exist without a chart id.
        /// </summary>
        public int?   RateChartId     { get; set; }
        public int    CenterId        { get; set; }
        public int    MilkTypeId      { get; set; }
        public string ChartType       { get; set; } = string.Empty;
        public decimal StartingAmount { get; set; }
        public decimal AdjustmentValue { get; set; }
        /// <summary>
        /// An int flag, not a bool.
        /// </summary>
        public int    IsActive        { get; set; }
        public string? GridJson       { get; set; }
        public string? FATStepsJson   { get; set; }
        public string? SNFStepsJson   { get; set; }
    }

    public class RateChartResponse
    {
        public int?   RateChartId      { get; set; }
        public int    MilkTypeId       { get; set; }
        /// <summary>
        /// Defaults to "FAT_SNF_STEPS" when it is not set.
        /// </summary>
        public string ChartType        { get; set; } = "FAT_SNF_STEPS";
        public decimal StartingAmount  { get; set; }
        public decimal AdjustmentValue { get; set; }
        /// <summary>
        /// Both step lists start empty rather than null.
        /// </summary>
        public List<FATStepResponse> FATSteps { get; set; } = new();
        public List<SNFStepResponse> SNFSteps { get; set; } = new();
        public string? GridJson        { get; set; }
    }

    public class FATStepResponse
    {
        public int     StepId     { get; set; }
        public decimal FATValue   { get; set; }
        public decimal StepAmount { get; set; }
    }

    public class SNFStepResponse
    {
        public int     StepId     { get; set; }
        public decimal SNFValue   { get; set; }
        public decimal StepAmount { get; set; }
    }
}
