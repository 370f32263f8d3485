/*
 * Serves the milk-sale customer and sale records of one center by running SQL Server stored
 * procedures and one inline query, each through a fresh SqlConnection built from the EF context's
 * connection string. Reads go through QueryAsync, which maps result columns onto small row classes
 * by name. Writes go through ExecAsync, which reads a status row of success flag, error code and
 * message. The public methods turn these into ApiResponse values and turn any exception into a
 * failure with code "EXCEPTION" and the exception text. Calls within a method run one after
 * another, each on its own connection.
 */
using DairyPro.API.Data;
using DairyPro.API.Helpers;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace DairyPro.API.Services
{
    /// <summary>
    /// Every public method takes the center id from the caller and passes it into each query, so
    /// all reads and writes are limited to that center.
    /// </summary>
    public class MilkSaleService : IMilkSaleService
    {
        private readonly DairyProDbContext _db;
        /// <summary>
        /// Only the connection string is taken from the EF context, so the helpers below open their
        /// own connections and do not share the context's connection or any transaction on it.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;
        public MilkSaleService(DairyProDbContext db) { _db = db; }

        /// <summary>
        /// Maps each result row to a new T by matching column names to public writable instance
        /// properties, ignoring case. A column with no matching property is ignored. A NULL column
        /// is skipped, so that property keeps its default.
        /// </summary>
        private async Task<List<T>> QueryAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
        {
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            // The parameters are rebuilt from name and value only, with null turned into DBNull.
            // Any SqlDbType a caller set is therefore not carried over, and the type is inferred
            // from the value.
            foreach (var s in p) cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));
            await using var rdr = await cmd.ExecuteReaderAsync();
            var props = typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            while (await rdr.ReadAsync())
            {
                var item = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    if (rdr.IsDBNull(i)) continue;
                    var col = rdr.GetName(i);
                    // The match ignores case, so a column named "totalcount" fills TotalCount.
                    var prop = Array.Find(props, x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
                    if (prop != null && prop.CanWrite)
                    {
                        // For a nullable property such as decimal?, the value is converted to
                        // decimal. A column returned as bigint is converted to int for an int
                        // property, and a value out of range throws.
                        var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        prop.SetValue(item, Convert.ChangeType(rdr.GetValue(i), t));
                    }
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Expects the procedure to return a status row. Only the first row is read. A result with
        /// no rows becomes a failure with code NO_RESULT rather than an exception.
        /// </summary>
        private async Task<SpResult> ExecAsync(string sql, params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            foreach (var s in p) cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };
            int suc=0; string code="", msg="";
            for (int i=0;i<rdr.FieldCount;i++)
            {
                var col=rdr.GetName(i);
                // The flag can come from a column named IsSuccess or Success. A NULL flag counts
                // as 0, and so does a missing column. A missing ErrorCode or Message column is
                // read as an empty string.
                if (col.Equals("IsSuccess",StringComparison.OrdinalIgnoreCase)||col.Equals("Success",StringComparison.OrdinalIgnoreCase)) suc=rdr.IsDBNull(i)?0:Convert.ToInt32(rdr.GetValue(i));
                else if (col.Equals("ErrorCode",StringComparison.OrdinalIgnoreCase)) code=rdr.IsDBNull(i)?"":rdr.GetString(i);
                else if (col.Equals("Message",StringComparison.OrdinalIgnoreCase)) msg=rdr.IsDBNull(i)?"":rdr.GetString(i);
            }
            return new SpResult { Success=suc, ErrorCode=code, Message=msg };
        }

        // ── CUSTOMERS ──────────────────────────────────────────────────

        public async Task<ApiResponse<MilkSaleCustomerPagedResponse>> GetCustomersAsync(int centerId, GetMilkSaleCustomersRequest req)
        {
            try
            {
                // A null search is sent as an empty string, not as NULL, so the procedures see a
                // single "no filter" value.
                var srch = string.IsNullOrEmpty(req.Search) ? "" : req.Search;
                var stats = await QueryAsync<MilkSaleCustomerStatsRow>("EXEC usp_MilkSaleCustomer_GetStats @CenterId", new SqlParameter("@CenterId", centerId));
                var count = await QueryAsync<TotalCountRow>("EXEC usp_MilkSaleCustomer_GetCount @CenterId,@Search", new SqlParameter("@CenterId", centerId), new SqlParameter("@Search", srch));
                var data  = await QueryAsync<MilkSaleCustomerRow>("EXEC usp_MilkSaleCustomer_GetAll @CenterId,@Search,@Page,@PageSize", new SqlParameter("@CenterId", centerId), new SqlParameter("@Search", srch), new SqlParameter("@Page", req.Page), new SqlParameter("@PageSize", req.PageSize));
                // If the stats procedure returns no row, Active, Inactive and Total all fall back
                // to 0. TotalCount does the same when the count procedure returns no row.
                var s = stats.FirstOrDefault();
                return ApiResponse<MilkSaleCustomerPagedResponse>.Ok(new MilkSaleCustomerPagedResponse { Data=data, TotalCount=count.FirstOrDefault()?.TotalCount??0, Active=s?.Active??0, Inactive=s?.Inactive??0, Total=s?.Total??0 }, "Success");
            }
            catch (Exception ex) { return ApiResponse<MilkSaleCustomerPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse> AddCustomerAsync(int centerId, int userId, AddMilkSaleCustomerRequest req)
        {
            try
            {
                var r = await ExecAsync(
                    "EXEC usp_MilkSaleCustomer_Add @CenterId,@CustomerName,@PhoneNumber,@MilkType,@CowRate,@BuffaloRate,@CowRateType,@BuffaloRateType,@Address,@Village,@Taluka,@District,@Details,@Status,@CreatedBy",
                    new SqlParameter("@CenterId", centerId), new SqlParameter("@CustomerName", req.CustomerName),
                    new SqlParameter("@PhoneNumber", (object?)req.PhoneNumber ?? DBNull.Value), new SqlParameter("@MilkType", req.MilkType),
                    new SqlParameter("@CowRate", (object?)req.CowRate ?? DBNull.Value), new SqlParameter("@BuffaloRate", (object?)req.BuffaloRate ?? DBNull.Value),
                    new SqlParameter("@CowRateType", (object?)req.CowRateType ?? DBNull.Value), new SqlParameter("@BuffaloRateType", (object?)req.BuffaloRateType ?? DBNull.Value),
                    new SqlParameter("@Address", (object?)req.Address ?? DBNull.Value), new SqlParameter("@Village", (object?)req.Village ?? DBNull.Value),
                    new SqlParameter("@Taluka", (object?)req.Taluka ?? DBNull.Value), new SqlParameter("@District", (object?)req.District ?? DBNull.Value),
                    new SqlParameter("@Details", (object?)req.Details ?? DBNull.Value), new SqlParameter("@Status", req.Status),
                    new SqlParameter("@CreatedBy", userId));
                // The procedure's own message is passed through on success. On failure its error
                // code and message are passed through as well.
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        /// <summary>
        /// The customer id and the center id are both sent, so the procedure receives the center
        /// along with the row to change.
        /// </summary>
        public async Task<ApiResponse> UpdateCustomerAsync(int centerId, int customerId, UpdateMilkSaleCustomerRequest req)
        {
            try
            {
                var r = await ExecAsync(
                    "EXEC usp_MilkSaleCustomer_Update @CustomerId,@CenterId,@CustomerName,@PhoneNumber,@MilkType,@CowRate,@BuffaloRate,@CowRateType,@BuffaloRateType,@Address,@Village,@Taluka,@District,@Details,@Status",
                    new SqlParameter("@CustomerId", customerId), new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@CustomerName", req.CustomerName), new SqlParameter("@PhoneNumber", (object?)req.PhoneNumber ?? DBNull.Value),
                    new SqlParameter("@MilkType", req.MilkType), new SqlParameter("@CowRate", (object?)req.CowRate ?? DBNull.Value),
                    new SqlParameter("@BuffaloRate", (object?)req.BuffaloRate ?? DBNull.Value), new SqlParameter("@CowRateType", (object?)req.CowRateType ?? DBNull.Value),
                    new SqlParameter("@BuffaloRateType", (object?)req.BuffaloRateType ?? DBNull.Value), new SqlParameter("@Address", (object?)req.Address ?? DBNull.Value),
                    new SqlParameter("@Village", (object?)req.Village ?? DBNull.Value), new SqlParameter("@Taluka", (object?)req.Taluka ?? DBNull.Value),
                    new SqlParameter("@District", (object?)req.District ?? DBNull.Value), new SqlParameter("@Details", (object?)req.Details ?? DBNull.Value),
                    new SqlParameter("@Status", req.Status));
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── SALES ──────────────────────────────────────────────────────

        public async Task<ApiResponse<MilkSalePagedResponse>> GetSalesAsync(int centerId, GetMilkSalesRequest req)
        {
            try
            {
                // An empty date means no date filter and is sent as DBNull. A non-empty value is
                // parsed with DateTime.Parse under the current culture. Text that cannot be parsed
                // throws, and the catch below turns that into a failure with code "EXCEPTION".
                var saleDate = string.IsNullOrEmpty(req.SaleDate) ? DBNull.Value : (object)DateTime.Parse(req.SaleDate);
                var srch = string.IsNullOrEmpty(req.Search) ? "" : req.Search;

                // The count and the page use the same filters, so TotalCount describes the full
                // filtered set while Data holds only the requested page.
                var countSql = "EXEC usp_MilkSale_GetCount @CenterId,@SaleDate,@Shift,@MilkType,@Search";
                var count = await QueryAsync<TotalCountRow>(countSql,
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@SaleDate", saleDate){SqlDbType=SqlDbType.Date},
                    new SqlParameter("@Shift", req.Shift ?? ""), new SqlParameter("@MilkType", req.MilkType ?? ""), new SqlParameter("@Search", srch));

                var data = await QueryAsync<MilkSaleRow>(
                    "EXEC usp_MilkSale_GetAll @CenterId,@SaleDate,@Shift,@MilkType,@Search,@Page,@PageSize",
                    new SqlParameter("@CenterId", centerId), new SqlParameter("@SaleDate", saleDate),
                    new SqlParameter("@Shift", req.Shift ?? ""), new SqlParameter("@MilkType", req.MilkType ?? ""),
                    new SqlParameter("@Search", srch), new SqlParameter("@Page", req.Page), new SqlParameter("@PageSize", req.PageSize));

                return ApiResponse<MilkSalePagedResponse>.Ok(new MilkSalePagedResponse { Data=data, TotalCount=count.FirstOrDefault()?.TotalCount??0 }, "Success");
            }
            catch (Exception ex) { return ApiResponse<MilkSalePagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse> AddSaleAsync(int centerId, int userId, AddMilkSaleRequest req)
        {
            try
            {
                // The request carries a customer code, not an id, so the id is looked up first.
                // The lookup only matches non-deleted customers of this center. If more than one
                // row matches, the first row returned is used.
                var custLookup = await QueryAsync<CustomerIdRow>("SELECT CustomerId FROM MilkSaleCustomers WHERE CustomerCode=@Code AND CenterId=@CenterId AND IsDeleted=0",
                    new SqlParameter("@Code", req.CustomerCode), new SqlParameter("@CenterId", centerId));
                var cust = custLookup.FirstOrDefault();
                // When no customer matches, the method returns NOT_FOUND without calling the add
                // procedure.
                if (cust == null) return ApiResponse.Fail("NOT_FOUND", "Customer not found.");

                // Rate, Amount and Paid are passed through exactly as the request gives them.
                // Nothing is computed from Liter, FAT, SNF or CLR here.
                var r = await ExecAsync("EXEC usp_MilkSale_Add @CenterId,@CustomerId,@SaleDate,@Shift,@MilkType,@Liter,@FAT,@SNF,@CLR,@Rate,@Amount,@Paid,@CreatedBy",
                    new SqlParameter("@CenterId", centerId), new SqlParameter("@CustomerId", cust.CustomerId),
                    new SqlParameter("@SaleDate", DateTime.Parse(req.Date)){SqlDbType=SqlDbType.Date},
                    new SqlParameter("@Shift", req.Shift), new SqlParameter("@MilkType", req.MilkType),
                    new SqlParameter("@Liter", req.Liter), new SqlParameter("@FAT", req.FAT),
                    new SqlParameter("@SNF", req.SNF), new SqlParameter("@CLR", req.CLR),
                    new SqlParameter("@Rate", req.Rate), new SqlParameter("@Amount", req.Amount),
                    new SqlParameter("@Paid", req.Paid), new SqlParameter("@CreatedBy", userId));
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        public async Task<ApiResponse> DeleteSaleAsync(int centerId, int saleId)
        {
            try
            {
                // Both ids are sent, so the procedure receives the center along with the sale to
                // delete.
                var r = await ExecAsync("EXEC usp_MilkSale_Delete @SaleId,@CenterId", new SqlParameter("@SaleId", saleId), new SqlParameter("@CenterId", centerId));
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        /// <summary>
        /// These private row shapes exist only as targets for QueryAsync. QueryAsync needs a
        /// parameterless constructor and property names that match the column names.
        /// </summary>
        private class TotalCountRow { public int TotalCount { get; set; } }
        private class CustomerIdRow { public int CustomerId { get; set; } }
    }
}
