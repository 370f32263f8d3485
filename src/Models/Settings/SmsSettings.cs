/*
 * SMS sending options, with defaults set by property initializers.
 */
namespace DairyPro.API.Models.Settings
{
    public class SmsSettings
    {
        /// <summary>
        /// Defaults to "MOCK".
        /// </summary>
        public string Provider         { get; set; } = "MOCK";
        public string ApiKey           { get; set; } = string.Empty;
        public string SenderId         { get; set; } = "DRYPRO";
        public string TemplateId       { get; set; } = string.Empty;
        public string BaseUrl          { get; set; } = string.Empty;
        public bool   Enabled          { get; set; } = true;
        public int    MaxAttempts      { get; set; } = 3;
        /// <summary>
        /// Defaults to 50 per batch, with RetryIntervalMinutes defaulting to 5.
        /// </summary>
        public int    BatchSize        { get; set; } = 50;
        public int    RetryIntervalMinutes { get; set; } = 5;

        /// <summary>
        /// Placeholders appear in braces, such as {FarmerName}, {Qty} and {Amount}, and match the
        /// values held in a collection entry.
        /// </summary>
        public string CollectionTemplate { get; set; } =
            "Dear {FarmerName}, Collection {Date} {Shift}: " +
            "Qty={Qty}L FAT={FAT} SNF={SNF} Rate=Rs.{Rate} Amt=Rs.{Amount}. -DairyPro";
    }
}
