/*
 * Rows for a centre's user list and its subscription history, with every date already held as a
 * string.
 */
namespace DairyPro.API.Models.Response
{
    public class CenterUserRow
    {
        public int    Id     { get; set; }
        public string Name   { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Role   { get; set; } = "";
    }

    public class SubscriptionHistoryRow
    {
        public string Name            { get; set; } = "";
        public string FromDate        { get; set; } = "";
        public string ToDate          { get; set; } = "";
        public string TransactionDate { get; set; } = "";
    }
}
