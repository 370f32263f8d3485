/*
 * Loads and edits a center's profile, billing details, map location, settings, users and
 * subscriptions with raw SQL run over the Entity Framework context's own connection. Reads go
 * through QueryListAsync, which maps each result row with a delegate. Writes go through
 * ExecSpAsync, which runs a stored procedure and reads its first row as a success flag, error code
 * and message. Each public method wraps its work in try/catch and turns any exception into a Fail
 * result with code "EXCEPTION", so callers get an ApiResponse instead of a thrown error.
 */
using System.Data;
using DairyPro.API.Data;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace DairyPro.API.Services;

public class CenterInfoService : ICenterInfoService
{
    /// <summary>
    /// Source of the shared SqlConnection. The helpers open it when it is closed and leave it open
    /// without disposing it, since GetDbConnection hands back the context's own connection.
    /// </summary>
    private readonly DairyProDbContext _db;

    public CenterInfoService(DairyProDbContext db) { _db = db; }

    // ── Helpers ───────────────────────────────────────────────

    private async Task<(bool success, string errCode, string msg)> ExecSpAsync(
        string sql, params SqlParameter[] p)
    {
        // The cast needs the context to run on the SQL Server provider; any other provider throws
        // InvalidCastException, which the calling method's catch reports as "EXCEPTION".
        var conn = (SqlConnection)_db.Database.GetDbConnection();
        // Opens only when the connection is not already open, because opening an open connection
        // throws; later calls reuse the same open connection.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.CommandType = CommandType.Text;
        cmd.Parameters.AddRange(p);
        // Only the first row of the procedure's first result set is read, and the reader is
        // disposed when the method returns.
        using var rdr = await cmd.ExecuteReaderAsync();
        if (await rdr.ReadAsync())
        {
            // SP returns Success (INT: 1/0), ErrorCode, Message
            // Fall back gracefully if column names differ
            int successInt = 0;
            // Tries the column "Success" first, then "IsSuccess". If neither exists or the value
            // isn't an INT, the flag stays 0. Only exactly 1 counts as success, so a row with
            // Success = 2 is a failure.
            try { successInt = rdr.GetInt32(rdr.GetOrdinal("Success")); }
            catch { try { successInt = rdr.GetInt32(rdr.GetOrdinal("IsSuccess")); } catch { successInt = 0; } }
            bool ok = successInt == 1;
            string code = "", msg = "";
            // A missing column, a NULL or a non-string value leaves the code or message as an
            // empty string instead of throwing.
            try { code = rdr.IsDBNull(rdr.GetOrdinal("ErrorCode")) ? "" : rdr.GetString(rdr.GetOrdinal("ErrorCode")); } catch { }
            try { msg = rdr.IsDBNull(rdr.GetOrdinal("Message"))  ? "" : rdr.GetString(rdr.GetOrdinal("Message"));  } catch { }
            return (ok, code, msg);
        }
        // If the procedure returns no row, the result is a fixed failure with code "NO_RESULT".
        return (false, "NO_RESULT", "No response from SP.");
    }

    /// <summary>
    /// Runs the query and calls map once per row while the reader sits on that row. An empty result
    /// gives an empty list, never null.
    /// </summary>
    private async Task<List<T>> QueryListAsync<T>(string sql,
        Func<SqlDataReader, T> map, params SqlParameter[] p)
    {
        var list = new List<T>();
        var conn = (SqlConnection)_db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.CommandType = CommandType.Text;
        cmd.Parameters.AddRange(p);
        using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(map(rdr));
        return list;
    }

    /// <summary>
    /// Str turns a database NULL into a C# null. Int has no NULL check, so a NULL value makes
    /// GetInt32 throw.
    /// </summary>
    private static string? Str(SqlDataReader r, string col)
        => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));
    private static int Int(SqlDataReader r, string col)
        => r.GetInt32(r.GetOrdinal(col));

    // ── Read ──────────────────────────────────────────────────

    public async Task<ApiResponse<CenterInfoResponse>> GetInfoAsync(int centerId)
    {
        try
        {
            // UniqueId and both names fall back to "" and Status falls back to "Active" when the
            // column is NULL. The other text fields stay nullable.
            var center = await QueryListAsync(
                "SELECT CenterId,UniqueId,CenterNameMT,CenterNameEn,AddressMT,AddressEn,Village,Taluka,District,State,ChillingCenter,VehicleRoute,Block,Status FROM Centers WHERE CenterId=@CenterId",
                r => new { CenterId=Int(r,"CenterId"), UniqueId=Str(r,"UniqueId")??"", CenterNameMT=Str(r,"CenterNameMT")??"", CenterNameEn=Str(r,"CenterNameEn")??"", AddressMT=Str(r,"AddressMT"), AddressEn=Str(r,"AddressEn"), Village=Str(r,"Village"), Taluka=Str(r,"Taluka"), District=Str(r,"District"), State=Str(r,"State"), ChillingCenter=Str(r,"ChillingCenter"), VehicleRoute=Str(r,"VehicleRoute"), Block=Str(r,"Block"), Status=Str(r,"Status")??"Active" },
                new SqlParameter("@CenterId", centerId));

            // Only the center row is required. The billing, location and subscription lookups
            // below may each come back empty.
            if (!center.Any()) return ApiResponse<CenterInfoResponse>.Fail("NOT_FOUND", "Center not found.");
            var c = center.First();

            var billing = await QueryListAsync(
                "SELECT Name,Address,Pincode,Phone,Email,GSTIN FROM CenterBilling WHERE CenterId=@CenterId",
                r => new { Name=Str(r,"Name"), Address=Str(r,"Address"), Pincode=Str(r,"Pincode"), Phone=Str(r,"Phone"), Email=Str(r,"Email"), GSTIN=Str(r,"GSTIN") },
                new SqlParameter("@CenterId", centerId));
            // With no billing row, b is null and every billing field in the response becomes null
            // through the ?. operator.
            var b = billing.FirstOrDefault();

            // Latitude and Longitude are read with Str, so the columns must hold string values;
            // any other column type makes GetString throw.
            var loc = await QueryListAsync(
                "SELECT Latitude,Longitude FROM CenterLocation WHERE CenterId=@CenterId",
                r => new { Latitude=Str(r,"Latitude"), Longitude=Str(r,"Longitude") },
                new SqlParameter("@CenterId", centerId));
            var l = loc.FirstOrDefault();

            // Style 103 formats each date as dd/mm/yyyy, so Period reads "dd/mm/yyyy To
            // dd/mm/yyyy". If either date is NULL, the + concatenation gives NULL and
            // SubscriptionPeriod is null. Only rows with Status 'Active' are considered.
            var sub = await QueryListAsync(
                "SELECT TOP 1 PlanName, CONVERT(NVARCHAR,FromDate,103)+' To '+CONVERT(NVARCHAR,ToDate,103) AS Period, Status FROM CenterSubscriptions WHERE CenterId=@CenterId AND Status='Active'",
                r => new { PlanName=Str(r,"PlanName"), Period=Str(r,"Period"), Status=Str(r,"Status") },
                new SqlParameter("@CenterId", centerId));
            var sc = sub.FirstOrDefault();

            // Puts the four lookups into one flat response. Anything missing from an optional
            // lookup is simply left null.
            var resp = new CenterInfoResponse
            {
                CenterId = c.CenterId, UniqueId = c.UniqueId,
                CenterNameMT = c.CenterNameMT, CenterNameEn = c.CenterNameEn,
                AddressMT = c.AddressMT, AddressEn = c.AddressEn,
                Village = c.Village, Taluka = c.Taluka, District = c.District, State = c.State,
                ChillingCenter = c.ChillingCenter, VehicleRoute = c.VehicleRoute, Block = c.Block,
                Status = c.Status,
                BillingName = b?.Name, BillingAddress = b?.Address,
                BillingPincode = b?.Pincode, BillingPhone = b?.Phone,
                BillingEmail = b?.Email, BillingGstin = b?.GSTIN,
                Latitude = l?.Latitude, Longitude = l?.Longitude,
                SubscriptionName = sc?.PlanName,
                SubscriptionPeriod = sc?.Period,
                SubscriptionStatus = sc?.Status
            };
            return ApiResponse<CenterInfoResponse>.Ok(resp);
        }
        catch (Exception ex) { return ApiResponse<CenterInfoResponse>.Fail("EXCEPTION", ex.Message); }
    }

    // ── Updates ───────────────────────────────────────────────

    public async Task<ApiResponse> UpdateCenterAsync(int centerId, UpdateCenterRequest r)
    {
        try
        {
            // EXEC passes these arguments by position, so their order must match the procedure's
            // parameter order. AddressEn is not sent.
            var sql = "EXEC usp_CenterInfo_Update @CenterId,@CenterNameMT,@CenterNameEn,@Village,@Taluka,@District,@State,@AddressMT,@ChillingCenter,@VehicleRoute,@Block,@Status";
            // Optional fields use DBNull.Value for null, because a SqlParameter whose Value is
            // null is not sent at all and the procedure would report a missing argument. The names
            // and Status are passed as they are.
            var ps = new[] {
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@CenterNameMT", r.CenterNameMT),
                new SqlParameter("@CenterNameEn", r.CenterNameEn),
                new SqlParameter("@Village",  (object?)r.Village  ?? DBNull.Value),
                new SqlParameter("@Taluka",   (object?)r.Taluka   ?? DBNull.Value),
                new SqlParameter("@District", (object?)r.District ?? DBNull.Value),
                new SqlParameter("@State",    (object?)r.State    ?? DBNull.Value),
                new SqlParameter("@AddressMT",(object?)r.AddressMT?? DBNull.Value),
                new SqlParameter("@ChillingCenter",(object?)r.ChillingCenter??DBNull.Value),
                new SqlParameter("@VehicleRoute",  (object?)r.VehicleRoute  ??DBNull.Value),
                new SqlParameter("@Block",    (object?)r.Block    ?? DBNull.Value),
                new SqlParameter("@Status",   r.Status)
            };
            var (s, e, m) = await ExecSpAsync(sql, ps);
            // On success the procedure's message goes into Ok. On failure its own error code and
            // message are passed on.
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> UpdateBillingAsync(int centerId, UpdateBillingRequest r)
    {
        try
        {
            // Same positional EXEC pattern. Every billing field is optional and becomes NULL when
            // it is absent from the request.
            var sql = "EXEC usp_CenterBilling_Update @CenterId,@Name,@Address,@Pincode,@Phone,@Email,@GSTIN";
            var ps = new[] {
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@Name",    (object?)r.Name    ?? DBNull.Value),
                new SqlParameter("@Address", (object?)r.Address ?? DBNull.Value),
                new SqlParameter("@Pincode", (object?)r.Pincode ?? DBNull.Value),
                new SqlParameter("@Phone",   (object?)r.Phone   ?? DBNull.Value),
                new SqlParameter("@Email",   (object?)r.Email   ?? DBNull.Value),
                new SqlParameter("@GSTIN",   (object?)r.GSTIN   ?? DBNull.Value)
            };
            var (s, e, m) = await ExecSpAsync(sql, ps);
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> UpdateLocationAsync(int centerId, UpdateLocationRequest r)
    {
        try
        {
            // Latitude and Longitude are passed without the DBNull mapping the other updates use.
            var (s, e, m) = await ExecSpAsync(
                "EXEC usp_CenterLocation_Update @CenterId,@Latitude,@Longitude",
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@Latitude", r.Latitude),
                new SqlParameter("@Longitude",r.Longitude));
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Settings ──────────────────────────────────────────────

    public async Task<ApiResponse<List<CenterSettingRow>>> GetSettingsAsync(int centerId)
    {
        try
        {
            // Columns are read by position: 0 is the key and 1 is the value. A NULL value becomes
            // null, while a NULL key would make GetString throw.
            var rows = await QueryListAsync(
                "SELECT SettingKey, SettingValue FROM CenterSettings WHERE CenterId=@CenterId",
                r => new CenterSettingRow { SettingKey = r.GetString(0), SettingValue = r.IsDBNull(1) ? null : r.GetString(1) },
                new SqlParameter("@CenterId", centerId));
            return ApiResponse<List<CenterSettingRow>>.Ok(rows);
        }
        catch (Exception ex) { return ApiResponse<List<CenterSettingRow>>.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> UpdateSettingAsync(int centerId, UpdateSettingRequest r)
    {
        try
        {
            // Writes one key at a time. A null Value is sent as NULL, so the procedure gets an
            // explicit empty value rather than a missing argument.
            var (s, e, m) = await ExecSpAsync(
                "EXEC usp_CenterSettings_Update @CenterId,@SettingKey,@SettingValue",
                new SqlParameter("@CenterId",    centerId),
                new SqlParameter("@SettingKey",  r.Key),
                new SqlParameter("@SettingValue",(object?)r.Value ?? DBNull.Value));
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Users ─────────────────────────────────────────────────

    public async Task<ApiResponse<List<CenterUserRow>>> GetUsersAsync(int centerId)
    {
        try
        {
            // Only active users are listed. The CASE puts the 'Owner' role first, then sorts by
            // name, so an Owner whose name starts with Z still comes before a non-owner whose name
            // starts with A.
            var rows = await QueryListAsync(
                "SELECT Id,Name,Mobile,Role FROM CenterUsers WHERE CenterId=@CenterId AND IsActive=1 ORDER BY CASE Role WHEN 'Owner' THEN 0 ELSE 1 END, Name",
                r => new CenterUserRow { Id=r.GetInt32(0), Name=r.GetString(1), Mobile=r.GetString(2), Role=r.GetString(3) },
                new SqlParameter("@CenterId", centerId));
            return ApiResponse<List<CenterUserRow>>.Ok(rows);
        }
        catch (Exception ex) { return ApiResponse<List<CenterUserRow>>.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> AddUserAsync(int centerId, AddCenterUserRequest r)
    {
        try
        {
            var (s, e, m) = await ExecSpAsync(
                "EXEC usp_CenterUsers_Add @CenterId,@Name,@Mobile,@Role",
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@Name",     r.Name),
                new SqlParameter("@Mobile",   r.Mobile),
                new SqlParameter("@Role",     r.Role));
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    /// <summary>
    /// Sends both the center id and the user id, so the procedure gets the center along with the
    /// user to remove.
    /// </summary>
    public async Task<ApiResponse> DeleteUserAsync(int centerId, int userId)
    {
        try
        {
            var (s, e, m) = await ExecSpAsync(
                "EXEC usp_CenterUsers_Delete @CenterId,@UserId",
                new SqlParameter("@CenterId", centerId),
                new SqlParameter("@UserId",   userId));
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }

    // ── Subscription ──────────────────────────────────────────

    public async Task<ApiResponse<List<SubscriptionHistoryRow>>> GetSubscriptionHistoryAsync(int centerId)
    {
        try
        {
            // The ORDER BY names the column through its table because the select alias
            // TransactionDate is a dd/mm/yyyy string. An unqualified name would sort that text
            // instead of the real date, putting a date on the 31st of one month ahead of the 1st
            // of a later month.
            var rows = await QueryListAsync(
                "SELECT PlanName AS Name, CONVERT(NVARCHAR,FromDate,103) AS FromDate, CONVERT(NVARCHAR,ToDate,103) AS ToDate, CONVERT(NVARCHAR,TransactionDate,103) AS TransactionDate FROM CenterSubscriptions WHERE CenterId=@CenterId ORDER BY CenterSubscriptions.TransactionDate DESC",
                r => new SubscriptionHistoryRow { Name=r.GetString(0), FromDate=r.GetString(1), ToDate=r.GetString(2), TransactionDate=r.GetString(3) },
                new SqlParameter("@CenterId", centerId));
            return ApiResponse<List<SubscriptionHistoryRow>>.Ok(rows);
        }
        catch (Exception ex) { return ApiResponse<List<SubscriptionHistoryRow>>.Fail("EXCEPTION", ex.Message); }
    }

    public async Task<ApiResponse> AddSubscriptionAsync(int centerId, AddSubscriptionRequest r)
    {
        try
        {
            // DateTime.Parse follows the current culture. A null or unreadable date throws before
            // the procedure runs and comes back as "EXCEPTION".
            var (s, e, m) = await ExecSpAsync(
                "EXEC usp_CenterSubscriptions_Add @CenterId,@PlanName,@Amount,@FromDate,@ToDate",
                new SqlParameter("@CenterId",  centerId),
                new SqlParameter("@PlanName",  r.PlanName),
                new SqlParameter("@Amount",    r.Amount),
                new SqlParameter("@FromDate",  DateTime.Parse(r.FromDate)),
                new SqlParameter("@ToDate",    DateTime.Parse(r.ToDate)));
            return s ? ApiResponse.Ok(m) : ApiResponse.Fail(e, m);
        }
        catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
    }
}
