/*
 * Lists pending queued SMS and their stats and marks one or several messages sent, all through the
 * queue service and scoped to the caller's center claim, where a missing claim gives 0.
 */
using System.Security.Claims;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers;

[ApiController]
[Route("api/sms-queue")]
[Authorize]
public class SmsQueueController : ControllerBase
{
    private readonly ISmsQueueService _svc;
    public SmsQueueController(ISmsQueueService svc) => _svc = svc;

    /// <summary>
    /// A non-numeric claim throws FormatException, since nothing here catches it.
    /// </summary>
    private int CenterId =>
        int.Parse(User.FindFirstValue("centerId") ?? "0");

    [HttpGet("pending")]
    public async Task<IActionResult> GetPending()
        => Ok(await _svc.GetPendingAsync(CenterId));

    [HttpGet("stats")]
    public async Task<IActionResult> GetStats()
        => Ok(await _svc.GetStatsAsync(CenterId));

    [HttpPut("mark-sent/{id}")]
    public async Task<IActionResult> MarkSent(int id)
        => Ok(await _svc.MarkSentAsync(CenterId, id));

    [HttpPut("mark-sent-bulk")]
    public async Task<IActionResult> MarkSentBulk([FromBody] MarkSentBulkRequest req)
        => Ok(await _svc.MarkSentBulkAsync(CenterId, req.SmsIds));
}

public class MarkSentBulkRequest
{
    /// <summary>
    /// Defaults to an empty list when the body omits it, so the service gets an empty list and not
    /// null.
    /// </summary>
    public List<int> SmsIds { get; set; } = new();
}
