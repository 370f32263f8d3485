/*
 * Declares SMS operations for a center: queueing a collection notice, and paged logs filtered by
 * status, farmer and a date range. It also covers daily stats, plus manual retry, reset, mark-sent
 * and processing calls.
 */
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface ISmsService
    {
        /// <summary>
        /// Receives the collection's quantity, fat, SNF, rate and amount as arguments, with date
        /// and shift passed as strings.
        /// </summary>
        Task QueueCollectionSmsAsync(
            int centerId, int farmerId, string mobile, string farmerName,
            int collectionId, string date, string shift,
            decimal qty, decimal fat, decimal snf, decimal rate, decimal amount,
            int userId);

        // SMS logs page
        Task<ApiResponse<SmsPagedResponse>> GetLogsAsync(
            int centerId, string status, int? farmerId,
            string dateFrom, string dateTo, int page, int pageSize);

        Task<ApiResponse<SmsStatsRow>> GetStatsAsync(int centerId, string date);

        // Manual actions
        Task<ApiResponse> RetryPendingAsync(int centerId);
        /// <summary>
        /// smsId is nullable, so the reset can be called without naming a single message.
        /// </summary>
        Task<ApiResponse> ResetFailedAsync(int centerId, int? smsId);

        Task<ApiResponse> MarkSentAsync(int centerId, int smsId, string sentBy);
        /// <summary>
        /// Returns a bare Task with no ApiResponse, like QueueCollectionSmsAsync.
        /// </summary>
        Task ProcessPendingAsync(int centerId);
    }
}
