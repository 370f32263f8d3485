/*
 * Declares deduction operations: listing deduction types with no center argument, a paged
 * per-center list, and adding a deduction with the acting userId.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IDeductionService
    {
        Task<ApiResponse<List<DeductionTypeRow>>> GetTypesAsync();
        Task<ApiResponse<DeductionPagedResponse>> GetFarmerListAsync(int centerId, GetDeductionsRequest req);
        Task<ApiResponse> AddAsync(int centerId, int userId, AddDeductionRequest req);
    }
}
