/*
 * Exposes the milk collection endpoints under api/collection to authenticated callers. Each action
 * makes one ICollectionService call and returns the result as 200 OK. Every call is scoped by the
 * center id read from the caller's token. The write endpoints (add, update, delete and the rate
 * refresh) also pass the user id from the name-identifier claim. The controller keeps no state
 * between requests beyond the injected service.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class CollectionController : ControllerBase
    {
        private readonly ICollectionService _service;

        public CollectionController(ICollectionService service)
        {
            _service = service;
        }

        /// <summary>
        /// Reads the centerId claim. A missing claim falls back to "0", so the service receives
        /// center 0, while a non-numeric value such as "abc" makes int.Parse throw FormatException.
        /// </summary>
        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        /// <summary>
        /// Applies the same parsing rule to the standard name-identifier claim, which holds the
        /// user id passed to write operations.
        /// </summary>
        private int GetUserId() => int.Parse(User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] GetCollectionsRequest req)
        {
            var result = await _service.GetAllAsync(GetCenterId(), req);
            return Ok(result);
        }

        [HttpGet("stats")]
        public async Task<IActionResult> GetStats([FromQuery] string date)
        {
            var result = await _service.GetStatsAsync(GetCenterId(), date);
            return Ok(result);
        }

        [HttpGet("farmer/{code}")]
        public async Task<IActionResult> GetFarmer(string code)
        {
            var result = await _service.GetFarmerByCodeAsync(GetCenterId(), code);
            return Ok(result);
        }

        /// <summary>
        /// fat and snf bind from the query string as decimals, for example
        /// ?milkTypeId=1&amp;fat=4.5&amp;snf=8.5. A value that cannot be parsed fails model
        /// binding, and [ApiController] answers that with 400.
        /// </summary>
        [HttpGet("rate")]
        public async Task<IActionResult> GetRate(
            [FromQuery] int milkTypeId,
            [FromQuery] decimal fat,
            [FromQuery] decimal snf)
        {
            var result = await _service.GetRateAsync(GetCenterId(), milkTypeId, fat, snf);
            return Ok(result);
        }

        /// <summary>
        /// Every filter is optional and reaches the service as null when absent. Paging defaults to
        /// page 1 with 20 rows when page and pageSize are omitted.
        /// </summary>
        [HttpGet("adjustment")]
        public async Task<IActionResult> GetAdjustment(
            [FromQuery] string? date,
            [FromQuery] string? farmerCode,
            [FromQuery] int? shift,
            [FromQuery] int? milkTypeId,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20)
        {
            var result = await _service.GetAdjustmentAsync(
                GetCenterId(), date, farmerCode, shift, milkTypeId, page, pageSize);
            return Ok(result);
        }

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddCollectionRequest req)
        {
            // Returns 400 with the validation errors before any claim is read or the service is
            // called.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var result = await _service.AddAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }

        [HttpPut]
        public async Task<IActionResult> Update([FromBody] UpdateCollectionRequest req)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var result = await _service.UpdateAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }

        /// <summary>
        /// The int constraint means a non-numeric id such as api/collection/abc matches no route
        /// and gets 404.
        /// </summary>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _service.DeleteAsync(GetCenterId(), GetUserId(), id);
            return Ok(result);
        }

        [HttpPost("update-rates")]
        public async Task<IActionResult> UpdateRates([FromBody] UpdateRatesRequest req)
        {
            // Only the date from the body reaches the service, together with the center and user
            // ids.
            var result = await _service.UpdateRatesAsync(GetCenterId(), GetUserId(), req.Date);
            return Ok(result);
        }
    }
}
