/*
 * Declares four groups of food operations: sales, stock, dealers and dealer payments. Each group
 * has a paged list taking its own request type and returning its own paged response. All the
 * writes take centerId and the acting userId.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IFoodService
    {
        // ── Sales ──
        Task<ApiResponse<FoodSalesPagedResponse>> GetAllSalesAsync(int centerId, GetFoodSalesRequest req);
        Task<ApiResponse> AddSaleAsync(int centerId, int userId, AddFoodSaleRequest req);
        /// <summary>
        /// Update reuses AddFoodSaleRequest and passes the record id as a separate argument.
        /// </summary>
        Task<ApiResponse> UpdateSaleAsync(int centerId, int userId, int id, AddFoodSaleRequest req);
        Task<ApiResponse> DeleteSaleAsync(int centerId, int userId, int id);

        // ── Stock ──
        Task<ApiResponse<FoodStockPagedResponse>> GetAllStockAsync(int centerId, GetFoodStockRequest req);
        Task<ApiResponse> AddStockAsync(int centerId, int userId, AddFoodStockRequest req);
        /// <summary>
        /// Follows the sales pattern: the add request type is reused for updates, with the stock id
        /// passed alongside.
        /// </summary>
        Task<ApiResponse> UpdateStockAsync(int centerId, int userId, int id, AddFoodStockRequest req);
        Task<ApiResponse> DeleteStockAsync(int centerId, int userId, int id);

        // ── Dealers ──
        Task<ApiResponse<FoodDealersPagedResponse>> GetAllDealersAsync(int centerId, GetFoodDealersRequest req);
        Task<ApiResponse> AddDealerAsync(int centerId, int userId, AddFoodDealerRequest req);
        /// <summary>
        /// Dealer updates likewise reuse AddFoodDealerRequest, with the dealer id passed as its own
        /// argument.
        /// </summary>
        Task<ApiResponse> UpdateDealerAsync(int centerId, int userId, int id, AddFoodDealerRequest req);
        Task<ApiResponse> DeleteDealerAsync(int centerId, int userId, int id);

        // ── Dealer Payments ──
        Task<ApiResponse<FoodPaymentsPagedResponse>> GetAllPaymentsAsync(int centerId, GetFoodDealerPaymentsRequest req);
        /// <summary>
        /// Payments are declared with add and delete only, and delete takes the payment id.
        /// </summary>
        Task<ApiResponse> AddPaymentAsync(int centerId, int userId, AddFoodDealerPaymentRequest req);
        Task<ApiResponse> DeletePaymentAsync(int centerId, int userId, int id);
    }
}
