/*
 * Declares the operations on one center's details, settings, users and subscription history, each
 * taking the centerId as its first argument. Reads return typed payloads, either a single response
 * or a list of rows. Writes return a plain ApiResponse with no data.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface ICenterInfoService
    {
        Task<ApiResponse<CenterInfoResponse>> GetInfoAsync(int centerId);
        Task<ApiResponse> UpdateCenterAsync(int centerId, UpdateCenterRequest req);
        Task<ApiResponse> UpdateBillingAsync(int centerId, UpdateBillingRequest req);
        Task<ApiResponse> UpdateLocationAsync(int centerId, UpdateLocationRequest req);

        // Settings
        Task<ApiResponse<List<CenterSettingRow>>> GetSettingsAsync(int centerId);
        Task<ApiResponse> UpdateSettingAsync(int centerId, UpdateSettingRequest req);

        // Users
        Task<ApiResponse<List<CenterUserRow>>> GetUsersAsync(int centerId);
        Task<ApiResponse> AddUserAsync(int centerId, AddCenterUserRequest req);
        /// <summary>
        /// Takes both centerId and userId, so a user is removed by id within the given center.
        /// </summary>
        Task<ApiResponse> DeleteUserAsync(int centerId, int userId);

        // Subscriptions
        Task<ApiResponse<List<SubscriptionHistoryRow>>> GetSubscriptionHistoryAsync(int centerId);
        Task<ApiResponse> AddSubscriptionAsync(int centerId, AddSubscriptionRequest req);
    }
}
