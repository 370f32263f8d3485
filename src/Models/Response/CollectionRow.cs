/*
 * Result shapes for milk collections: a full entry row, a single total count, aggregate figures,
 * and a single looked-up rate. Each type is a flat set of properties, with no logic of its own.
 */
namespace DairyPro.API.Models.Response
{
    public class CollectionRow
    {
        public int    CollectionId    { get; set; }
        public string Code            { get; set; } = string.Empty;
        public string Name            { get; set; } = string.Empty;
        public int    FarmerId        { get; set; }
        /// <summary>
        /// The shift comes back both as its number and as ShiftName text; milk type does the same
        /// with MilkTypeId and MilkTypeName.
        /// </summary>
        public int    Shift           { get; set; }
        public string ShiftName       { get; set; } = string.Empty;
        public int    MilkTypeId      { get; set; }
        public string MilkTypeName    { get; set; } = string.Empty;
        public decimal Quantity       { get; set; }
        public decimal FAT            { get; set; }
        public decimal SNF            { get; set; }
        public decimal CLR            { get; set; }
        public decimal Rate           { get; set; }
        public decimal Amount         { get; set; }
        /// <summary>
        /// Nullable here, although AddCollectionRequest always sends a non-null date string.
        /// </summary>
        public string? CollectionDate { get; set; }
    }

    /// <summary>
    /// Wraps a single count value in its own type.
    /// </summary>
    public class CollectionCountRow
    {
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Aggregates the totals, averages and morning/evening counts as a single set of values.
    /// </summary>
    public class CollectionStatsRow
    {
        public int     TotalEntries  { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalAmount   { get; set; }
        public decimal AvgFAT        { get; set; }
        public decimal AvgSNF        { get; set; }
        public decimal AvgRate       { get; set; }
        public int     MorningCount  { get; set; }
        public int     EveningCount  { get; set; }
    }

    /// <summary>
    /// Holds a single rate value, named after its FAT/SNF lookup.
    /// </summary>
    public class RateForFatSnf
    {
        public decimal Rate { get; set; }
    }
}
