/*
 * Declares farmer operations within one center: listing with an optional search string, fetching
 * one farmer or center-wide stats, and add, update, toggle-active and delete. All of the writes
 * take the acting userId.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IFarmerService
    {
        Task<ApiResponse<List<FarmerResponse>>> GetAllAsync(int centerId, string? search);
        Task<ApiResponse<FarmerResponse>> GetByIdAsync(int centerId, int farmerId);
        Task<ApiResponse<FarmerStatsResponse>> GetStatsAsync(int centerId);
        Task<ApiResponse> AddAsync(int centerId, int userId, AddFarmerRequest req);
        Task<ApiResponse> UpdateAsync(int centerId, int userId, UpdateFarmerRequest req);
        Task<ApiResponse> ToggleActiveAsync(int centerId, int userId, int farmerId);
        Task<ApiResponse> DeleteAsync(int centerId, int userId, int farmerId);
    }
}
