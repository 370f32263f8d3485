/*
 * Manages milk sale customers and sales for authenticated callers under api/milk-sale. Customer
 * listing, adding and updating sit under the customers sub-route, while sales are listed, added
 * and deleted at the root. Every call is scoped to the token's center id. Only adding a customer
 * or a sale also passes the user id.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers
{
    [ApiController]
    [Route("api/milk-sale")]
    [Authorize]
    public class MilkSaleController : ControllerBase
    {
        private readonly IMilkSaleService _svc;
        public MilkSaleController(IMilkSaleService svc) => _svc = svc;

        /// <summary>
        /// A missing centerId claim gives 0, while a non-numeric one makes int.Parse throw
        /// FormatException.
        /// </summary>
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        [HttpGet("customers")]
        public async Task<IActionResult> GetCustomers([FromQuery] GetMilkSaleCustomersRequest req)
        {
            var result = await _svc.GetCustomersAsync(GetCenterId(), req);
            return Ok(result);
        }

        [HttpPost("customers")]
        public async Task<IActionResult> AddCustomer([FromBody] AddMilkSaleCustomerRequest req)
        {
            var result = await _svc.AddCustomerAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }

        /// <summary>
        /// The customer id comes from the route and is passed alongside the body. This update sends
        /// no user id.
        /// </summary>
        [HttpPut("customers/{id:int}")]
        public async Task<IActionResult> UpdateCustomer(int id, [FromBody] UpdateMilkSaleCustomerRequest req)
        {
            var result = await _svc.UpdateCustomerAsync(GetCenterId(), id, req);
            return Ok(result);
        }

        [HttpGet]
        public async Task<IActionResult> GetSales(
            [FromQuery] string saleDate,
            [FromQuery] string? shift,
            [FromQuery] string? milkType,
            [FromQuery] string? search,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20)
        {
            // Builds the request from separate query values. An absent shift or milkType becomes
            // an empty string, search stays null, and paging defaults to page 1 with 20 rows.
            var req = new GetMilkSalesRequest { SaleDate = saleDate, Shift = shift ?? "", MilkType = milkType ?? "", Search = search, Page = page, PageSize = pageSize };
            var result = await _svc.GetSalesAsync(GetCenterId(), req);
            return Ok(result);
        }

        [HttpPost]
        [Consumes("application/json")]
        public async Task<IActionResult> AddSale([FromBody] AddMilkSaleRequest? req)
        {
            // The parameter is nullable, so an empty body can bind to null. This check answers 400
            // with a status and message object instead of calling the service.
            if (req == null) return BadRequest(new { status = false, message = "Request body is null" });
            var result = await _svc.AddSaleAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> DeleteSale(int id)
        {
            // Deletion passes only the center id and the sale id.
            var result = await _svc.DeleteSaleAsync(GetCenterId(), id);
            return Ok(result);
        }
    }
}
