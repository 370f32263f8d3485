/*
 * Shapes for the SMS queue: a pending total, a count row, and one queued message with its target,
 * type, text, source reference and attempt count.
 */
namespace DairyPro.API.Models.Response
{
    public class SmsQueueStats
    {
        public int TotalPending { get; set; }
    }

    public class SmsCountRow
    {
        public int TotalCount { get; set; }
    }

    public class SmsQueueItem
    {
        public int     SmsId        { get; set; }
        public string  MobileNumber { get; set; } = string.Empty;
        public string  SmsType      { get; set; } = string.Empty;
        public string  Message      { get; set; } = string.Empty;
        public int     FarmerId     { get; set; }
        /// <summary>
        /// RefId and RefType are both nullable, so a message can have no source record.
        /// </summary>
        public int?    RefId        { get; set; }
        public string? RefType      { get; set; }
        /// <summary>
        /// Counts send attempts made so far; SmsSettings.MaxAttempts defaults to 3.
        /// </summary>
        public int     AttemptCount { get; set; }
    }
}
