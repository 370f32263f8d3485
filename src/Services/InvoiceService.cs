/*
 * Previews and saves invoices for one center by running stored procedures over plain SqlClient
 * connections that use the EF context's connection string. The preview runs a count procedure and
 * then a paged data procedure, and QueryAsync maps each result row onto a class by column name.
 * Generation calls the save procedure once for each submitted farmer row through ExecAsync, which
 * reads back a status row, and all of these calls share one ambient transaction. Both public
 * operations return a failed ApiResponse on an exception instead of throwing it.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Transactions;
using DairyPro.API.Data;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;

namespace DairyPro.API.Services
{
    // ================================================================
    // InvoiceService
    //
    // Stored procedures used:
    //   dbo.usp_Invoice_GetProjected      – preview rows for a date range
    //   dbo.usp_Invoice_GetProjectedCount – count of preview rows
    //   dbo.usp_Invoice_Generate          – saves one farmer's invoice
    //
    // ================================================================
    public class InvoiceService : IInvoiceService
    {
        private readonly DairyProDbContext _db;
        /// <summary>
        /// Only the connection string is taken from the context, so each helper opens its own
        /// SqlConnection apart from the context's own connection.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        public InvoiceService(DairyProDbContext db) => _db = db;

        // ─── Private helpers ──────────────────────────────────────────

        private async Task<List<T>> QueryAsync<T>(string sql,
            params SqlParameter[] p) where T : class, new()
        {
            // Calls the procedure and turns each result row into a new T, matching each column to
            // a property of the same name, ignoring case.
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn)
                { CommandType = CommandType.Text };
            // Each parameter is rebuilt from its name and value alone, with null sent as
            // DBNull.Value, so the SQL type comes from the value.
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(
                    s.ParameterName, s.Value ?? DBNull.Value));
            using var rdr = await cmd.ExecuteReaderAsync();
            var props = typeof(T).GetProperties();
            while (await rdr.ReadAsync())
            {
                var obj = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // A NULL column is skipped, so that property keeps whatever default new T()
                    // gave it.
                    if (rdr.IsDBNull(i)) continue;
                    string col = rdr.GetName(i);
                    // A column with no matching writable property is ignored, so extra procedure
                    // columns do no harm.
                    var prop = Array.Find(props, x =>
                        string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
                    if (prop == null || !prop.CanWrite) continue;
                    // Convert.ChangeType cannot target Nullable<T> directly, so an int? property
                    // is converted to int first. For example, a bigint count of 42 is stored as an
                    // int 42.
                    var t = Nullable.GetUnderlyingType(prop.PropertyType)
                            ?? prop.PropertyType;
                    prop.SetValue(obj, Convert.ChangeType(rdr.GetValue(i), t));
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Runs a command that answers with a status row and turns only its first row into an
        /// SpResult.
        /// </summary>
        private async Task<SpResult> ExecAsync(string sql,
            params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn)
                { CommandType = CommandType.Text };
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(
                    s.ParameterName, s.Value ?? DBNull.Value));
            using var rdr = await cmd.ExecuteReaderAsync();
            // An empty result set counts as a failure with code NO_RESULT rather than a success.
            if (!await rdr.ReadAsync())
                return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };

            int success = 0;
            string ec = "", msg = "";
            // Columns are found by name, ignoring case, and either IsSuccess or Success fills the
            // flag. Any column that is absent leaves the flag at 0 or the text at an empty string.
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                string name = rdr.GetName(i);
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

        // ─── GET PROJECTED (preview before actual generation) ─────────
        // SP: usp_Invoice_GetProjectedCount + usp_Invoice_GetProjected

        public async Task<ApiResponse<InvoicePagedResponse>> GetProjectedAsync(
            int centerId, GetInvoicesRequest req)
        {
            try
            {
                // DateTime.Parse follows the current culture. Bad input throws and ends up as an
                // EXCEPTION failure from the catch below.
                var from = DateTime.Parse(req.FromDate);
                var to = DateTime.Parse(req.ToDate);
                // A null search is sent as an empty string rather than DBNull.
                object srch = string.IsNullOrEmpty(req.Search) ? "" : req.Search;

                // Count query
                var countSql =
                    "EXEC usp_Invoice_GetProjectedCount " +
                    "@CenterId,@FromDate,@ToDate,@Search";
                var countParams = new SqlParameter[]
                {
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FromDate", from) { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@ToDate",   to)   { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@Search",   srch)
                };

                // The count and the page come from two separate procedure calls, so the total can
                // differ from the rows if the data changes between them.
                var count = await QueryAsync<TotalCountRow>(countSql, countParams);

                // Data query
                var dataSql =
                    "EXEC usp_Invoice_GetProjected " +
                    "@CenterId,@FromDate,@ToDate,@Search,@Page,@PageSize";
                var dataParams = new SqlParameter[]
                {
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FromDate", from) { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@ToDate",   to)   { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@Search",   srch),
                    new SqlParameter("@Page",     req.Page),
                    new SqlParameter("@PageSize", req.PageSize)
                };

                var data = await QueryAsync<InvoiceRow>(dataSql, dataParams);

                return ApiResponse<InvoicePagedResponse>.Ok(
                    new InvoicePagedResponse
                    {
                        Data = data,
                        TotalCount = count.FirstOrDefault()?.TotalCount ?? 0
                    },
                    "Success");
            }
            catch (Exception ex)
            {
                return ApiResponse<InvoicePagedResponse>.Fail("EXCEPTION", ex.Message);
            }
        }

        // ─── GENERATE ─────────────────────────────────────────────────
        // SP: usp_Invoice_Generate
        // Frontend sends a grid of { FarmerId, Quantity, MilkAmount, TotalDeduction,
        //                             TotalAmount, Balance, Payment } per farmer.
        // The SP is called once for each row.

        public async Task<ApiResponse> GenerateAsync(int centerId, int userId,
            GenerateInvoiceRequest req)
        {
            try
            {
                var from = DateTime.Parse(req.FromDate);
                var to = DateTime.Parse(req.ToDate);

                // With async flow enabled the ambient transaction follows the awaits, so the
                // connection each ExecAsync opens enlists in it. Leaving the scope without calling
                // Complete rolls the work back.
                using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
                int ok = 0;
                SpResult? failed = null;
                // The rows run one at a time. An exception in any call skips Complete, so every
                // row saved so far is rolled back.
                foreach (var dto in req.Rows)
                {
                    var r = await ExecAsync(
                        "EXEC usp_Invoice_Generate " +
                        "@CenterId,@FarmerId,@FromDate,@ToDate," +
                        "@Quantity,@MilkAmt,@TotalDed,@TotalAmt," +
                        "@Balance,@Payment,@CreatedBy",
                        new SqlParameter("@CenterId", centerId),
                        new SqlParameter("@FarmerId", dto.FarmerId),
                        new SqlParameter("@FromDate", from) { SqlDbType = SqlDbType.Date },
                        new SqlParameter("@ToDate", to) { SqlDbType = SqlDbType.Date },
                        new SqlParameter("@Quantity", dto.Quantity),
                        new SqlParameter("@MilkAmt", dto.MilkAmount),
                        new SqlParameter("@TotalDed", dto.TotalDeduction),
                        new SqlParameter("@TotalAmt", dto.TotalAmount),
                        new SqlParameter("@Balance", dto.Balance),
                        new SqlParameter("@Payment", dto.Payment),
                        new SqlParameter("@CreatedBy", userId));
                    // Only the last failing result is kept.
                    if (r.IsSuccess) ok++; else failed = r;
                }
                // Rolls back and reports an error only when no row at all succeeded. For example,
                // with 3 rows where 2 succeed and 1 fails, the two are committed and the message
                // says "2 invoice(s) generated."
                if (ok == 0 && failed != null) return ApiResponse.Fail(failed.ErrorCode, failed.Message);

                // An empty Rows list also reaches this point, commits nothing and reports 0
                // invoices.
                scope.Complete();
                return ApiResponse.Ok($"{ok} invoice(s) generated.");
            }
            catch (Exception ex)
            {
                return ApiResponse.Fail("EXCEPTION", ex.Message);
            }
        }

        // Simple internal class for count query result
        private class TotalCountRow
        {
            /// <summary>
            /// Filled by QueryAsync, so the count procedure must return a column named TotalCount,
            /// in any case.
            /// </summary>
            public int TotalCount { get; set; }
        }
    }
}
