/*
 * Shapes for a paged SMS log, for one logged message with its sending state and gateway reply, and
 * for per-status message counts.
 */
namespace DairyPro.API.Models.Response
{
    public class SmsPagedResponse
    {
        public List<SmsLogRow> Data { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page       { get; set; }
        public int PageSize   { get; set; }
    }

    public class SmsLogRow
    {
        /// <summary>
        /// SmsId is the id that SmsQueueService.MarkSentBulkAsync takes to mark a message as sent.
        /// </summary>
        public int     SmsId           { get; set; }
        public int     FarmerId        { get; set; }
        public string  FarmerCode      { get; set; } = string.Empty;
        public string  FarmerName      { get; set; } = string.Empty;
        public string  MobileNumber    { get; set; } = string.Empty;
        public string  SmsType         { get; set; } = string.Empty;
        public string  Message         { get; set; } = string.Empty;
        public string  Status          { get; set; } = string.Empty;
        public int     AttemptCount    { get; set; }
        public string? GatewayMsgId    { get; set; }
        public string? GatewayResponse { get; set; }
        /// <summary>
        /// SentAt and CreatedAt are strings, formatted before they reach this row.
        /// </summary>
        public string? SentAt          { get; set; }
        public string  CreatedAt       { get; set; } = string.Empty;
    }

    public class SmsStatsRow
    {
        /// <summary>
        /// Total and the four status counts are set separately, and nothing here checks that they
        /// add up.
        /// </summary>
        public int Total     { get; set; }
        public int Pending   { get; set; }
        public int Sent      { get; set; }
        public int Delivered { get; set; }
        public int Failed    { get; set; }
    }
}
