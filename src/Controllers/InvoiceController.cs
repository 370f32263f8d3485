/*
 * Offers two invoice operations to authenticated callers: a read-only projection filtered by query
 * parameters, and invoice generation from a request body. Both are scoped to the token's center
 * id, and generation also passes the user id.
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
    public class InvoiceController : ControllerBase
    {
        private readonly IInvoiceService _svc;

        public InvoiceController(IInvoiceService svc) => _svc = svc;

        private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId() => int.Parse(User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

        /// <summary>
        /// The projection receives the center id and the query filters but no user id.
        /// </summary>
        [HttpGet("projected")]
        public async Task<IActionResult> GetProjected([FromQuery] GetInvoicesRequest req)
        {
            var result = await _svc.GetProjectedAsync(GetCenterId(), req);
            return Ok(result);
        }

        /// <summary>
        /// Generation is a POST with the request in the body. It passes the acting user's id from
        /// the name-identifier claim.
        /// </summary>
        [HttpPost("generate")]
        public async Task<IActionResult> Generate([FromBody] GenerateInvoiceRequest req)
        {
            var result = await _svc.GenerateAsync(GetCenterId(), GetUserId(), req);
            return Ok(result);
        }
    }
}
