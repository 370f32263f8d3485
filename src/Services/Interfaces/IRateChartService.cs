/*
 * Declares rate chart operations per center and milk type: reading, saving a request, and
 * importing an uploaded IFormFile.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IRateChartService
    {
        Task<ApiResponse<RateChartResponse>> GetAsync(int centerId, int milkTypeId);
        Task<ApiResponse> SaveAsync(int centerId, int userId, SaveRateChartRequest request);
        Task<ApiResponse> ImportExcelAsync(int centerId, int userId, int milkTypeId, IFormFile file);
        /// <summary>
        /// Returns raw bytes keyed only by milk type, without an ApiResponse wrapper or centerId.
        /// </summary>
        Task<byte[]> GetDemoExcelAsync(int milkTypeId);
    }
}
