/*
 * Reads and changes farmer records for one center by running stored procedures through raw ADO.NET
 * instead of Entity Framework queries. Two kinds of calls exist: reads go through
 * ListAsync/FirstAsync, which map result columns onto response objects by name, while writes go
 * through ExecSpAsync, which reads a single status row. Each call opens its own SqlConnection from
 * the connection string of the injected DbContext. Every public method catches exceptions and
 * returns them as an "EXCEPTION" failure, so errors reach callers as response objects rather than
 * thrown exceptions.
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
    public class FarmerService : IFarmerService
    {
        private readonly DairyProDbContext _db;
        public FarmerService(DairyProDbContext db) { _db = db; }

        /// <summary>
        /// Only the connection string is taken from the context, so these commands run on new
        /// connections outside any Entity Framework transaction or change tracking.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        /// <summary>
        /// Runs the SQL and builds one T per result row by matching column names to public writable
        /// properties, ignoring case. Columns with no matching property, read-only properties and
        /// NULL values are skipped, so those properties keep whatever the parameterless constructor
        /// set. For example, an int column "farmerid" fills an int? FarmerId, because the
        /// nullable's underlying type int is the conversion target.
        /// </summary>
        private async Task<List<T>> ListAsync<T>(string sql,
            params SqlParameter[] p) where T : class, new()
        {
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd  = new SqlCommand(sql, conn)
                { CommandType = CommandType.Text };
            // Parameters are copied into new SqlParameter objects and a null Value becomes
            // DBNull.Value, so callers may pass plain nulls here; ExecSpAsync does no such
            // conversion.
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));
            await using var rdr  = await cmd.ExecuteReaderAsync();
            // Looked up once per call; each column then does a linear case-insensitive search of
            // this array on every row.
            var props = typeof(T).GetProperties(
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance);
            while (await rdr.ReadAsync())
            {
                var row = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    if (rdr.IsDBNull(i)) continue;
                    var col  = rdr.GetName(i);
                    var prop = Array.Find(props, x =>
                        string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
                    if (prop == null || !prop.CanWrite) continue;
                    var t  = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    // Convert.ChangeType throws if the column value cannot be converted to the
                    // property type, and the public method's catch turns that into an "EXCEPTION"
                    // failure.
                    prop.SetValue(row, Convert.ChangeType(rdr.GetValue(i), t));
                }
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Reads every row through ListAsync and keeps the first, or returns null when the result
        /// set is empty.
        /// </summary>
        private async Task<T?> FirstAsync<T>(string sql,
            params SqlParameter[] p) where T : class, new()
        {
            return (await ListAsync<T>(sql, p)).FirstOrDefault();
        }

        /// <summary>
        /// Reads only the first row of the procedure's result and collects the known status columns
        /// from it. Columns it does not recognise are ignored, and missing ones keep the defaults
        /// 0, "" and null. For example, a row with IsSuccess = 1 and Message = 'Saved' gives
        /// Success 1, ErrorCode "" and CollectionId null.
        /// </summary>
        private async Task<SpResult?> ExecSpAsync(string sql,
            params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd  = new SqlCommand(sql, conn)
                { CommandType = CommandType.Text };
            // The parameters are added as given, so callers must already have turned nulls into
            // DBNull.Value themselves.
            cmd.Parameters.AddRange(p);
            await using var rdr  = await cmd.ExecuteReaderAsync();
            // An empty result set gives a failure result rather than null.
            if (!await rdr.ReadAsync()) return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };

            int success = 0; string msg = "", code = ""; int? collectionId = null;
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var col = rdr.GetName(i);
                // Either "IsSuccess" or "Success" is accepted as the flag column. ErrorCode and
                // Message are read with GetString, so those columns must come back as string
                // types.
                if      (col.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) || col.Equals("Success", StringComparison.OrdinalIgnoreCase)) success = rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i));
                else if (col.Equals("ErrorCode", StringComparison.OrdinalIgnoreCase))  code    = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
                else if (col.Equals("Message", StringComparison.OrdinalIgnoreCase))    msg     = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
                else if (col.Equals("CollectionId", StringComparison.OrdinalIgnoreCase)) collectionId = rdr.IsDBNull(i) ? null : Convert.ToInt32(rdr.GetValue(i));
            }
            return new SpResult { Success = success, ErrorCode = code, Message = msg, CollectionId = collectionId };
        }

        public async Task<ApiResponse<List<FarmerResponse>>> GetAllAsync(int centerId, string? search)
        {
            try
            {
                // EXEC passes these positionally, so the placeholder order must match the
                // procedure's parameter order; the SqlParameter names only need to match the
                // placeholders.
                const string sql = "EXEC usp_Farmer_GetAll @CenterId, @SearchTerm";
                var data = await ListAsync<FarmerResponse>(sql,
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@SearchTerm", (object?)search ?? DBNull.Value));
                return ApiResponse<List<FarmerResponse>>.Ok(data, "Success");
            }
            catch (Exception ex)
            { return ApiResponse<List<FarmerResponse>>.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse<FarmerResponse?>> GetByIdAsync(int centerId, int farmerId)
        {
            try
            {
                // This procedure takes FarmerId before CenterId, unlike the write procedures,
                // which put CenterId first.
                var data = await FirstAsync<FarmerResponse>(
                    "EXEC usp_Farmer_GetById @FarmerId, @CenterId",
                    new SqlParameter("@FarmerId",  farmerId),
                    new SqlParameter("@CenterId",  centerId));
                // No row, for example an unknown id or one belonging to another center, becomes a
                // "NOT_FOUND" failure.
                return data == null
                    ? ApiResponse<FarmerResponse?>.Fail("NOT_FOUND", "Farmer not found.")
                    : ApiResponse<FarmerResponse?>.Ok(data, "Success");
            }
            catch (Exception ex)
            { return ApiResponse<FarmerResponse?>.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse> AddAsync(int centerId, int userId, AddFarmerRequest r)
        {
            try
            {
                // The thirteen placeholders are positional, so adding or reordering a field means
                // changing this text and the procedure's parameter list together.
                const string sql = @"EXEC usp_Farmer_Add
                        @CenterId, @FarmerCode,
                        @FirstName, @LastName, @NameEnglish, @PhoneNumber, @MobileNumber,
                        @MilkTypeId,
                        @BankName, @BankBranch, @AccountNumber, @IFSCCode,
                        @CreatedBy";

                var result = await ExecSpAsync(sql,
                    new SqlParameter("@CenterId",       centerId),
                    new SqlParameter("@FarmerCode",     r.FarmerCode ?? string.Empty),
                    new SqlParameter("@FirstName",      r.FirstName),
                    new SqlParameter("@LastName",       r.LastName),
                    new SqlParameter("@NameEnglish",    (object?)r.NameEnglish    ?? DBNull.Value),
                    new SqlParameter("@PhoneNumber",    (object?)r.PhoneNumber    ?? DBNull.Value),
                    new SqlParameter("@MobileNumber",   (object?)r.MobileNumber   ?? DBNull.Value),
                    new SqlParameter("@MilkTypeId",     r.MilkTypeId) { SqlDbType = SqlDbType.Int },
                    new SqlParameter("@BankName",       (object?)r.BankName       ?? DBNull.Value),
                    new SqlParameter("@BankBranch",     (object?)r.BankBranch     ?? DBNull.Value),
                    new SqlParameter("@AccountNumber",  (object?)r.AccountNumber  ?? DBNull.Value),
                    new SqlParameter("@IFSCCode",       (object?)r.IFSCCode       ?? DBNull.Value),
                    new SqlParameter("@CreatedBy",      userId));

                // Whether the call succeeds is decided by the procedure's status row, whose
                // ErrorCode and Message are passed through unchanged on failure.
                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse> UpdateAsync(int centerId, int userId, UpdateFarmerRequest r)
        {
            try
            {
                // Uses the same field list and order as the add call, plus FarmerId after CenterId
                // and UpdatedBy in place of CreatedBy.
                const string sql = @"EXEC usp_Farmer_Update
                        @CenterId, @FarmerId,
                        @FarmerCode,
                        @FirstName, @LastName, @NameEnglish, @PhoneNumber, @MobileNumber,
                        @MilkTypeId,
                        @BankName, @BankBranch, @AccountNumber, @IFSCCode,
                        @UpdatedBy";

                // Null handling matches AddAsync: FarmerCode becomes an empty string and the
                // optional fields become DBNull.Value.
                var result = await ExecSpAsync(sql,
                    new SqlParameter("@CenterId",       centerId),
                    new SqlParameter("@FarmerId",       r.FarmerId),
                    new SqlParameter("@FarmerCode",     r.FarmerCode ?? string.Empty),
                    new SqlParameter("@FirstName",      r.FirstName),
                    new SqlParameter("@LastName",       r.LastName),
                    new SqlParameter("@NameEnglish",    (object?)r.NameEnglish    ?? DBNull.Value),
                    new SqlParameter("@PhoneNumber",    (object?)r.PhoneNumber    ?? DBNull.Value),
                    new SqlParameter("@MobileNumber",   (object?)r.MobileNumber   ?? DBNull.Value),
                    new SqlParameter("@MilkTypeId",     r.MilkTypeId) { SqlDbType = SqlDbType.Int },
                    new SqlParameter("@BankName",       (object?)r.BankName       ?? DBNull.Value),
                    new SqlParameter("@BankBranch",     (object?)r.BankBranch     ?? DBNull.Value),
                    new SqlParameter("@AccountNumber",  (object?)r.AccountNumber  ?? DBNull.Value),
                    new SqlParameter("@IFSCCode",       (object?)r.IFSCCode       ?? DBNull.Value),
                    new SqlParameter("@UpdatedBy",      userId));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        /// <summary>
        /// Runs the toggle procedure for one farmer in the center. The response carries only the
        /// procedure's status and message, not the new active state.
        /// </summary>
        public async Task<ApiResponse> ToggleActiveAsync(int centerId, int userId, int farmerId)
        {
            try
            {
                var result = await ExecSpAsync(
                    "EXEC usp_Farmer_ToggleActive @CenterId, @FarmerId, @UpdatedBy",
                    new SqlParameter("@CenterId",  centerId),
                    new SqlParameter("@FarmerId",  farmerId),
                    new SqlParameter("@UpdatedBy", userId));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        /// <summary>
        /// Removal is done entirely inside the procedure, which receives the acting user as
        /// DeletedBy. Its status row decides success or failure, with the same handling as the
        /// other writes.
        /// </summary>
        public async Task<ApiResponse> DeleteAsync(int centerId, int userId, int farmerId)
        {
            try
            {
                var result = await ExecSpAsync(
                    "EXEC usp_Farmer_Delete @CenterId, @FarmerId, @DeletedBy",
                    new SqlParameter("@CenterId",  centerId),
                    new SqlParameter("@FarmerId",  farmerId),
                    new SqlParameter("@DeletedBy", userId));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex)
            { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        /// <summary>
        /// Expects the stats procedure to return a single summary row for the center. An empty
        /// result is reported as "NOT_FOUND" instead of as empty statistics.
        /// </summary>
        public async Task<ApiResponse<FarmerStatsResponse?>> GetStatsAsync(int centerId)
        {
            try
            {
                var data = await FirstAsync<FarmerStatsResponse>(
                    "EXEC usp_Farmer_GetStats @CenterId",
                    new SqlParameter("@CenterId", centerId));
                return data == null
                    ? ApiResponse<FarmerStatsResponse?>.Fail("NOT_FOUND", "Stats not found.")
                    : ApiResponse<FarmerStatsResponse?>.Ok(data, "Success");
            }
            catch (Exception ex)
            { return ApiResponse<FarmerStatsResponse?>.Fail("EXCEPTION", ex.Message); }
        }
    }
}
