/*
 * Passes SMS log queries, daily stats, retrying pending messages, resetting failed ones and
 * marking a message sent to the SMS service, always scoped to the caller's center claim. Query
 * values go through as raw strings, and a missing center claim becomes 0.
 */
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class SmsController : ControllerBase
{
    private readonly ISmsService _sms;
    public SmsController(ISmsService sms) => _sms = sms;

    private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
    private int GetUserId() => int.Parse(User.FindFirst(
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
    )?.Value ?? "0");

    [HttpGet("logs")]
    public async Task<IActionResult> GetLogs(
        [FromQuery] string? status,
        [FromQuery] int? farmerId,
        [FromQuery] string? dateFrom,
        [FromQuery] string? dateTo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        // Status and date filters reach the service unparsed, and page and pageSize are passed
        // unchecked.
        var res = await _sms.GetLogsAsync(GetCenterId(), status, farmerId, dateFrom, dateTo, page, pageSize);
        return Ok(res);
    }

    [HttpGet("stats")]
    public async Task<IActionResult> GetStats([FromQuery] string? date)
    {
        var res = await _sms.GetStatsAsync(GetCenterId(), date);
        return Ok(res);
    }

    [HttpPost("retry")]
    public async Task<IActionResult> Retry()
    {
        var res = await _sms.RetryPendingAsync(GetCenterId());
        return Ok(res);
    }

    [HttpPost("reset-failed")]
    public async Task<IActionResult> ResetFailed([FromQuery] int? smsId)
    {
        // SmsId is optional, and null is passed through to the service as is.
        var res = await _sms.ResetFailedAsync(GetCenterId(), smsId);
        return Ok(res);
    }

    [HttpPost("mark-sent")]
    public async Task<IActionResult> MarkSent([FromBody] MarkSentRequest req)
    {
        // An explicit null SentBy in the body falls back to the same "Mobile-SIM" default the
        // request class sets.
        var res = await _sms.MarkSentAsync(GetCenterId(), req.SmsId, req.SentBy ?? "Mobile-SIM");
        return Ok(res);
    }
}

public class MarkSentRequest
{
    public int    SmsId  { get; set; }
    public string? SentBy { get; set; } = "Mobile-SIM";
}
