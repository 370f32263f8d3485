/*
 * Exposes advance records for the caller's center over HTTP, and every action requires an
 * authenticated user. Each action reads the center id from the token claims, and the write actions
 * also read the user id. It passes these with the request to the injected service and returns the
 * service result as a 200 response.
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
public class AdvanceController : ControllerBase
{
    private readonly IAdvanceService _service;
    public AdvanceController(IAdvanceService service) => _service = service;

    /// <summary>
    /// A missing centerId claim becomes 0, and a non-numeric value makes int.Parse throw.
    /// </summary>
    private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
    private int GetUserId()   => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] GetAdvancesRequest req)
    {
        var result = await _service.GetAllAsync(GetCenterId(), req);
        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Add([FromBody] AddAdvanceRequest req)
    {
        var result = await _service.AddAsync(GetCenterId(), GetUserId(), req);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _service.DeleteAsync(GetCenterId(), GetUserId(), id);
        return Ok(result);
    }
}
}
