/*
 * Lists, adds and deletes farmer advances for one center through ADO.NET rather than EF queries.
 * The constructor only holds the EF context, which supplies the connection string. Reads go
 * through QueryAsync, which maps result columns onto properties by name. Writes go through
 * ExecAsync, which runs a stored procedure and reads its first row as a status. Each public method
 * turns errors into a failed ApiResponse instead of throwing.
 */
using DairyPro.API.Data;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace DairyPro.API.Services
{
    public class AdvanceService : IAdvanceService
    {
        private readonly DairyProDbContext _db;
        /// <summary>
        /// Each helper call opens its own SqlConnection with this string, separate from the
        /// connection EF manages, so the commands here are not part of any EF transaction.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        public AdvanceService(DairyProDbContext db) { _db = db; }

        // =========================================================
        //  PRIVATE HELPER: Query -> List<T> (SELECT ke liye)
        // =========================================================
        private async Task<List<T>> QueryAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
        {
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            // Copies each parameter's name and value into a new SqlParameter, and sends a null
            // value as DBNull.Value.
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));

            await using var rdr = await cmd.ExecuteReaderAsync();
            // Only public instance properties can receive column values.
            var props = typeof(T).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            while (await rdr.ReadAsync())
            {
                var item = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // A NULL column is skipped, so the property keeps the default it got from new
                    // T().
                    if (rdr.IsDBNull(i)) continue;
                    var col = rdr.GetName(i);
                    // The column name or alias must equal a property name, ignoring case, so AS
                    // Code fills Code. Columns with no matching or writable property are dropped.
                    var prop = Array.Find(props, x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
                    if (prop == null || !prop.CanWrite) continue;
                    // For a Nullable<T> property the value is converted to the inner type, so an
                    // int column fills an int? property.
                    var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(item, Convert.ChangeType(rdr.GetValue(i), type));
                }
                list.Add(item);
            }
            return list;
        }

        // =========================================================
        //  PRIVATE HELPER: Exec -> SpResult (INSERT/UPDATE/DELETE)
        // =========================================================
        private async Task<SpResult> ExecAsync(string sql, params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));

            await using var rdr = await cmd.ExecuteReaderAsync();
            // A procedure that returns no row is reported as a failure with the NO_RESULT code.
            if (!await rdr.ReadAsync()) return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };

            // Defaults stand when a column is absent: Success stays 0, and the code and message
            // stay empty.
            int success = 0; string ec = "", msg = "";
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var name = rdr.GetName(i);
                // Accepts either IsSuccess or Success as the status column name.
                if (name.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Success", StringComparison.OrdinalIgnoreCase))
                    success = rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i));
                else if (name.Equals("ErrorCode", StringComparison.OrdinalIgnoreCase))
                    ec = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
                else if (name.Equals("Message", StringComparison.OrdinalIgnoreCase))
                    msg = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
            }
            return new SpResult { Success = success, ErrorCode = ec, Message = msg };
        }

        // ── GetAll ────────────────────────────────────────────────
        public async Task<ApiResponse<AdvancePagedResponse>> GetAllAsync(int centerId, GetAdvancesRequest req)
        {
            try
            {
                // Counts farmers, not advance rows. It uses the same WHERE and HAVING as the page
                // query so that TotalCount matches the rows it pages over.
                var countData = await QueryAsync<TotalCountRow>(
                    @"SELECT COUNT(*) AS TotalCount FROM (
                        SELECT f.FarmerCode
                        FROM Advances a
                        JOIN Farmers f ON f.FarmerId = a.FarmerId
                        WHERE a.CenterId = @CenterId AND a.IsDeleted = 0
                          AND (@Search = '' OR f.FirstName + ' ' + f.LastName LIKE '%' + @Search + '%'
                               OR f.FarmerCode LIKE '%' + @Search + '%')
                        GROUP BY f.FarmerCode, f.FirstName, f.LastName
                        HAVING @IncludePaid = 1 OR SUM(a.Amount - a.PaidAmount) > 0
                    ) t",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@IncludePaid", req.IncludePaid ? 1 : 0),
                    new SqlParameter("@Search", string.IsNullOrEmpty(req.Search) ? "" : req.Search));

                // Groups the center's non-deleted advances into one row per farmer with totals of
                // amount, paid and balance. An empty @Search skips the name and code filter. With
                // IncludePaid off, farmers whose balance has reached zero are left out.
                var data = await QueryAsync<AdvanceRow>(
                    @"WITH cte AS (
                        SELECT
                            f.FarmerCode                            AS Code,
                            f.FirstName + ' ' + f.LastName          AS Name,
                            SUM(a.Amount)                            AS Amount,
                            SUM(a.PaidAmount)                        AS Paid,
                            SUM(a.Amount - a.PaidAmount)             AS Balance
                        FROM Advances a
                        JOIN Farmers f ON f.FarmerId = a.FarmerId
                        WHERE a.CenterId = @CenterId AND a.IsDeleted = 0
                          AND (@Search = '' OR f.FirstName + ' ' + f.LastName LIKE '%' + @Search + '%'
                               OR f.FarmerCode LIKE '%' + @Search + '%')
                        GROUP BY f.FarmerCode, f.FirstName, f.LastName
                        HAVING @IncludePaid = 1 OR SUM(a.Amount - a.PaidAmount) > 0
                    )
                    SELECT ROW_NUMBER() OVER (ORDER BY Code) AS SrNo, Code, Name, Amount, Paid, Balance
                    FROM cte ORDER BY Code
                    OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@IncludePaid", req.IncludePaid ? 1 : 0),
                    new SqlParameter("@Search", string.IsNullOrEmpty(req.Search) ? "" : req.Search),
                    new SqlParameter("@PageSize", req.PageSize),
                    new SqlParameter("@Offset", (req.Page - 1) * req.PageSize));

                return ApiResponse<AdvancePagedResponse>.Ok(
                    new AdvancePagedResponse { Data = data, TotalCount = countData.FirstOrDefault()?.TotalCount ?? 0 }, "Success");
            }
            catch (Exception ex)
            {
                // Any exception, from SQL or from conversion while mapping, comes back as an
                // EXCEPTION failure with its message.
                return ApiResponse<AdvancePagedResponse>.Fail("EXCEPTION", ex.Message);
            }
        }

        // ── Add ───────────────────────────────────────────────────
        public async Task<ApiResponse> AddAsync(int centerId, int userId, AddAdvanceRequest req)
        {
            try
            {
                // Resolves the farmer code to an id within this center only, skipping deleted
                // farmers.
                var farmers = await QueryAsync<FarmerIdRow>(
                    "SELECT FarmerId FROM Farmers WHERE FarmerCode=@Code AND CenterId=@CenterId AND IsDeleted=0",
                    new SqlParameter("@Code", req.FarmerCode),
                    new SqlParameter("@CenterId", centerId));
                var farmer = farmers.FirstOrDefault();
                // An unknown code ends the request here, before the procedure runs.
                if (farmer == null)
                    return ApiResponse.Fail("NOT_FOUND", "Farmer not found.");

                var result = await ExecAsync("EXEC usp_Advance_Add @CenterId,@FarmerId,@Date,@Amount,@InterestRate,@Comments,@CreatedBy",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FarmerId", farmer.FarmerId),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)) { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@Amount", req.Amount),
                    new SqlParameter("@InterestRate", (object)req.InterestRate ?? DBNull.Value),
                    new SqlParameter("@Comments", (object)req.Comments ?? DBNull.Value),
                    new SqlParameter("@CreatedBy", userId));

                // The procedure's ErrorCode and Message pass through to the caller unchanged when
                // it reports failure.
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            {
                return ApiResponse.Fail("EXCEPTION", ex.Message);
            }
        }

        // ── Delete ────────────────────────────────────────────────
        public async Task<ApiResponse> DeleteAsync(int centerId, int userId, int advanceId)
        {
            try
            {
                // Passes the center id with the advance id, so the procedure receives both, and
                // records the user as DeletedBy.
                var result = await ExecAsync(
                    "EXEC usp_Advance_Delete @CenterId,@AdvanceId,@DeletedBy",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@AdvanceId", advanceId),
                    new SqlParameter("@DeletedBy", userId));

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            {
                return ApiResponse.Fail("EXCEPTION", ex.Message);
            }
        }

        // Internal helper classes for count/id queries
        private class TotalCountRow { public int TotalCount { get; set; } }
        /// <summary>
        /// These row types give QueryAsync a target for the TotalCount and FarmerId columns, since
        /// mapping goes by property name.
        /// </summary>
        private class FarmerIdRow   { public int FarmerId { get; set; } }
    }
}
