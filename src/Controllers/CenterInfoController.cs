/*
 * Groups the center profile, billing, location, settings, user and subscription endpoints for an
 * authenticated caller. There is no class-level route; each action states its full path, so
 * several resource names share one controller. Every call is scoped by the centerId claim read
 * from the token and forwarded to the injected service, whose result is returned as 200.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers
{
[ApiController]
[Authorize]
public class CenterInfoController : ControllerBase
{
    private readonly ICenterInfoService _service;
    public CenterInfoController(ICenterInfoService service) => _service = service;

    /// <summary>
    /// A token without a centerId claim yields 0, which matches what the access-token builder
    /// writes when a user has no center.
    /// </summary>
    private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
    private int GetUserId()   => int.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

    [HttpGet("api/center-info")]
    public async Task<IActionResult> GetInfo()
        => Ok(await _service.GetInfoAsync(GetCenterId()));

    /// <summary>
    /// This action shares its path with GetInfo, and the PUT verb alone selects which action runs.
    /// </summary>
    [HttpPut("api/center-info")]
    public async Task<IActionResult> UpdateCenter([FromBody] UpdateCenterRequest req)
        => Ok(await _service.UpdateCenterAsync(GetCenterId(), req));

    [HttpPut("api/center-billing")]
    public async Task<IActionResult> UpdateBilling([FromBody] UpdateBillingRequest req)
        => Ok(await _service.UpdateBillingAsync(GetCenterId(), req));

    [HttpPut("api/center-location")]
    public async Task<IActionResult> UpdateLocation([FromBody] UpdateLocationRequest req)
        => Ok(await _service.UpdateLocationAsync(GetCenterId(), req));

    [HttpGet("api/center-settings")]
    public async Task<IActionResult> GetSettings()
        => Ok(await _service.GetSettingsAsync(GetCenterId()));

    [HttpPut("api/center-settings")]
    public async Task<IActionResult> UpdateSetting([FromBody] UpdateSettingRequest req)
        => Ok(await _service.UpdateSettingAsync(GetCenterId(), req));

    [HttpGet("api/center-users")]
    public async Task<IActionResult> GetUsers()
        => Ok(await _service.GetUsersAsync(GetCenterId()));

    [HttpPost("api/center-users")]
    public async Task<IActionResult> AddUser([FromBody] AddCenterUserRequest req)
        => Ok(await _service.AddUserAsync(GetCenterId(), req));

    /// <summary>
    /// Because of the int constraint, a non-numeric id does not match this route at all, so the
    /// request gets 404 instead of reaching the service.
    /// </summary>
    [HttpDelete("api/center-users/{id:int}")]
    public async Task<IActionResult> DeleteUser(int id)
        => Ok(await _service.DeleteUserAsync(GetCenterId(), id));

    [HttpGet("api/center-subscriptions")]
    public async Task<IActionResult> GetSubscriptionHistory()
        => Ok(await _service.GetSubscriptionHistoryAsync(GetCenterId()));

    [HttpPost("api/center-subscriptions")]
    public async Task<IActionResult> AddSubscription([FromBody] AddSubscriptionRequest req)
        => Ok(await _service.AddSubscriptionAsync(GetCenterId(), req));
}
}
