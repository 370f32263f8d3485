/*
 * Declares center-scoped listing, adding and deleting of advances; adding and deleting also take
 * the acting user's id.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IAdvanceService
    {
        Task<ApiResponse<AdvancePagedResponse>> GetAllAsync(int centerId,
            GetAdvancesRequest req);

        Task<ApiResponse> AddAsync(int centerId, int userId,
            AddAdvanceRequest req);

        Task<ApiResponse> DeleteAsync(int centerId, int userId,
            int advanceId);
    }
}
