/*
 * Declares the milk collection operations for a center. They cover paged listing, finding a farmer
 * by code, and looking up a rate from milk type, fat and SNF. They also cover daily stats and the
 * writes, which also take the acting userId.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface ICollectionService
    {
        Task<ApiResponse<CollectionPagedResponse>> GetAllAsync(int centerId, GetCollectionsRequest req);
        /// <summary>
        /// Returns the same paged response as GetAllAsync, but its filters come as separate
        /// arguments, and the nullable ones may be passed as null.
        /// </summary>
        Task<ApiResponse<CollectionPagedResponse>> GetAdjustmentAsync(int centerId, string date, string? farmerCode, int? shift, int? milkTypeId, int page, int pageSize);
        Task<ApiResponse<FarmerLookupRow>> GetFarmerByCodeAsync(int centerId, string code);
        Task<ApiResponse<decimal>> GetRateAsync(int centerId, int milkTypeId, decimal fat, decimal snf);
        Task<ApiResponse<CollectionStatsRow>> GetStatsAsync(int centerId, string date);
        Task<ApiResponse> AddAsync(int centerId, int userId, AddCollectionRequest req);
        Task<ApiResponse> UpdateAsync(int centerId, int userId, UpdateCollectionRequest req);
        Task<ApiResponse> DeleteAsync(int centerId, int userId, int collectionId);
        /// <summary>
        /// Takes only a date string, with no collection id, so it acts on that date within the
        /// center.
        /// </summary>
        Task<ApiResponse> UpdateRatesAsync(int centerId, int userId, string date);
    }
}
