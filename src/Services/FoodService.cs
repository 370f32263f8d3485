/*
 * Serves the food side of a collection center: feed sales to farmers, the stock those sales draw
 * on, dealers, and dealer payments, with every query and procedure call scoped by a center id.
 * Reads go through ListAsync, which maps each result row onto a row class by column name, and
 * FirstAsync, which keeps the first mapped row. Writes go through ExecSpAsync, which runs a stored
 * procedure and turns its first row into an SpResult. List methods run a count query and a page
 * query separately and combine them into a paged response. Every public method catches exceptions
 * and returns an EXCEPTION failure instead of throwing.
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
    /// <summary>
    /// Holds no state besides the context. Each helper call opens and closes its own connection, so
    /// consecutive calls inside one method, such as a count followed by a page query, run on
    /// separate connections and not in one transaction.
    /// </summary>
    public class FoodService : IFoodService
    {
        /// <summary>
        /// Used only for its connection string. No query here goes through the EF Core change
        /// tracker or the context's own connection.
        /// </summary>
        private readonly DairyProDbContext _db;

        public FoodService(DairyProDbContext db)
        {
            _db = db;
        }
        /// <summary>
        /// Read on every helper call, so it reflects whatever connection string the context holds
        /// at that moment.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;
        /// <summary>
        /// Runs sql as plain text and builds one T per row by reflection. Columns with no matching
        /// property are dropped, so a query may return extra columns without harm.
        /// </summary>
        private async Task<List<T>> ListAsync<T>(string sql, params SqlParameter[] p)
            where T : class, new()
        {
            var list = new List<T>();
            // Connection, command and reader are all disposed when the method returns, including
            // when an exception escapes.
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            // Parameters are copied into fresh SqlParameter objects carrying only name and value,
            // so the caller's objects are never attached to this command. A null Value is sent as
            // DBNull.
            foreach (var s in p)
                cmd.Parameters.Add(new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value));

            await using var rdr = await cmd.ExecuteReaderAsync();
            // Properties are read once per call, not once per row.
            var props = typeof(T).GetProperties();
            while (await rdr.ReadAsync())
            {
                var obj = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // A NULL column is skipped, so the property keeps the value given by the
                    // parameterless constructor. In the payments query, a dealer with no payments
                    // therefore leaves TotalAmount at its default.
                    if (rdr.IsDBNull(i)) continue;
                    var col = rdr.GetName(i);
                    // Column names are matched to property names ignoring case. If two columns
                    // share a name, the later one overwrites the earlier.
                    var prop = Array.Find(props, x =>
                        string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
                    if (prop == null || !prop.CanWrite) continue;
                    // Nullable properties are converted to their underlying type. For example, a
                    // decimal column mapped into an int? property goes through Convert.ChangeType
                    // to int, which rounds. A value that cannot be converted throws, and the
                    // callers' catch blocks turn that into an EXCEPTION response.
                    var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(obj, Convert.ChangeType(rdr.GetValue(i), t));
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Materializes the whole result through ListAsync and keeps the first row, or null when
        /// there are none. Every row is still read and mapped.
        /// </summary>
        private async Task<T?> FirstAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
        {
            return (await ListAsync<T>(sql, p)).FirstOrDefault();
        }


        /// <summary>
        /// Reads only the first row of the first result set as a status record. Unlike ListAsync,
        /// the caller's SqlParameter objects are added directly, so each call needs its own fresh
        /// parameters.
        /// </summary>
        private async Task<SpResult> ExecSpAsync(string sql, params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            cmd.Parameters.AddRange(p);

            await using var rdr = await cmd.ExecuteReaderAsync();
            // An empty result becomes a failure with code NO_RESULT rather than an exception, so a
            // procedure that returns no row looks to callers like a failed operation.
            if (!await rdr.ReadAsync())
                return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };

            // These defaults stand in for any column the row lacks. A row without a success column
            // counts as failure 0, and missing text columns come back empty.
            int success = 0;
            string errCode = "";
            string message = "";
            int? id = null;

            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var col = rdr.GetName(i);
                // Either IsSuccess or Success is accepted as the status column; if both are
                // present, the later one in the row wins. Columns other than the four checked here
                // are ignored.
                if (col.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) ||
                    col.Equals("Success", StringComparison.OrdinalIgnoreCase))
                    success = rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i));

                else if (col.Equals("ErrorCode", StringComparison.OrdinalIgnoreCase))
                    errCode = rdr.IsDBNull(i) ? "" : rdr.GetString(i);

                else if (col.Equals("Message", StringComparison.OrdinalIgnoreCase))
                    message = rdr.IsDBNull(i) ? "" : rdr.GetString(i);

                else if (col.Equals("CollectionId", StringComparison.OrdinalIgnoreCase))
                    id = rdr.IsDBNull(i) ? null : Convert.ToInt32(rdr.GetValue(i));
            }

            return new SpResult
            {
                Success = success,
                ErrorCode = errCode,
                Message = message,
                CollectionId = id
            };
        }

        // ── LIST SALES ────────────────────────────────────────────────
        public async Task<ApiResponse<FoodSalesPagedResponse>> GetAllSalesAsync(
            int centerId, GetFoodSalesRequest req)
        {
            try
            {
                // Empty or missing date strings become SQL NULL, which the list query's IS NULL
                // test treats as no bound. A non-empty string that DateTime.Parse cannot read
                // throws and ends in the EXCEPTION response.
                object fromDate = string.IsNullOrEmpty(req.FromDate) ? (object)DBNull.Value : DateTime.Parse(req.FromDate);
                object toDate = string.IsNullOrEmpty(req.ToDate) ? (object)DBNull.Value : DateTime.Parse(req.ToDate);
                // The count procedure receives a null search as SQL NULL. The page query below
                // instead passes an empty string, since its filter tests @Search = ''.
                object search = req.Search ?? (object)DBNull.Value;

                // The total comes from a separate procedure, so it reflects all matching sales
                // rather than the size of the returned page.
                var count = await FirstAsync<TotalCountRow>(
                   "EXEC usp_FoodSales_GetCount @CenterId,@FromDate,@ToDate,@Search",
                   new SqlParameter("@CenterId", centerId),
                   new SqlParameter("@FromDate", fromDate),
                   new SqlParameter("@ToDate", toDate),
                   new SqlParameter("@Search", search));

                // Name and Code project the same farmer columns as FarmerName and FarmerCode, and
                // ListAsync fills each alias into its own property. PavtiNo falls back to the sale
                // Id when NULL. Search matches either the First Last name or the farmer code as a
                // substring. Ordering by Date and then Id keeps same-date sales stable across
                // pages. The offset is (Page - 1) * PageSize: Page 3 with PageSize 20 skips 40
                // rows and returns rows 41 to 60.
                var rows = await ListAsync<FoodSaleRow>(@"SELECT fs.Id,
                        ISNULL(fs.PavtiNo, fs.Id) AS PavtiNo,
                        f.FarmerCode AS Code,
                        f.FirstName + ' ' + f.LastName AS Name,
                        fs.Date,
                        fst.Name AS Food,
                        fs.FoodStockId,
                        fs.Rate,
                        fs.Quantity,
                        fs.Amount,
                        fs.ReceiptNo,
                        fs.CashPayment,
                        fs.FarmerId,
                        f.FarmerCode,
                        f.FirstName + ' ' + f.LastName AS FarmerName
                    FROM FoodSales fs
                    JOIN Farmers f ON f.FarmerId = fs.FarmerId
                    JOIN FoodStock fst ON fst.Id = fs.FoodStockId
                    WHERE fs.CenterId = @CenterId
                      AND (@FromDate IS NULL OR fs.Date >= @FromDate)
                      AND (@ToDate   IS NULL OR fs.Date <= @ToDate)
                      AND (@Search = '' OR f.FirstName + ' ' + f.LastName LIKE '%' + @Search + '%'
                           OR f.FarmerCode LIKE '%' + @Search + '%')
                    ORDER BY fs.Date DESC, fs.Id DESC
                    OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FromDate", fromDate),
                    new SqlParameter("@ToDate", toDate),
                    new SqlParameter("@Search", string.IsNullOrEmpty(req.Search) ? "" : req.Search),
                    new SqlParameter("@PageSize", req.PageSize),
                    new SqlParameter("@Offset", (req.Page - 1) * req.PageSize));


                // A missing count row yields a total of 0 instead of failing the request.
                return ApiResponse<FoodSalesPagedResponse>.Ok(
                    new FoodSalesPagedResponse { Data = rows, Total = count?.TotalCount ?? 0 }, "Success");
            }
            catch (Exception ex)
            { return ApiResponse<FoodSalesPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── ADD SALE ──────────────────────────────────────────────────
        public async Task<ApiResponse> AddSaleAsync(int centerId, int userId, AddFoodSaleRequest req)
        {
            try
            {
                // The farmer is resolved from its code within the same center, so a code from
                // another center is reported as not found. If several farmers share the code here,
                // the first row returned is used.
                var farmer = await FirstAsync<FarmerIdRow>("SELECT FarmerId FROM Farmers WHERE FarmerCode=@Code AND CenterId=@CenterId",
                    new SqlParameter("@Code", req.FarmerCode),
                    new SqlParameter("@CenterId", centerId));
                // Returns before the procedure runs, so nothing is sent for an unknown farmer.
                if (farmer == null) return ApiResponse.Fail("NOT_FOUND", "Farmer not found.");

                // The procedure's first row decides the outcome, and its Message is passed back on
                // both success and failure. A null ReceiptNo is sent as DBNull.
                var r = await ExecSpAsync("EXEC usp_FoodSales_Add @CenterId,@FarmerId,@FoodStockId,@Date,@Rate,@Quantity,@ReceiptNo,@CashPayment",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FarmerId", farmer.FarmerId),
                    new SqlParameter("@FoodStockId", req.FoodStockId),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)),
                    new SqlParameter("@Rate", req.Rate),
                    new SqlParameter("@Quantity", req.Quantity),
                    new SqlParameter("@ReceiptNo", (object?)req.ReceiptNo ?? DBNull.Value),
                    new SqlParameter("@CashPayment", req.CashPayment));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                // Maps the procedure's status onto the API response, keeping its error code and
                // message as they are.
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── UPDATE SALE ───────────────────────────────────────────────
        public async Task<ApiResponse> UpdateSaleAsync(int centerId, int userId, int id, AddFoodSaleRequest req)
        {
            try
            {
                // Uses the same farmer lookup as AddSaleAsync, so a changed farmer code on an
                // existing sale resolves to whichever farmer holds that code in this center.
                var farmer = await FirstAsync<FarmerIdRow>("SELECT FarmerId FROM Farmers WHERE FarmerCode=@Code AND CenterId=@CenterId",
                    new SqlParameter("@Code", req.FarmerCode),
                    new SqlParameter("@CenterId", centerId));
                if (farmer == null) return ApiResponse.Fail("NOT_FOUND", "Farmer not found.");

                // The sale Id comes first, followed by the same fields as AddSaleAsync in the same
                // order.
                var r = await ExecSpAsync("EXEC usp_FoodSales_Update @Id,@CenterId,@FarmerId,@FoodStockId,@Date,@Rate,@Quantity,@ReceiptNo,@CashPayment",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@FarmerId", farmer.FarmerId),
                    new SqlParameter("@FoodStockId", req.FoodStockId),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)),
                    new SqlParameter("@Rate", req.Rate),
                    new SqlParameter("@Quantity", req.Quantity),
                    new SqlParameter("@ReceiptNo", (object?)req.ReceiptNo ?? DBNull.Value),
                    new SqlParameter("@CashPayment", req.CashPayment));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── DELETE SALE ───────────────────────────────────────────────
        public async Task<ApiResponse> DeleteSaleAsync(int centerId, int userId, int id)
        {
            try
            {
                // The center id is sent together with the sale id. The outcome is read from the
                // procedure's status row like the other writes.
                var r = await ExecSpAsync("EXEC usp_FoodSales_Delete @Id,@CenterId",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── LIST STOCK ────────────────────────────────────────────────
        public async Task<ApiResponse<FoodStockPagedResponse>> GetAllStockAsync(
            int centerId, GetFoodStockRequest req)
        {
            try
            {
                // Both stock queries share this value, so an empty or missing search is NULL in
                // each, and the SQL filter tests @Search IS NULL.
                object search = string.IsNullOrEmpty(req.Search) ? (object)DBNull.Value : req.Search;
                var count = await FirstAsync<TotalCountRow>(
                     "EXEC usp_FoodStock_GetCount @CenterId,@StockOnly,@Search",
                     new SqlParameter("@CenterId", centerId),
                     new SqlParameter("@StockOnly", req.StockOnly),
                     new SqlParameter("@Search", search));

                // Returns at most 20 rows, newest Date first, with no page offset, while Total
                // counts all matches, so Total can exceed the rows returned. Rows with NULL
                // IsActive count as active. A @StockOnly of 0 keeps every row; any other value
                // keeps only rows with positive Stock.
                var rows = await ListAsync<FoodStockRow>(
                     "SELECT TOP 20 Id,Name,Date,Quantity,Sold,Stock,BuyRate,SaleRate FROM FoodStock WHERE CenterId=@CenterId AND ISNULL(IsActive,1)=1 AND (@StockOnly=0 OR Stock>0) AND (@Search IS NULL OR Name LIKE '%' + @Search + '%') ORDER BY Date DESC",
                     new SqlParameter("@CenterId", centerId),
                     new SqlParameter("@StockOnly", req.StockOnly),
                     new SqlParameter("@Search", search));

                return ApiResponse<FoodStockPagedResponse>.Ok(
                    new FoodStockPagedResponse { Data = rows, Total = count?.TotalCount ?? 0 }, "Success");
            }
            catch (Exception ex) { return ApiResponse<FoodStockPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── ADD STOCK ─────────────────────────────────────────────────
        public async Task<ApiResponse> AddStockAsync(int centerId, int userId, AddFoodStockRequest req)
        {
            try
            {
                // Date must parse before the call, or the request never reaches the database and
                // fails as EXCEPTION.
                var r = await ExecSpAsync("EXEC usp_FoodStock_Add @CenterId,@Name,@Date,@Quantity,@BuyRate,@SaleRate",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Name", req.Name),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)),
                    new SqlParameter("@Quantity", req.Quantity),
                    new SqlParameter("@BuyRate", req.BuyRate),
                    new SqlParameter("@SaleRate", req.SaleRate));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── UPDATE STOCK ──────────────────────────────────────────────
        public async Task<ApiResponse> UpdateStockAsync(int centerId, int userId, int id, AddFoodStockRequest req)
        {
            try
            {
                // Takes the same fields as AddStockAsync, with the stock Id first.
                var r = await ExecSpAsync("EXEC usp_FoodStock_Update @Id,@CenterId,@Name,@Date,@Quantity,@BuyRate,@SaleRate",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Name", req.Name),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)),
                    new SqlParameter("@Quantity", req.Quantity),
                    new SqlParameter("@BuyRate", req.BuyRate),
                    new SqlParameter("@SaleRate", req.SaleRate));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── DELETE STOCK ──────────────────────────────────────────────
        public async Task<ApiResponse> DeleteStockAsync(int centerId, int userId, int id)
        {
            try
            {
                // Only the id and center are sent. The procedure's status row decides whether the
                // delete counts as success.
                var r = await ExecSpAsync("EXEC usp_FoodStock_Delete @Id,@CenterId",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── LIST DEALERS ──────────────────────────────────────────────
        public async Task<ApiResponse<FoodDealersPagedResponse>> GetAllDealersAsync(
            int centerId, GetFoodDealersRequest req)
        {
            // Failures here report the inner exception's message when one exists; the other
            // methods report the outer message.
            try
            {
                // An empty or missing search becomes SQL NULL for the data procedure. It also
                // marks the request as unfiltered for the fallback below.
                object dealerSearch = string.IsNullOrEmpty(req.Search) ? (object)DBNull.Value : req.Search;

                // Total, Active and Inactive come from one stats call that takes only the center,
                // so these counts ignore search and page.
                var stats = await FirstAsync<DealerStatsRow>(
                    "EXEC usp_FoodDealers_GetStats @CenterId",
                    new SqlParameter("@CenterId", centerId));

                var rows = await ListAsync<FoodDealerRow>(
                    "EXEC usp_FoodDealers_GetData @CenterId,@Search,@Page,@PageSize",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Search", dealerSearch),
                    new SqlParameter("@Page", req.Page),
                    new SqlParameter("@PageSize", req.PageSize));

                // DBNull.Value is a singleton, so the reference comparison detects the no-search
                // case. When the paged procedure returns nothing on the first page of an
                // unfiltered request, dealers are read directly instead: up to 20 rows ordered by
                // Code. An empty search result or an empty later page is left empty.
                if ((rows == null || rows.Count == 0) && dealerSearch == DBNull.Value && req.Page <= 1)
                    rows = await ListAsync<FoodDealerRow>(
                        "SELECT TOP 20 Id,Code,Name,Mobile,Address,Village,Taluka,District,Details,Status FROM FoodDealers WHERE CenterId=@CenterId ORDER BY Code",
                        new SqlParameter("@CenterId", centerId));

                // Missing stats yield zero for all three counts.
                return ApiResponse<FoodDealersPagedResponse>.Ok(new FoodDealersPagedResponse
                {
                    Data = rows,
                    Total = stats?.Total ?? 0,
                    Active = stats?.Active ?? 0,
                    Inactive = stats?.Inactive ?? 0
                }, "Success");
            }
            catch (Exception ex) { return ApiResponse<FoodDealersPagedResponse>.Fail("EXCEPTION", ex.InnerException?.Message ?? ex.Message); }
        }

        // ── ADD DEALER ────────────────────────────────────────────────
        public async Task<ApiResponse> AddDealerAsync(int centerId, int userId, AddFoodDealerRequest req)
        {
            try
            {
                // Optional text fields are sent as DBNull when null, while an empty string is
                // passed as is. Name and Status go through unchanged.
                var r = await ExecSpAsync("EXEC usp_FoodDealers_Add @CenterId,@Name,@Mobile,@Address,@Village,@Taluka,@District,@Details,@Status",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Name", req.Name),
                    new SqlParameter("@Mobile", (object?)req.Mobile ?? DBNull.Value),
                    new SqlParameter("@Address", (object?)req.Address ?? DBNull.Value),
                    new SqlParameter("@Village", (object?)req.Village ?? DBNull.Value),
                    new SqlParameter("@Taluka", (object?)req.Taluka ?? DBNull.Value),
                    new SqlParameter("@District", (object?)req.District ?? DBNull.Value),
                    new SqlParameter("@Details", (object?)req.Details ?? DBNull.Value),
                    new SqlParameter("@Status", req.Status));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── UPDATE DEALER ─────────────────────────────────────────────
        public async Task<ApiResponse> UpdateDealerAsync(int centerId, int userId, int id, AddFoodDealerRequest req)
        {
            try
            {
                // Takes the same fields as AddDealerAsync, with the dealer Id first.
                var r = await ExecSpAsync("EXEC usp_FoodDealers_Update @Id,@CenterId,@Name,@Mobile,@Address,@Village,@Taluka,@District,@Details,@Status",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Name", req.Name),
                    new SqlParameter("@Mobile", (object?)req.Mobile ?? DBNull.Value),
                    new SqlParameter("@Address", (object?)req.Address ?? DBNull.Value),
                    new SqlParameter("@Village", (object?)req.Village ?? DBNull.Value),
                    new SqlParameter("@Taluka", (object?)req.Taluka ?? DBNull.Value),
                    new SqlParameter("@District", (object?)req.District ?? DBNull.Value),
                    new SqlParameter("@Details", (object?)req.Details ?? DBNull.Value),
                    new SqlParameter("@Status", req.Status));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── DELETE DEALER ─────────────────────────────────────────────
        public async Task<ApiResponse> DeleteDealerAsync(int centerId, int userId, int id)
        {
            try
            {
                // Sends the dealer and center ids. Success or failure comes from the procedure's
                // status row.
                var r = await ExecSpAsync("EXEC usp_FoodDealers_Delete @Id,@CenterId",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── LIST PAYMENTS ─────────────────────────────────────────────
        public async Task<ApiResponse<FoodPaymentsPagedResponse>> GetAllPaymentsAsync(
            int centerId, GetFoodDealerPaymentsRequest req)
        {
            try
            {
                // The count procedure gets NULL for a missing search. The page query below
                // receives an empty string for both a null and an empty search.
                object search = req.Search ?? (object)DBNull.Value;
                var count = await FirstAsync<TotalCountRow>(
                    "EXEC usp_FoodDealerPayments_GetCount @CenterId,@IncludePaid,@Search",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@IncludePaid", req.IncludePaid),
                    new SqlParameter("@Search", search));

                // TotalAmount adds Credit amounts and subtracts every other type: 500 Credit and
                // 200 Debit give 300. A dealer with no payments gets Credit and Debit of 0 but a
                // NULL TotalAmount, which fails the HAVING test. Such dealers, and those at 0 or
                // below, appear only when IncludePaid is 1. SrNo is numbered after HAVING and
                // before OFFSET, so page 2 with PageSize 20 starts at 21.
                var rows = await ListAsync<FoodPaymentRow>(
                    @"SELECT ROW_NUMBER() OVER (ORDER BY d.Code) AS SrNo,
                        d.Id AS DealerId,
                        d.Name AS VendorName,
                        SUM(CASE WHEN p.Type='Credit' THEN p.Amount ELSE 0 END) AS Credit,
                        SUM(CASE WHEN p.Type='Debit'  THEN p.Amount ELSE 0 END) AS Debit,
                        SUM(CASE WHEN p.Type='Credit' THEN p.Amount ELSE -p.Amount END) AS TotalAmount
                    FROM FoodDealers d
                    LEFT JOIN FoodDealerPayments p ON p.DealerId = d.Id
                    WHERE d.CenterId = @CenterId
                      AND (@Search = '' OR d.Name LIKE '%' + @Search + '%')
                    GROUP BY d.Id, d.Name, d.Code
                    HAVING @IncludePaid = 1 OR SUM(CASE WHEN p.Type='Credit' THEN p.Amount ELSE -p.Amount END) > 0
                    ORDER BY d.Code
                    OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Search", string.IsNullOrEmpty(req.Search) ? "" : req.Search),
                    new SqlParameter("@IncludePaid", req.IncludePaid),
                    new SqlParameter("@PageSize", req.PageSize),
                    new SqlParameter("@Offset", (req.Page - 1) * req.PageSize));

                // Total comes from the count procedure, not from the number of grouped rows
                // returned.
                return ApiResponse<FoodPaymentsPagedResponse>.Ok(
                    new FoodPaymentsPagedResponse { Data = rows, Total = count?.TotalCount ?? 0 }, "Success");
            }
            catch (Exception ex) { return ApiResponse<FoodPaymentsPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── ADD PAYMENT ───────────────────────────────────────────────
        public async Task<ApiResponse> AddPaymentAsync(int centerId, int userId, AddFoodDealerPaymentRequest req)
        {
            try
            {
                // Type is passed as given. The list query treats only the exact value Credit as a
                // credit and any other value as a deduction from the balance.
                var r = await ExecSpAsync("EXEC usp_FoodDealerPayments_Add @CenterId,@DealerId,@Date,@Type,@Amount,@Note",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@DealerId", req.DealerId),
                    new SqlParameter("@Date", DateTime.Parse(req.Date)),
                    new SqlParameter("@Type", req.Type),
                    new SqlParameter("@Amount", req.Amount),
                    new SqlParameter("@Note", (object?)req.Note ?? DBNull.Value));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── DELETE PAYMENT ────────────────────────────────────────────
        public async Task<ApiResponse> DeletePaymentAsync(int centerId, int userId, int id)
        {
            try
            {
                // Sends the payment and center ids. The result comes from the procedure's status
                // row.
                var r = await ExecSpAsync("EXEC usp_FoodDealerPayments_Delete @Id,@CenterId",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@CenterId", centerId));
                if (r == null) return ApiResponse.Fail("SERVER_ERROR", "No response from database.");
                return r.IsSuccess ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.ErrorCode, r.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // Row types
        private class TotalCountRow { public int TotalCount { get; set; } }
        /// <summary>
        /// Receives the FarmerId column of the farmer lookup in the sale add and update methods.
        /// </summary>
        private class FarmerIdRow { public int FarmerId { get; set; } }
        /// <summary>
        /// Filled from the stats procedure by matching its Total, Active and Inactive columns; any
        /// column that is missing or NULL stays 0.
        /// </summary>
        private class DealerStatsRow { public int Total { get; set; } public int Active { get; set; } public int Inactive { get; set; } }
    }
}
