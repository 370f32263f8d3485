/*
 * Serves the deduction endpoints to authenticated callers: a lookup of deduction types, a farmer
 * listing filtered by the query request, and adding a deduction. Listing and adding are scoped to
 * the token's center id, and adding also passes the user id.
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
    public class DeductionController : ControllerBase
    {
        private readonly IDeductionService _svc;

        public DeductionController(IDeductionService svc) => _svc = svc;

        /// <summary>
        /// A missing centerId claim yields 0, while a non-numeric one makes int.Parse throw
        /// FormatException.
        /// </summary>
        private int GetCenterId() =>
            int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() =>
            int.Parse(User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        // GET /api/deduction/types
        [HttpGet("types")]
        public async Task<IActionResult> GetTypes()
            => Ok(await _svc.GetTypesAsync());

        // GET /api/deduction
        [HttpGet]
        public async Task<IActionResult> GetFarmerList([FromQuery] GetDeductionsRequest req)
        {
            var result = await _svc.GetFarmerListAsync(GetCenterId(), req);
            return Ok(result);
        }

        // POST /api/deduction
        [HttpPost]
        public async Task<IActionResult> Add([FromBody] AddDeductionRequest req)
        {
            // This action has no explicit ModelState check. [ApiController] rejects an invalid
            // AddDeductionRequest with 400 before the action runs.
            var result = await _svc.AddAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }
    }
}
