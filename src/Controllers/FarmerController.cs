/*
 * Handles farmer records for authenticated callers: search listing, stats, lookup by id, add,
 * update, delete and toggling active status. Each action forwards the center id from the token to
 * IFarmerService, plus the user id for every change, and wraps the result in 200 OK.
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
    public class FarmerController : ControllerBase
    {
        private readonly IFarmerService _service;

        public FarmerController(IFarmerService service) => _service = service;

        /// <summary>
        /// A missing centerId claim gives center 0, while a non-numeric value makes int.Parse throw
        /// FormatException.
        /// </summary>
        private int GetCenterId() =>
            int.Parse(User.FindFirst("centerId")?.Value ?? "0");

        private int GetUserId() =>
            int.Parse(User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        /// <summary>
        /// search is optional and reaches the service as null when the query string omits it.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] string? search)
            => Ok(await _service.GetAllAsync(GetCenterId(), search));

        [HttpGet("stats")]
        public async Task<IActionResult> GetStats()
            => Ok(await _service.GetStatsAsync(GetCenterId()));

        /// <summary>
        /// This route id has no int constraint, so a value like "x" still matches the route. It
        /// then fails binding, which [ApiController] answers with 400 rather than 404.
        /// </summary>
        [HttpPut("{id}/toggle-active")]
        public async Task<IActionResult> ToggleActive(int id)
            => Ok(await _service.ToggleActiveAsync(GetCenterId(), GetUserId(), id));

        /// <summary>
        /// Routing prefers the literal stats template over this {id} template, so GET
        /// api/farmer/stats reaches GetStats, not GetById.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
            => Ok(await _service.GetByIdAsync(GetCenterId(), id));

        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddFarmerRequest request)
        {
            var result = await _service.AddAsync(GetCenterId(), GetUserId(), request);
            return Ok(result);
        }

        [HttpPut]
        public async Task<IActionResult> Update([FromBody] UpdateFarmerRequest request)
        {
            var result = await _service.UpdateAsync(GetCenterId(), GetUserId(), request);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _service.DeleteAsync(GetCenterId(), GetUserId(), id);
            return Ok(result);
        }
    }
}
