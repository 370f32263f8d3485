/*
 * Serves deduction types and a paged list of a centre's farmers with deduction totals, and adds
 * deductions. All of this runs through stored procedures or SQL executed by QueryAsync, which maps
 * result columns onto properties by name. Each public method returns an ApiResponse and turns any
 * exception into a failure with code EXCEPTION. AddAsync first turns the farmer code into an id
 * within the centre, then lets the row returned by usp_Deduction_Add decide the outcome.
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
    public class DeductionService : IDeductionService
    {
        private readonly DairyProDbContext _db;
        /// <summary>
        /// This is read from the EF Core context on each use, so every query opens its own
        /// SqlConnection with the context's connection string instead of sharing the context's
        /// connection.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        public DeductionService(DairyProDbContext db) { _db = db; }

        // =========================================================
        //  PRIVATE HELPER: Query -> List<T> (SP rows by column name)
        // =========================================================
        private async Task<List<T>> QueryAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
        {
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            cmd.Parameters.AddRange(p);

            await using var rdr = await cmd.ExecuteReaderAsync();
            var props = typeof(T).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            while (await rdr.ReadAsync())
            {
                var item = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // A NULL column is skipped, so the property keeps its default: 0 for numbers,
                    // and "" for strings that start empty.
                    if (rdr.IsDBNull(i)) continue;
                    // Names are matched ignoring case, so a column named farmerid fills FarmerId;
                    // a column with no writable property of that name is ignored.
                    var prop = Array.Find(props, x => string.Equals(x.Name, rdr.GetName(i), StringComparison.OrdinalIgnoreCase));
                    if (prop == null || !prop.CanWrite) continue;
                    var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    // Nullable types are unwrapped so that an int? property receives an int. A
                    // value that Convert.ChangeType cannot turn into the property's type throws,
                    // and the calling method reports that as EXCEPTION.
                    prop.SetValue(item, Convert.ChangeType(rdr.GetValue(i), type));
                }
                list.Add(item);
            }
            return list;
        }

        // ── Types ─────────────────────────────────────────────────
        public async Task<ApiResponse<List<DeductionTypeRow>>> GetTypesAsync()
        {
            try
            {
                var data = await QueryAsync<DeductionTypeRow>("EXEC usp_Deduction_GetTypes");
                return ApiResponse<List<DeductionTypeRow>>.Ok(data, "Success");
            }
            catch (Exception ex)
            {
                return ApiResponse<List<DeductionTypeRow>>.Fail("EXCEPTION", ex.Message);
            }
        }

        // ── Farmer list with deduction totals ─────────────────────
        public async Task<ApiResponse<DeductionPagedResponse>> GetFarmerListAsync(int centerId, GetDeductionsRequest req)
        {
            try
            {
                // A null search becomes "", so @Search is never given a C# null.
                var search = string.IsNullOrEmpty(req.Search) ? "" : req.Search;
                var count = await QueryAsync<TotalCountRow>("EXEC usp_Deduction_GetFarmerCount @CenterId,@Search",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Search", search));
                // New SqlParameter objects are built for this second query, because one parameter
                // object cannot sit in two commands' collections.
                var data = await QueryAsync<DeductionFarmerRow>("EXEC usp_Deduction_GetFarmerList @CenterId,@Search,@Page,@PageSize",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Search", search),
                    new SqlParameter("@Page", req.Page),
                    new SqlParameter("@PageSize", req.PageSize));

                // If the count procedure returns no row, TotalCount is 0. Page and PageSize are
                // passed on unchecked.
                return ApiResponse<DeductionPagedResponse>.Ok(
                    new DeductionPagedResponse { Data = data, TotalCount = count.FirstOrDefault()?.TotalCount ?? 0 }, "Success");
            }
            catch (Exception ex)
            {
                return ApiResponse<DeductionPagedResponse>.Fail("EXCEPTION", ex.Message);
            }
        }

        // ── Add ───────────────────────────────────────────────────
        public async Task<ApiResponse> AddAsync(int centerId, int userId, AddDeductionRequest req)
        {
            try
            {
                // The code must belong to this centre and not be marked deleted, otherwise the
                // result is NOT_FOUND; if several rows match, the first row wins.
                var farmer = (await QueryAsync<FarmerIdRow>(
                    "SELECT FarmerId FROM Farmers WHERE FarmerCode=@Code AND CenterId=@CenterId AND IsDeleted=0",
                    new SqlParameter("@Code", req.FarmerCode),
                    new SqlParameter("@CenterId", centerId))).FirstOrDefault();
                if (farmer == null)
                    return ApiResponse.Fail("NOT_FOUND", "Farmer not found.");

                var result = (await QueryAsync<SpResult>(
                    "EXEC usp_Deduction_Add @CenterId,@FarmerId,@DeductionTypeId,@Date,@Amount,@Comments,@CreatedBy",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FarmerId", farmer.FarmerId),
                    new SqlParameter("@DeductionTypeId", req.DeductionTypeId),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)) { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@Amount", req.Amount),
                    new SqlParameter("@Comments", (object?)req.Comments ?? DBNull.Value),
                    new SqlParameter("@CreatedBy", userId))).FirstOrDefault();

                if (result == null)
                    return ApiResponse.Fail("NO_RESULT", "No response.");
                // The procedure's first row, mapped onto SpResult by column name, decides the
                // outcome, and on failure its ErrorCode and Message are passed through.
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            {
                return ApiResponse.Fail("EXCEPTION", ex.Message);
            }
        }

        private class TotalCountRow { public int TotalCount { get; set; } }
        private class FarmerIdRow   { public int FarmerId { get; set; } }
    }
}
