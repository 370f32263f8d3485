/*
 * Declares invoice operations for a center. One returns a paged projected listing built from
 * GetInvoicesRequest. The other is generation, which also takes the acting userId.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IInvoiceService
    {
        Task<ApiResponse<InvoicePagedResponse>> GetProjectedAsync(int centerId,
            GetInvoicesRequest req);

        Task<ApiResponse> GenerateAsync(int centerId, int userId,
            GenerateInvoiceRequest req);
    }
}
