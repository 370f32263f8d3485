/*
 * Declares a per-center SMS queue: listing pending items, stats, marking one or several ids as
 * sent, and adding a message.
 */
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface ISmsQueueService
    {
        Task<ApiResponse<List<SmsQueueItem>>> GetPendingAsync(int centerId);
        Task<ApiResponse<SmsQueueStats>> GetStatsAsync(int centerId);
        Task<ApiResponse> MarkSentAsync(int centerId, int smsId);
        Task<ApiResponse> MarkSentBulkAsync(int centerId, List<int> smsIds);
        /// <summary>
        /// farmerId is nullable, so a queued message need not belong to a farmer, and referenceId
        /// defaults to null.
        /// </summary>
        Task<ApiResponse> AddToQueueAsync(int centerId, int? farmerId,
                                           string mobile, string message,
                                           string smsType, int? referenceId = null);
    }
}
