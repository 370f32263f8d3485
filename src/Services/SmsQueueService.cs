/*
 * Keeps a per-centre queue of outgoing SMS through stored procedures. AddToQueueAsync adds a
 * message, and GetPendingAsync returns pending ones, passing the configured batch size and attempt
 * limit. GetStatsAsync reports how many are pending, and MarkSentAsync or MarkSentBulkAsync record
 * messages as SENT. Each method opens its own SqlConnection from the EF Core context's connection
 * string and returns an ApiResponse, turning any exception into a failure with code EXCEPTION.
 */
using DairyPro.API.Data;
using DairyPro.API.Models.Response;
using DairyPro.API.Models.Settings;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DairyPro.API.Services;

// The phone that sends SMS by its own SIM reads the centre's pending SMS here and marks them sent.
public class SmsQueueService : ISmsQueueService
{
    private readonly DairyProDbContext _db;
    private readonly SmsSettings       _settings;

    public SmsQueueService(DairyProDbContext db, IOptions<SmsSettings> settings)
    {
        _db       = db;
        // Settings are read once here, so this instance keeps the values it was built with.
        _settings = settings.Value;
    }

    private string _cs => _db.Database.GetDbConnection().ConnectionString;

    /// <summary>
    /// Opens the caller's unopened connection and returns a reader that needs it. Callers declare
    /// the connection before the reader so that await using disposes the reader first.
    /// </summary>
    private async Task<SqlDataReader> ReaderAsync(SqlConnection conn, string sql, params SqlParameter[] p)
    {
        await conn.OpenAsync();
        var cmd = new SqlCommand(sql, conn) { CommandType = System.Data.CommandType.Text };
        cmd.Parameters.AddRange(p);
        return await cmd.ExecuteReaderAsync();
    }

    public async Task<ApiResponse<List<SmsQueueItem>>> GetPendingAsync(int centerId)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await using var rdr  = await ReaderAsync(conn, "EXEC usp_Sms_GetPending @CenterId, @MaxAttempts, @BatchSize",
                new SqlParameter("@CenterId",    centerId),
                new SqlParameter("@MaxAttempts", _settings.MaxAttempts),
                new SqlParameter("@BatchSize",   _settings.BatchSize));
            var items = new List<SmsQueueItem>();
            // Only RefId and RefType may be NULL. A NULL in any other column read here throws, so
            // one such row turns the whole call into EXCEPTION.
            while (await rdr.ReadAsync())
                items.Add(new SmsQueueItem
                {
                    SmsId        = rdr.GetInt32(rdr.GetOrdinal("SmsId")),
                    MobileNumber = rdr.GetString(rdr.GetOrdinal("MobileNumber")),
                    SmsType      = rdr.GetString(rdr.GetOrdinal("SmsType")),
                    Message      = rdr.GetString(rdr.GetOrdinal("Message")),
                    FarmerId     = rdr.GetInt32(rdr.GetOrdinal("FarmerId")),
                    RefId        = rdr.IsDBNull(rdr.GetOrdinal("RefId"))   ? null : rdr.GetInt32(rdr.GetOrdinal("RefId")),
                    RefType      = rdr.IsDBNull(rdr.GetOrdinal("RefType")) ? null : rdr.GetString(rdr.GetOrdinal("RefType")),
                    AttemptCount = rdr.GetInt32(rdr.GetOrdinal("AttemptCount"))
                });
            return ApiResponse<List<SmsQueueItem>>.Ok(items, "Success");
        }
        catch (Exception ex) { return ApiResponse<List<SmsQueueItem>>.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse<SmsQueueStats>> GetStatsAsync(int centerId)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await using var rdr  = await ReaderAsync(conn, "EXEC usp_Sms_GetStats @CenterId, @Date",
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@Date",     DBNull.Value) { SqlDbType = System.Data.SqlDbType.Date });
            var stats = new SmsQueueStats();
            // Only the Pending column of the first row is read; if there is no row, TotalPending
            // stays 0.
            if (await rdr.ReadAsync()) stats.TotalPending = rdr.GetInt32(rdr.GetOrdinal("Pending"));
            return ApiResponse<SmsQueueStats>.Ok(stats, "Success");
        }
        catch (Exception ex) { return ApiResponse<SmsQueueStats>.Fail("EXCEPTION", ex.Message); }
    }

    /// <summary>
    /// A single id goes through the bulk path, so success reads "1 SMS marked as sent."
    /// </summary>
    public async Task<ApiResponse> MarkSentAsync(int centerId, int smsId)
        => await MarkSentBulkAsync(centerId, new List<int> { smsId });

    public async Task<ApiResponse> MarkSentBulkAsync(int centerId, List<int> smsIds)
    {
        try
        {
            int marked = 0;
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Ids are updated one after another on one connection, each in a separate call, so ids
            // handled before an exception stay marked even though EXCEPTION is returned.
            foreach (var smsId in smsIds)
            {
                await using var cmd = new SqlCommand(
                    "EXEC usp_Sms_UpdateStatus @SmsId, @Status, @GatewayMsgId, @GatewayResponse, @CenterId", conn);
                cmd.Parameters.AddWithValue("@SmsId",           smsId);
                cmd.Parameters.AddWithValue("@Status",          "SENT");
                cmd.Parameters.AddWithValue("@GatewayMsgId",    "Mobile-SIM");
                cmd.Parameters.AddWithValue("@GatewayResponse", "Sent via Mobile SIM");
                cmd.Parameters.AddWithValue("@CenterId",        centerId);
                // The first column of the procedure's first row counts as rows marked, and no
                // result counts as 0. For example, ids 4, 7 and 9 returning 1, 0 and 1 give marked
                // 2, and the reply is NOT_FOUND with "1 SMS not found for this center."
                marked += Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            // An empty list gives marked 0, equal to a Count of 0, so it succeeds with "0 SMS
            // marked as sent."
            return marked == smsIds.Count
                ? ApiResponse.Ok($"{marked} SMS marked as sent.")
                : ApiResponse.Fail("NOT_FOUND", $"{smsIds.Count - marked} SMS not found for this center.");
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> AddToQueueAsync(int centerId, int? farmerId,
                                                   string mobile, string message,
                                                   string smsType, int? referenceId = null)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            // The reader from usp_Sms_Queue is never read; success means only that the EXEC did
            // not throw.
            await using var rdr  = await ReaderAsync(conn,
                "EXEC usp_Sms_Queue @CenterId, @FarmerId, @Mobile, @SmsType, @Message, @RefId",
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@FarmerId", (object?)farmerId ?? DBNull.Value),
                new SqlParameter("@Mobile",   mobile),
                new SqlParameter("@SmsType",  smsType),
                new SqlParameter("@Message",  message),
                new SqlParameter("@RefId",    (object?)referenceId ?? DBNull.Value));
            return ApiResponse.Ok("SMS queued.");
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }
}
