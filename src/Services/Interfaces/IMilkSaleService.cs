/*
 * Declares milk sale operations for a center, split into customers and sales, each with a paged
 * list and write calls.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IMilkSaleService
    {
        // ── Customers ──
        Task<ApiResponse<MilkSaleCustomerPagedResponse>> GetCustomersAsync(int centerId, GetMilkSaleCustomersRequest req);
        Task<ApiResponse> AddCustomerAsync(int centerId, int userId, AddMilkSaleCustomerRequest req);
        /// <summary>
        /// Unlike AddCustomerAsync, the update takes no userId, only the center and customer id.
        /// </summary>
        Task<ApiResponse> UpdateCustomerAsync(int centerId, int customerId, UpdateMilkSaleCustomerRequest req);

        // ── Sales ──
        Task<ApiResponse<MilkSalePagedResponse>> GetSalesAsync(int centerId, GetMilkSalesRequest req);
        Task<ApiResponse> AddSaleAsync(int centerId, int userId, AddMilkSaleRequest req);
        /// <summary>
        /// Takes no userId either, so a sale is deleted by center and sale id alone.
        /// </summary>
        Task<ApiResponse> DeleteSaleAsync(int centerId, int saleId);
    }
}
