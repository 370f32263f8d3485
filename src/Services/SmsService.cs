/*
 * Queues, sends and reports farmer SMS messages by calling stored procedures over raw ADO.NET
 * connections built from the EF context's connection string. QueueCollectionSmsAsync fills a
 * message template and stores it through usp_Sms_Queue. ProcessPendingAsync reads a batch of
 * pending rows, sends each through the provider named in settings via SendSmsAsync, and writes the
 * outcome back with usp_Sms_UpdateStatus. GetLogsAsync, GetStatsAsync, MarkSentAsync and
 * ResetFailedAsync read or change the stored rows. Public methods other than
 * QueueCollectionSmsAsync and ProcessPendingAsync turn exceptions into an ApiResponse failure with
 * code "EXCEPTION".
 */
using System.Text;
using System.Text.Json;
using DairyPro.API.Data;
using DairyPro.API.Models.Response;
using DairyPro.API.Models.Settings;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DairyPro.API.Services;

public class SmsService : ISmsService
{
    private readonly DairyProDbContext      _db;
    /// <summary>
    /// Read once from IOptions at construction, so Provider, Enabled, MaxAttempts, BatchSize,
    /// template and credentials stay fixed for this instance's lifetime.
    /// </summary>
    private readonly SmsSettings            _settings;
    private readonly IHttpClientFactory     _httpFactory;
    private readonly ILogger<SmsService>    _logger;

    public SmsService(
        DairyProDbContext db,
        IOptions<SmsSettings> settings,
        IHttpClientFactory httpFactory,
        ILogger<SmsService> logger)
    {
        _db          = db;
        _settings    = settings.Value;
        _httpFactory = httpFactory;
        _logger      = logger;
    }

    /// <summary>
    /// Borrows the EF context's connection string so raw commands reach the same database, but on
    /// their own connections, outside any EF-managed transaction.
    /// </summary>
    private string _cs => _db.Database.GetDbConnection().ConnectionString;

    /// <summary>
    /// Returns an already opened connection; the caller owns it and must dispose it.
    /// </summary>
    private async Task<SqlConnection> OpenFreshAsync()
    {
        var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        return conn;
    }

    private async Task ExecNonQueryAsync(string sql, params SqlParameter[] p)
    {
        await using var conn = await OpenFreshAsync();
        await using var cmd  = new SqlCommand(sql, conn) { CommandType = System.Data.CommandType.Text };
        cmd.Parameters.AddRange(p);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<SqlDataReader> ExecReaderAsync(string sql, params SqlParameter[] p)
    {
        // The connection is disposed in the finally block as soon as the reader is returned.
        var conn = await OpenFreshAsync();
        try
        {
            var cmd = new SqlCommand(sql, conn) { CommandType = System.Data.CommandType.Text };
            cmd.Parameters.AddRange(p);
            return await cmd.ExecuteReaderAsync();
        }
        finally { await conn.DisposeAsync(); }
    }

    // ── Queue a collection SMS ──────────────────────────
    public async Task QueueCollectionSmsAsync(
        int centerId, int farmerId, string mobile,
        string farmerName, int collectionId,
        string date, string shift,
        decimal qty, decimal fat, decimal snf,
        decimal rate, decimal amount, int userId)
    {
        // Every failure, including template or database errors, is logged as a warning and
        // swallowed, so callers never learn that queueing failed.
        try
        {
            // A blank or null mobile number means nothing is queued and nothing is logged.
            if (string.IsNullOrWhiteSpace(mobile)) return;

            // A null CollectionTemplate falls back to the built-in text; placeholders are plain
            // string replacements, so a token absent from the template is simply skipped. Numbers
            // use the current culture, e.g. qty 12.5 becomes "12.500" and amount 450 becomes
            // "450.00".
            var message = (_settings.CollectionTemplate
                ?? "Dear {FarmerName}, Collection on {Date} {Shift}: Qty={Qty}L FAT={FAT} SNF={SNF} Rate={Rate} Amt=Rs.{Amount}")
                .Replace("{FarmerName}", farmerName)
                .Replace("{Date}",       date)
                .Replace("{Shift}",      shift)
                .Replace("{Qty}",        qty.ToString("F3"))
                .Replace("{FAT}",        fat.ToString("F2"))
                .Replace("{SNF}",        snf.ToString("F2"))
                .Replace("{Rate}",       rate.ToString("F2"))
                .Replace("{Amount}",     amount.ToString("F2"));

            await using var conn = await OpenFreshAsync();
            await using var cmd  = new SqlCommand(
                @"EXEC usp_Sms_Queue @CenterId, @FarmerId, @Mobile, @SmsType,
                      @Message, @RefId, @RefType, @CreatedBy", conn);

            cmd.Parameters.AddWithValue("@CenterId",  centerId);
            cmd.Parameters.AddWithValue("@FarmerId",  farmerId);
            cmd.Parameters.AddWithValue("@Mobile",    mobile);
            cmd.Parameters.AddWithValue("@SmsType",   "COLLECTION");
            cmd.Parameters.AddWithValue("@Message",   message);
            cmd.Parameters.AddWithValue("@RefId",     collectionId);
            cmd.Parameters.AddWithValue("@RefType",   "Collection");
            cmd.Parameters.AddWithValue("@CreatedBy", userId);

            // The procedure's result set is opened and disposed without being read; only its side
            // effect matters.
            await using var _ = await cmd.ExecuteReaderAsync();
            _logger.LogInformation("SMS queued for Farmer {FarmerId}", farmerId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("SMS queue failed: {Error}", ex.Message);
        }
    }

    // ── Get logs ────────────────────────────────────────
    public async Task<ApiResponse<SmsPagedResponse>> GetLogsAsync(
        int centerId, string? status, int? farmerId,
        string? dateFrom, string? dateTo, int page, int pageSize)
    {
        try
        {
            await using var conn = await OpenFreshAsync();
            await using var cmd  = new SqlCommand(
                "EXEC usp_Sms_GetLogs @CenterId,@Status,@FarmerId,@DateFrom,@DateTo,@Page,@PageSize", conn);

            // Null filters are sent as DBNull; the date parameters are typed as Date, and
            // ParseDate turns an empty or unparseable string into null, so a bad date acts as no
            // filter rather than an error.
            cmd.Parameters.AddRange(new[]
            {
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@Status",    (object?)status ?? DBNull.Value),
                new SqlParameter("@FarmerId",  (object?)farmerId ?? DBNull.Value),
                new SqlParameter("@DateFrom",  (object?)ParseDate(dateFrom) ?? DBNull.Value) { SqlDbType = System.Data.SqlDbType.Date },
                new SqlParameter("@DateTo",    (object?)ParseDate(dateTo)   ?? DBNull.Value) { SqlDbType = System.Data.SqlDbType.Date },
                new SqlParameter("@Page",      page),
                new SqlParameter("@PageSize",  pageSize)
            });

            await using var rdr = await cmd.ExecuteReaderAsync();
            var totalCount = 0;
            // The first result set carries TotalCount; if it has no row the total stays 0.
            if (await rdr.ReadAsync()) totalCount = rdr.GetInt32(rdr.GetOrdinal("TotalCount"));

            var logs = new List<SmsLogRow>();
            // The page rows come from the second result set; if the procedure returns only one
            // set, Data is an empty list.
            if (await rdr.NextResultAsync())
            while (await rdr.ReadAsync())
                logs.Add(new SmsLogRow
                {
                    SmsId           = rdr.GetInt32(rdr.GetOrdinal("SmsId")),
                    FarmerId        = rdr.GetInt32(rdr.GetOrdinal("FarmerId")),
                    FarmerCode      = rdr.IsDBNull(rdr.GetOrdinal("FarmerCode"))    ? "" : rdr.GetString(rdr.GetOrdinal("FarmerCode")),
                    FarmerName      = rdr.IsDBNull(rdr.GetOrdinal("FarmerName"))    ? "" : rdr.GetString(rdr.GetOrdinal("FarmerName")),
                    MobileNumber    = rdr.IsDBNull(rdr.GetOrdinal("MobileNumber"))  ? "" : rdr.GetString(rdr.GetOrdinal("MobileNumber")),
                    SmsType         = rdr.IsDBNull(rdr.GetOrdinal("SmsType"))       ? "" : rdr.GetString(rdr.GetOrdinal("SmsType")),
                    Message         = rdr.IsDBNull(rdr.GetOrdinal("Message"))       ? "" : rdr.GetString(rdr.GetOrdinal("Message")),
                    Status          = rdr.IsDBNull(rdr.GetOrdinal("Status"))        ? "" : rdr.GetString(rdr.GetOrdinal("Status")),
                    AttemptCount    = rdr.GetInt32(rdr.GetOrdinal("AttemptCount")),
                    GatewayMsgId    = rdr.IsDBNull(rdr.GetOrdinal("GatewayMsgId"))    ? null : rdr.GetString(rdr.GetOrdinal("GatewayMsgId")),
                    GatewayResponse = rdr.IsDBNull(rdr.GetOrdinal("GatewayResponse")) ? null : rdr.GetString(rdr.GetOrdinal("GatewayResponse")),
                    SentAt          = rdr.IsDBNull(rdr.GetOrdinal("SentAt"))          ? null : rdr.GetDateTime(rdr.GetOrdinal("SentAt")).ToString("o"),
                    CreatedAt       = rdr.GetDateTime(rdr.GetOrdinal("CreatedAt")).ToString("o")
                });

            return ApiResponse<SmsPagedResponse>.Ok(new SmsPagedResponse
            {
                Data       = logs,
                TotalCount = totalCount,
                Page       = page,
                PageSize   = pageSize
            }, "Success");
        }
        catch (Exception ex) { return ApiResponse<SmsPagedResponse>.Fail("EXCEPTION", ex.Message); }
    }

    // ── Get stats ───────────────────────────────────────
    public async Task<ApiResponse<SmsStatsRow>> GetStatsAsync(int centerId, string? date)
    {
        try
        {
            await using var conn = await OpenFreshAsync();
            await using var cmd  = new SqlCommand("EXEC usp_Sms_GetStats @CenterId, @Date", conn);
            cmd.Parameters.AddWithValue("@CenterId", centerId);
            cmd.Parameters.Add(new SqlParameter("@Date",
                (object?)ParseDate(date) ?? DBNull.Value)
            { SqlDbType = System.Data.SqlDbType.Date });

            await using var rdr = await cmd.ExecuteReaderAsync();
            // With no row returned, every counter stays at its default of 0 and the call still
            // succeeds.
            var stats = new SmsStatsRow();
            if (await rdr.ReadAsync())
            {
                stats.Total     = rdr.GetInt32(rdr.GetOrdinal("Total"));
                stats.Pending   = rdr.GetInt32(rdr.GetOrdinal("Pending"));
                stats.Sent      = rdr.GetInt32(rdr.GetOrdinal("Sent"));
                stats.Delivered = rdr.GetInt32(rdr.GetOrdinal("Delivered"));
                stats.Failed    = rdr.GetInt32(rdr.GetOrdinal("Failed"));
            }
            return ApiResponse<SmsStatsRow>.Ok(stats, "Success");
        }
        catch (Exception ex) { return ApiResponse<SmsStatsRow>.Fail("EXCEPTION", ex.Message); }
    }

    // ── Mark as sent via mobile ─────────────────────────
    public async Task<ApiResponse> MarkSentAsync(int centerId, int smsId, string sentBy)
    {
        try
        {
            await using var conn = await OpenFreshAsync();
            await using var cmd  = new SqlCommand(
                "EXEC usp_Sms_UpdateStatus @SmsId, @Status, @GatewayMsgId, @GatewayResponse, @CenterId", conn);
            cmd.Parameters.AddWithValue("@SmsId",           smsId);
            cmd.Parameters.AddWithValue("@Status",          "SENT");
            // The sentBy value is stored in the GatewayMsgId column, and the fixed response text
            // marks the row as sent from a phone rather than a gateway.
            cmd.Parameters.AddWithValue("@GatewayMsgId",    sentBy);
            cmd.Parameters.AddWithValue("@GatewayResponse", "Sent via Mobile SIM");
            cmd.Parameters.AddWithValue("@CenterId",        centerId);
            // The procedure's scalar must be exactly 1 for success; a null scalar converts to 0,
            // so a missing row, or one outside this center, yields NOT_FOUND.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1
                ? ApiResponse.Ok("Marked as sent.")
                : ApiResponse.Fail("NOT_FOUND", "SMS not found.");
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Retry pending ───────────────────────────────────
    public async Task<ApiResponse> RetryPendingAsync(int centerId)
    {
        try
        {
            // Sends for real when settings allow; when Enabled is false ProcessPendingAsync
            // returns at once and this still reports "Retry completed."
            await ProcessPendingAsync(centerId);
            return ApiResponse.Ok("Retry completed.");
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Reset failed ────────────────────────────────────
    public async Task<ApiResponse> ResetFailedAsync(int centerId, int? smsId)
    {
        try
        {
            await using var conn = await OpenFreshAsync();
            await using var cmd  = new SqlCommand("EXEC usp_Sms_ResetFailed @CenterId, @SmsId", conn);
            cmd.Parameters.AddWithValue("@CenterId", centerId);
            // A null smsId is passed as DBNull, leaving the procedure to decide which failed rows
            // of the center to reset.
            cmd.Parameters.Add(new SqlParameter("@SmsId", (object?)smsId ?? DBNull.Value));
            await using var _ = await cmd.ExecuteReaderAsync();
            return ApiResponse.Ok("Failed SMS reset to pending.");
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Process pending SMS ─────────────────────────────
    public async Task ProcessPendingAsync(int centerId)
    {
        // With sending disabled nothing is read or changed, so rows stay pending.
        if (!_settings.Enabled) return;

        var pending = new List<PendingSmsRow>();
        // One connection serves both the batch read and every status update; this requires the
        // reader to be closed first.
        await using var conn = await OpenFreshAsync();
        // The scoped using block disposes the reader before the loop runs, because a connection
        // without multiple active result sets cannot run another command while a reader is open.
        await using (var cmd = new SqlCommand(
            "EXEC usp_Sms_GetPending @CenterId, @MaxAttempts, @BatchSize", conn))
        {
            cmd.Parameters.AddWithValue("@CenterId",    centerId);
            cmd.Parameters.AddWithValue("@MaxAttempts", _settings.MaxAttempts);
            cmd.Parameters.AddWithValue("@BatchSize",   _settings.BatchSize);

            await using var rdr = await cmd.ExecuteReaderAsync();
            // MobileNumber and Message are read without null checks, so a NULL in either column
            // throws and stops the whole batch before anything is sent.
            while (await rdr.ReadAsync())
                pending.Add(new PendingSmsRow
                {
                    SmsId        = rdr.GetInt32(rdr.GetOrdinal("SmsId")),
                    MobileNumber = rdr.GetString(rdr.GetOrdinal("MobileNumber")),
                    Message      = rdr.GetString(rdr.GetOrdinal("Message")),
                    AttemptCount = rdr.GetInt32(rdr.GetOrdinal("AttemptCount"))
                });
        }

        _logger.LogInformation("Processing {Count} pending SMS(es)", pending.Count);

        foreach (var sms in pending)
        {
            string? msgId = null, resp = null;
            string status;

            // Send errors, including an unknown provider or an unparseable gateway reply, are
            // caught per message and recorded as FAILED with the exception text, so one bad
            // message does not stop the rest.
            try
            {
                (bool ok, string? id, string? r) = await SendSmsAsync(sms.MobileNumber, sms.Message);
                status = ok ? "SENT" : "FAILED";
                msgId  = id; resp = r;
            }
            catch (Exception ex) { status = "FAILED"; resp = ex.Message; }

            // This call passes four parameters, without the @CenterId that MarkSentAsync supplies,
            // so the update is keyed only by @SmsId. Database errors here are not caught and end
            // the loop.
            await using var cmd  = new SqlCommand(
                "EXEC usp_Sms_UpdateStatus @SmsId, @Status, @GatewayMsgId, @GatewayResponse", conn);
            cmd.Parameters.AddWithValue("@SmsId",           sms.SmsId);
            cmd.Parameters.AddWithValue("@Status",          status);
            cmd.Parameters.Add(new SqlParameter("@GatewayMsgId",    (object?)msgId ?? DBNull.Value));
            cmd.Parameters.Add(new SqlParameter("@GatewayResponse", (object?)resp  ?? DBNull.Value));

            await using var _ = await cmd.ExecuteReaderAsync();
            _logger.LogInformation("SMS {SmsId} → {Status}", sms.SmsId, status);
        }
    }

    // ── Core SMS sender ─────────────────────────────────
    private async Task<(bool ok, string? msgId, string? response)> SendSmsAsync(string mobile, string message)
    {
        // MOCK returns success without any HTTP call; its message id comes from the current tick
        // count, so ids differ between calls.
        if (_settings.Provider == "MOCK")
        {
            _logger.LogInformation("[MOCK SMS] To: {Mobile} | {Message}", mobile, message);
            return (true, $"MOCK_{DateTime.Now.Ticks}", "Mock OK");
        }

        // The named "SmsClient" registration supplies the client's configuration; each provider
        // branch builds its own request from it.
        var client = _httpFactory.CreateClient("SmsClient");

        // Provider values must match exactly, including case; anything else throws
        // NotSupportedException.
        return _settings.Provider switch
        {
            "FAST2SMS"  => await SendViaFast2SMS(client, mobile, message),
            "TEXTLOCAL" => await SendViaTextLocal(client, mobile, message),
            "MSG91"     => await SendViaMSG91(client, mobile, message),
            _ => throw new NotSupportedException($"Provider '{_settings.Provider}' not supported.")
        };
    }

    private async Task<(bool, string?, string?)> SendViaMSG91(
        HttpClient client, string mobile, string message)
    {
        // The number gets a "91" prefix after leading '+' signs are removed, e.g. "+12345" becomes
        // "9112345".
        var payload = new
        {
            template_id = _settings.TemplateId,
            sender      = _settings.SenderId,
            flow_id     = "0",
            mobiles     = "91" + mobile.TrimStart('+'),
            message
        };

        var body    = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // The key goes into the client's default headers; TryAddWithoutValidation adds it without
        // checking the header value's format.
        client.DefaultRequestHeaders.TryAddWithoutValidation("authkey", _settings.ApiKey);
        var resp    = await client.PostAsync(_settings.BaseUrl, body);
        var content = await resp.Content.ReadAsStringAsync();

        // A non-success HTTP status counts as failure and keeps the raw body as the response; on
        // success request_id becomes the message id when present.
        if (!resp.IsSuccessStatusCode) return (false, null, content);

        using var doc = JsonDocument.Parse(content);
        var msgId = doc.RootElement.TryGetProperty("request_id", out var id) ? id.GetString() : null;
        return (true, msgId, content);
    }

    private async Task<(bool, string?, string?)> SendViaFast2SMS(
        HttpClient client, string mobile, string message)
    {
        // The key, sender and number go into the query string unescaped, and only the message text
        // is URL-escaped.
        var url     = $"https://www.fast2sms.com/dev/bulkV2?authorization={_settings.ApiKey}&sender_id={_settings.SenderId}&message={Uri.EscapeDataString(message)}&language=english&route=dlt&numbers={mobile}";
        var resp    = await client.GetAsync(url);
        var content = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(content);

        // Success is judged by a true "return" field in the JSON body, not by the HTTP status; a
        // non-JSON body makes JsonDocument.Parse throw, which the caller records as FAILED.
        if (doc.RootElement.TryGetProperty("return", out var ret) && ret.GetBoolean())
        {
            var msgId = doc.RootElement.TryGetProperty("request_id", out var id) ? id.GetString() : null;
            return (true, msgId, content);
        }

        return (false, null, content);
    }

    private async Task<(bool, string?, string?)> SendViaTextLocal(
        HttpClient client, string mobile, string message)
    {
        // The number gets a "91" prefix with no '+' trimming, unlike the "MSG91" branch.
        var body    = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["apikey"]  = _settings.ApiKey,
            ["sender"]  = _settings.SenderId,
            ["numbers"] = "91" + mobile,
            ["message"] = message
        });

        var resp    = await client.PostAsync("https://api.textlocal.in/send/", body);
        var content = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(content);

        // Success requires "status" to equal "success"; the message id is then taken from the
        // first entry of the "messages" array.
        if (doc.RootElement.TryGetProperty("status", out var status) && status.GetString() == "success")
        {
            var msgId = doc.RootElement.GetProperty("messages").EnumerateArray()
                .FirstOrDefault().TryGetProperty("id", out var id) ? id.GetString() : null;
            return (true, msgId, content);
        }

        return (false, null, content);
    }

    /// <summary>
    /// Parsing follows the current culture; null, empty or unparseable input yields null.
    /// </summary>
    private static DateTime? ParseDate(string? d) =>
        !string.IsNullOrEmpty(d) && DateTime.TryParse(d, out var dt) ? dt : null;

    /// <summary>
    /// Holds one row from usp_Sms_GetPending for the send loop; both strings default to "" so they
    /// are never null after construction.
    /// </summary>
    private class PendingSmsRow
    {
        public int    SmsId        { get; set; }
        public string MobileNumber { get; set; } = "";
        public string Message      { get; set; } = "";
        public int    AttemptCount { get; set; }
    }
}
