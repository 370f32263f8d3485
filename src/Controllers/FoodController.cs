/*
 * Splits food management into four controllers (sales, stock, dealers and dealer payments), each
 * at its own fixed route and all backed by IFoodService. Every action reads the center id from the
 * caller's token and, for changes, the user id from the name-identifier claim, then returns the
 * service result as 200 OK. Sales, stock and dealers support list, add, update and delete, while
 * payments support list, add and delete. Each update reuses the matching add request type and
 * takes the record id from the route instead of the body.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers
{
    // ── Food Sales ────────────────────────────────────────────
    [ApiController]
    [Route("api/food-sales")]
    [Authorize]
    public class FoodSalesController : ControllerBase
    {
        /// <summary>
        /// Holds the injected service, which is this controller's only state.
        /// </summary>
        private readonly IFoodService _service;
        public FoodSalesController(IFoodService service) => _service = service;
        /// <summary>
        /// A missing centerId claim becomes 0, and a non-numeric one makes int.Parse throw
        /// FormatException. The same rule repeats in each controller below.
        /// </summary>
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] GetFoodSalesRequest req)
            => Ok(await _service.GetAllSalesAsync(GetCenterId(), req));

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddFoodSaleRequest req)
            => Ok(await _service.AddSaleAsync(GetCenterId(), GetUserId(), req));

        /// <summary>
        /// The id comes from the route and the fields from an AddFoodSaleRequest body, so a PUT to
        /// api/food-sales/7 edits sale 7 with the body's values.
        /// </summary>
        [HttpPut("{id:int}")]
        public async Task<IActionResult> Update(int id, [FromBody] AddFoodSaleRequest req)
            => Ok(await _service.UpdateSaleAsync(GetCenterId(), GetUserId(), id, req));

        /// <summary>
        /// A non-numeric id fails the int route constraint and gets 404.
        /// </summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
            => Ok(await _service.DeleteSaleAsync(GetCenterId(), GetUserId(), id));
    }

    // ── Food Stock ────────────────────────────────────────────
    [ApiController]
    [Route("api/food-stock")]
    [Authorize]
    public class FoodStockController : ControllerBase
    {
        private readonly IFoodService _service;
        public FoodStockController(IFoodService service) => _service = service;
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        /// <summary>
        /// Query-string filters bind into GetFoodStockRequest and go to the service along with the
        /// center id.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] GetFoodStockRequest req)
            => Ok(await _service.GetAllStockAsync(GetCenterId(), req));

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddFoodStockRequest req)
            => Ok(await _service.AddStockAsync(GetCenterId(), GetUserId(), req));

        /// <summary>
        /// Uses the same update shape as sales: a route id plus an AddFoodStockRequest body.
        /// </summary>
        [HttpPut("{id:int}")]
        public async Task<IActionResult> Update(int id, [FromBody] AddFoodStockRequest req)
            => Ok(await _service.UpdateStockAsync(GetCenterId(), GetUserId(), id, req));

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
            => Ok(await _service.DeleteStockAsync(GetCenterId(), GetUserId(), id));
    }

    // ── Food Dealers ──────────────────────────────────────────
    [ApiController]
    [Route("api/food-dealers")]
    [Authorize]
    public class FoodDealersController : ControllerBase
    {
        private readonly IFoodService _service;
        public FoodDealersController(IFoodService service) => _service = service;
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] GetFoodDealersRequest req)
            => Ok(await _service.GetAllDealersAsync(GetCenterId(), req));

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddFoodDealerRequest req)
            => Ok(await _service.AddDealerAsync(GetCenterId(), GetUserId(), req));

        /// <summary>
        /// Dealers are edited through the add request type, with the id taken from
        /// api/food-dealers/{id}.
        /// </summary>
        [HttpPut("{id:int}")]
        public async Task<IActionResult> Update(int id, [FromBody] AddFoodDealerRequest req)
            => Ok(await _service.UpdateDealerAsync(GetCenterId(), GetUserId(), id, req));

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
            => Ok(await _service.DeleteDealerAsync(GetCenterId(), GetUserId(), id));
    }

    // ── Food Dealer Payments ──────────────────────────────────
    [ApiController]
    [Route("api/food-dealer-payments")]
    [Authorize]
    public class FoodDealerPaymentsController : ControllerBase
    {
        private readonly IFoodService _service;
        public FoodDealerPaymentsController(IFoodService service) => _service = service;
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        /// <summary>
        /// Lists payments filtered by the bound query request and scoped to the token's center.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] GetFoodDealerPaymentsRequest req)
            => Ok(await _service.GetAllPaymentsAsync(GetCenterId(), req));

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddFoodDealerPaymentRequest req)
            => Ok(await _service.AddPaymentAsync(GetCenterId(), GetUserId(), req));

        /// <summary>
        /// There is no update route for payments, so list, add and delete are the only actions
        /// reachable here.
        /// </summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
            => Ok(await _service.DeletePaymentAsync(GetCenterId(), GetUserId(), id));
    }
}
