/*
 * Serves milk-collection data for one center: paged listings, farmer lookup, stats, add, update
 * and delete, and rate recalculation. Most calls run stored procedures over a new SqlConnection
 * built from the EF context's connection string. Rows are mapped into response models either by
 * reflection through ListAsync and FirstAsync, or into a fixed result shape through ExecSpAsync.
 * Rates come from a per-center, per-milk-type chart, evaluated either as a FAT/SNF lookup grid or
 * as stepped increments added to a starting amount. Every public method catches exceptions and
 * returns them as a failed ApiResponse with code EXCEPTION instead of throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DairyPro.API.Data;
using DairyPro.API.Models.Response;
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using System.Data;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DairyPro.API.Services
{
    public class CollectionService : ICollectionService
    {
        private readonly DairyProDbContext _db;
        private readonly ISmsService       _sms;
        /// <summary>
        /// The connection string is read from the DbContext on each access. The raw ADO.NET
        /// connections opened with it reach the same database but share neither the context's open
        /// connection nor any transaction it holds.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        public CollectionService(DairyProDbContext db, ISmsService sms)
        {
            _db  = db;
            _sms = sms;
        }

        // ── helpers ──────────────────────────────────────────────────
        private async Task<List<T>> ListAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
        {
            // Runs the SQL and builds one new T per row. Each column is matched to a public
            // instance property whose name equals the column name, ignoring case.
            var list = new List<T>();
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            // Each parameter is copied into a new SqlParameter, so callers can build parameter
            // arrays without attaching them to this command's collection. Null values become
            // DBNull. A type other than NVarChar, such as the explicit Date on @Date, is carried
            // over; otherwise the type is inferred again from the value.
            foreach (var s in p) { var v = new SqlParameter(s.ParameterName, s.Value ?? DBNull.Value); if (s.SqlDbType  != SqlDbType.NVarChar) v.SqlDbType = s.SqlDbType; cmd.Parameters.Add(v); }
            await using var rdr = await cmd.ExecuteReaderAsync();
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            while (await rdr.ReadAsync())
            {
                var item = new T();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // NULL columns are skipped, so the property keeps whatever default the model's
                    // constructor gave it.
                    if (rdr.IsDBNull(i)) continue;
                    var colName = rdr.GetName(i);
                    // A column named IsSuccess fills a property named Success. Every other column
                    // must match a property name directly.
                    var propName = colName.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) ? "Success" : colName;
                    var prop = Array.Find(props, x => string.Equals(x.Name, propName, StringComparison.OrdinalIgnoreCase));
                    // Columns with no matching property, or whose property has no setter, are
                    // ignored without error.
                    if (prop == null || !prop.CanWrite) continue;
                    var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    // Nullable property types are unwrapped before conversion. For example, an int
                    // column bound to a decimal? property is converted to decimal. A value that
                    // cannot be converted throws, and the calling method's catch turns that into
                    // an EXCEPTION response.
                    prop.SetValue(item, Convert.ChangeType(rdr.GetValue(i), targetType));
                }
                list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// Reads every row and then keeps only the first, returning null when the procedure returns
        /// no rows.
        /// </summary>
        private async Task<T?> FirstAsync<T>(string sql, params SqlParameter[] p) where T : class, new()
            => (await ListAsync<T>(sql, p)).FirstOrDefault();

        /// <summary>
        /// Reads only the first row of the first result set and keeps four known columns. If there
        /// is no row, the result is Success 0 with ErrorCode NO_RESULT. Unlike ListAsync, the
        /// caller's parameter objects are added as they are, so each call needs newly built
        /// SqlParameter instances.
        /// </summary>
        private async Task<SpResult> ExecSpAsync(string sql, params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            cmd.Parameters.AddRange(p);
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };
            var success = 0; var errCode = ""; var msg = ""; int? colId = null;
            for (int i=0;i<rdr.FieldCount;i++) {
                var n = rdr.GetName(i);
                // Accepts either Success or IsSuccess as the status column. NULL or a missing
                // column counts as failure (0).
                if (n.Equals("IsSuccess",StringComparison.OrdinalIgnoreCase)||n.Equals("Success",StringComparison.OrdinalIgnoreCase)) success=rdr.IsDBNull(i)?0:Convert.ToInt32(rdr.GetValue(i));
                else if (n.Equals("ErrorCode",StringComparison.OrdinalIgnoreCase)) errCode=rdr.IsDBNull(i)?"":rdr.GetString(i);
                else if (n.Equals("Message",StringComparison.OrdinalIgnoreCase))  msg=rdr.IsDBNull(i)?"":rdr.GetString(i);
                else if (n.Equals("CollectionId",StringComparison.OrdinalIgnoreCase)) colId=rdr.IsDBNull(i)?null:Convert.ToInt32(rdr.GetValue(i));
            }
            // Any other columns are ignored. CollectionId stays null when the procedure does not
            // return it.
            return new SpResult { Success=success, ErrorCode=errCode, Message=msg, CollectionId=colId };
        }

        /// <summary>
        /// These readers look up the column by name, so they throw if the column is absent from the
        /// result. Only a NULL value is mapped, to null or, for decimals, to 0.
        /// </summary>
        private static string? NullStr(SqlDataReader r, string col) { var i=r.GetOrdinal(col); return r.IsDBNull(i)?null:r.GetString(i); }
        private static int? NullInt(SqlDataReader r, string col) { var i=r.GetOrdinal(col); return r.IsDBNull(i)?null:r.GetInt32(i); }
        /// <summary>
        /// Maps NULL to 0. A chart with no StartingAmount or AdjustmentValue therefore adds nothing
        /// for that part in CalculateRate.
        /// </summary>
        private static decimal Dec(SqlDataReader r, string col) { var i=r.GetOrdinal(col); return r.IsDBNull(i)?0:r.GetDecimal(i); }

        // ── rate chart helper ─────────────────────────────────────────
        private async Task<RateChartDbRow?> GetRateChartRowAsync(int centerId, int milkTypeId)
        {
            // Returns the first row of the center's chart for one milk type, or null when none
            // exists. CenterId, MilkTypeId and IsActive are read as non-nullable ints.
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand("EXEC usp_RateChart_Get @CenterId, @MilkTypeId", conn);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@CenterId",   centerId);
            cmd.Parameters.AddWithValue("@MilkTypeId", milkTypeId);
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return null;
            return new RateChartDbRow
            {
                RateChartId    = NullInt(rdr,"RateChartId"),
                CenterId       = rdr.GetInt32(rdr.GetOrdinal("CenterId")),
                MilkTypeId     = rdr.GetInt32(rdr.GetOrdinal("MilkTypeId")),
                ChartType      = NullStr(rdr,"ChartType") ?? "",
                StartingAmount = Dec(rdr,"StartingAmount"),
                AdjustmentValue= Dec(rdr,"AdjustmentValue"),
                IsActive       = rdr.GetInt32(rdr.GetOrdinal("IsActive")),
                GridJson       = NullStr(rdr,"GridJson"),
                FATStepsJson   = NullStr(rdr,"FATStepsJson"),
                SNFStepsJson   = NullStr(rdr,"SNFStepsJson"),
            };
        }

        // ── GetAll ───────────────────────────────────────────────────
        public async Task<ApiResponse<CollectionPagedResponse>> GetAllAsync(int centerId, GetCollectionsRequest req)
        {
            // The count query takes the same filters as the page query, so TotalCount describes
            // the same filtered set that Page and PageSize slice.
            try
            {
                var p = new[]{
                    new SqlParameter("@CenterId",   centerId),
                    new SqlParameter("@Date",       (object?)ParseDate(req.Date)??DBNull.Value){ SqlDbType=SqlDbType.Date },
                    new SqlParameter("@Shift",      (object?)req.Shift??DBNull.Value),
                    new SqlParameter("@MilkTypeId", (object?)req.MilkTypeId??DBNull.Value),
                    new SqlParameter("@SearchTerm", req.Search??(object)DBNull.Value) };
                var dataPs = new[]{
                    new SqlParameter("@CenterId",   centerId),
                    new SqlParameter("@Date",       (object?)ParseDate(req.Date)??DBNull.Value){ SqlDbType=SqlDbType.Date },
                    new SqlParameter("@Shift",      (object?)req.Shift??DBNull.Value),
                    new SqlParameter("@MilkTypeId", (object?)req.MilkTypeId??DBNull.Value),
                    new SqlParameter("@SearchTerm", req.Search??(object)DBNull.Value),
                    new SqlParameter("@Page",       req.Page),
                    new SqlParameter("@PageSize",   req.PageSize) };

                // A missing count row is reported as TotalCount 0 while the data list is still
                // returned.
                var count = await FirstAsync<CollectionCountRow>(
                    "EXEC usp_Collection_GetAll_Count @CenterId,@Date,@Shift,@MilkTypeId,@SearchTerm", p);
                var data  = await ListAsync<CollectionRow>(
                    "EXEC usp_Collection_GetAll_Data @CenterId,@Date,@Shift,@MilkTypeId,@SearchTerm,@Page,@PageSize", dataPs);
                return ApiResponse<CollectionPagedResponse>.Ok(new CollectionPagedResponse
                {
                    Data = data, TotalCount = count?.TotalCount??0, Page = req.Page, PageSize = req.PageSize
                });
            }
            catch (Exception ex) { return ApiResponse<CollectionPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── GetAdjustment ─────────────────────────────────────────────
        public async Task<ApiResponse<CollectionPagedResponse>> GetAdjustmentAsync(
            int centerId, string date, string? farmerCode, int? shift, int? milkTypeId, int page, int pageSize)
        {
            // Follows the same count-then-page pattern as GetAllAsync, with an optional farmer
            // code filter added.
            try
            {
                var p = new[]{
                    new SqlParameter("@CenterId",    centerId),
                    new SqlParameter("@Date",        (object?)ParseDate(date)??DBNull.Value){ SqlDbType=SqlDbType.Date },
                    new SqlParameter("@FarmerCode",  farmerCode??(object)DBNull.Value),
                    new SqlParameter("@Shift",       (object?)shift??DBNull.Value),
                    new SqlParameter("@MilkTypeId",  (object?)milkTypeId??DBNull.Value) };
                var dataPs = new[]{
                    new SqlParameter("@CenterId",    centerId),
                    new SqlParameter("@Date",        (object?)ParseDate(date)??DBNull.Value){ SqlDbType=SqlDbType.Date },
                    new SqlParameter("@FarmerCode",  farmerCode??(object)DBNull.Value),
                    new SqlParameter("@Shift",       (object?)shift??DBNull.Value),
                    new SqlParameter("@MilkTypeId",  (object?)milkTypeId??DBNull.Value),
                    new SqlParameter("@Page",        page),
                    new SqlParameter("@PageSize",    pageSize) };

                var count = await FirstAsync<CollectionCountRow>(
                    "EXEC usp_Collection_GetForAdjustment_Count @CenterId,@Date,@FarmerCode,@Shift,@MilkTypeId", p);
                var data  = await ListAsync<CollectionRow>(
                    "EXEC usp_Collection_GetForAdjustment_Data @CenterId,@Date,@FarmerCode,@Shift,@MilkTypeId,@Page,@PageSize", dataPs);
                return ApiResponse<CollectionPagedResponse>.Ok(new CollectionPagedResponse
                {
                    Data = data, TotalCount = count?.TotalCount??0, Page = page, PageSize = pageSize
                });
            }
            catch (Exception ex) { return ApiResponse<CollectionPagedResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── GetFarmerByCode ───────────────────────────────────────────
        public async Task<ApiResponse<FarmerLookupRow>> GetFarmerByCodeAsync(int centerId, string code)
        {
            try
            {
                // An unknown code gives NOT_FOUND rather than an empty success.
                var r = await FirstAsync<FarmerLookupRow>(
                    "EXEC usp_Farmer_GetByCode @CenterId, @FarmerCode",
                    new SqlParameter("@CenterId",   centerId),
                    new SqlParameter("@FarmerCode", code));
                return r == null ? ApiResponse<FarmerLookupRow>.Fail("NOT_FOUND","Farmer not found.")
                                 : ApiResponse<FarmerLookupRow>.Ok(r);
            }
            catch (Exception ex) { return ApiResponse<FarmerLookupRow>.Fail("EXCEPTION", ex.Message); }
        }

        // ── GetRateOfCollection ───────────────────────────────────────
        public async Task<ApiResponse<decimal>> GetRateAsync(int centerId, int milkTypeId, decimal fat, decimal snf)
        {
            try
            {
                // Reads the chart fresh on each request, so rates reflect the current chart
                // without any caching here.
                var chart = await GetRateChartRowAsync(centerId, milkTypeId);
                // A center with no chart for this milk type gets rate 0 as a success, not as a
                // failure.
                if (chart == null) return ApiResponse<decimal>.Ok(0m);
                return ApiResponse<decimal>.Ok(CalculateRate(chart, fat, snf));
            }
            catch (Exception ex) { return ApiResponse<decimal>.Fail("EXCEPTION", ex.Message); }
        }

        // ── GetStats ──────────────────────────────────────────────────
        public async Task<ApiResponse<CollectionStatsRow>> GetStatsAsync(int centerId, string date)
        {
            try
            {
                var stats = await FirstAsync<CollectionStatsRow>(
                    "EXEC usp_Collection_GetStats @CenterId, @Date",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Date",     (object?)ParseDate(date) ?? DateTime.Today) { SqlDbType = SqlDbType.Date });
                // When the procedure returns no row, an empty stats object is returned so the
                // caller always receives data.
                return ApiResponse<CollectionStatsRow>.Ok(stats ?? new CollectionStatsRow());
            }
            catch (Exception ex) { return ApiResponse<CollectionStatsRow>.Fail("EXCEPTION", ex.Message); }
        }

        // ── Add ───────────────────────────────────────────────────────
        public async Task<ApiResponse> AddAsync(int centerId, int userId, AddCollectionRequest r)
        {
            try
            {
                // Rate and Amount are saved exactly as the client sent them. They are not
                // recalculated from the chart here.
                const string sql = @"EXEC usp_Collection_Add
                        @CenterId, @FarmerId, @CollectionDate, @Shift, @MilkTypeId,
                        @Quantity, @FAT, @SNF, @CLR, @Rate, @Amount, @CreatedBy";
                var result = await FirstAsync<CollectionAddResult>(sql,
                    new SqlParameter("@CenterId",       centerId),
                    new SqlParameter("@FarmerId",       r.FarmerId),
                    new SqlParameter("@CollectionDate", (object?)ParseDate(r.CollectionDate) ?? DateTime.Today) { SqlDbType = SqlDbType.Date },
                    new SqlParameter("@Shift",          r.Shift),
                    new SqlParameter("@MilkTypeId",     r.MilkTypeId),
                    new SqlParameter("@Quantity",       r.Quantity),
                    new SqlParameter("@FAT",            r.FAT),
                    new SqlParameter("@SNF",            r.SNF),
                    new SqlParameter("@CLR",            r.CLR),
                    new SqlParameter("@Rate",           r.Rate),
                    new SqlParameter("@Amount",         r.Amount),
                    new SqlParameter("@CreatedBy",      userId));

                // A procedure that returns no row at all is reported as SERVER_ERROR.
                if (result == null) return ApiResponse.Fail("SERVER_ERROR", "No response.");

                if (result.IsSuccess)
                {
                    // ── Queue SMS ─────────────────────────────────────────
                    try
                    {
                        // Any lookup error yields null, and a farmer with no usable number gets no
                        // SMS. Either way the add still succeeds.
                        var mobile = await GetFarmerMobileAsync(r.FarmerId);
                        if (!string.IsNullOrWhiteSpace(mobile))
                        {
                            var farmerData = await FirstAsync<FarmerLookupRow>("EXEC usp_Farmer_GetById @FarmerId, @CenterId",
                                new SqlParameter("@FarmerId", r.FarmerId), new SqlParameter("@CenterId", centerId));
                            // Falls back to a generated label when the farmer row is missing or
                            // has no name.
                            var farmerName = farmerData?.FarmerName ?? $"Farmer {r.FarmerId}";
                            // Shift 1 is Morning, and any other value is reported as Evening.
                            var shift      = r.Shift == 1 ? "Morning" : "Evening";
                            // Uses the same today fallback as the saved CollectionDate, so the SMS
                            // date matches the stored row.
                            var date       = (ParseDate(r.CollectionDate) ?? DateTime.Today).ToString("dd/MM/yyyy");

                            // CollectionId 0 is passed when the procedure did not return the new
                            // id.
                            await _sms.QueueCollectionSmsAsync(
                                centerId, r.FarmerId,
                                mobile, farmerName,
                                result.CollectionId ?? 0,
                                date, shift,
                                r.Quantity, r.FAT, r.SNF, r.Rate, r.Amount,
                                userId);
                        }
                    }
                    catch (Exception smsEx)
                    {
                        // SMS failure should never block the collection save
                        Console.WriteLine($"[SMS Queue Error] {smsEx.Message}");
                    }

                    // The SMS block has its own catch, so this success result is returned even if
                    // queuing fails.
                    return ApiResponse.Ok(result.Message);
                }

                // A unique-key violation is recognised only from the text of the message and is
                // reported with the friendlier DUPLICATE code.
                if (result.Message?.Contains("duplicate key") == true)
                    return ApiResponse.Fail("DUPLICATE", "Collection already exists for this farmer on this date and shift.");

                // Any other failure passes the procedure's own error code and message through
                // unchanged.
                return ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }
        // ── Update ────────────────────────────────────────────────────
        public async Task<ApiResponse> UpdateAsync(int centerId, int userId, UpdateCollectionRequest r)
        {
            try
            {
                // Only the measured values and the money fields change. Farmer, date, shift and
                // milk type are not sent, so they stay as saved.
                var res = await ExecSpAsync(
                    "EXEC usp_Collection_Update @CenterId, @CollectionId, @Quantity, @FAT, @SNF, @CLR, @Rate, @Amount, @UpdatedBy",
                    new SqlParameter("@CenterId",     centerId),
                    new SqlParameter("@CollectionId",  r.CollectionId),
                    new SqlParameter("@Quantity",      r.Quantity),
                    new SqlParameter("@FAT",           r.FAT),
                    new SqlParameter("@SNF",           r.SNF),
                    new SqlParameter("@CLR",           r.CLR),
                    new SqlParameter("@Rate",          r.Rate),
                    new SqlParameter("@Amount",        r.Amount),
                    new SqlParameter("@UpdatedBy",     userId));
                // Success and error details come straight from the procedure's first result row,
                // read through ExecSpAsync.
                return res.IsSuccess ? ApiResponse.Ok(res.Message) : ApiResponse.Fail(res.ErrorCode, res.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── Delete ────────────────────────────────────────────────────
        public async Task<ApiResponse> DeleteAsync(int centerId, int userId, int collectionId)
        {
            try
            {
                var res = await ExecSpAsync("EXEC usp_Collection_Delete @CenterId, @CollectionId, @DeletedBy",
                    new SqlParameter("@CenterId",    centerId),
                    new SqlParameter("@CollectionId", collectionId),
                    new SqlParameter("@DeletedBy",   userId));
                return res.IsSuccess ? ApiResponse.Ok(res.Message) : ApiResponse.Fail(res.ErrorCode, res.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── UpdateRates ───────────────────────────────────────────────
        public async Task<ApiResponse> UpdateRatesAsync(int centerId, int userId, string date)
        {
            try
            {
                // An empty or unparsable date means today.
                var dt = ParseDate(date) ?? DateTime.Today;
                var collections = await ListAsync<CollectionForRate>(
                    "EXEC usp_Collection_GetForRateUpdate @CenterId, @Date",
                    new SqlParameter("@CenterId", centerId),
                    new SqlParameter("@Date", dt) { SqlDbType = SqlDbType.Date });

                // A date with no collections is treated as a failure, so the caller can tell it
                // apart from a run that updated zero rows.
                if (!collections.Any()) return ApiResponse.Fail("NO_DATA", "No collections found for this date.");

                // Both charts are fetched once before the loop rather than once per collection.
                // Milk type 1 is used as the cow chart and 2 as the buffalo chart.
                var cowChart    = await GetRateChartRowAsync(centerId, 1);
                var buffaloChart= await GetRateChartRowAsync(centerId, 2);
                int updated = 0;

                foreach (var col in collections)
                {
                    // Only milk type 2 uses the buffalo chart. Every other milk type id is priced
                    // with the milk type 1 chart.
                    var chart = col.MilkTypeId == 2 ? buffaloChart : cowChart;
                    // Collections whose chart is missing are skipped silently and are not counted
                    // as updated.
                    if (chart == null) continue;
                    var rate   = CalculateRate(chart, col.FAT, col.SNF);
                    // Amount is quantity times the four-place rate, rounded to two places. For
                    // example, 12.5 × 45.6789 = 570.98625, which becomes 570.99.
                    var amount = Math.Round(col.Quantity * rate, 2);
                    // Each collection is saved by its own call on its own connection with no
                    // surrounding transaction. An error partway through leaves the earlier rows
                    // updated.
                    var res = await ExecSpAsync("EXEC usp_Collection_SetRate @CenterId, @CollectionId, @Rate, @Amount, @UpdatedBy",
                        new SqlParameter("@CenterId",    centerId),
                        new SqlParameter("@CollectionId", col.CollectionId),
                        new SqlParameter("@Rate",         rate),
                        new SqlParameter("@Amount",       amount),
                        new SqlParameter("@UpdatedBy",    userId));
                    // Only rows whose procedure reports success are counted in the returned
                    // message.
                    if (res.IsSuccess) updated++;
                }
                return ApiResponse.Ok($"{updated} collection(s) updated with current rate chart.");
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── Rate calculation helpers ──────────────────────────────────
        private static decimal CalculateRate(RateChartDbRow chart, decimal fat, decimal snf)
        {
            // The chart type is compared case-sensitively to EXCEL. Any other value, including an
            // empty one, uses the step calculation.
            if (chart.ChartType == "EXCEL")
                return CalculateRateFromGrid(chart.GridJson!, fat, snf);

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var fatSteps = string.IsNullOrEmpty(chart.FATStepsJson)
                ? new List<StepItem>()
                : JsonSerializer.Deserialize<List<StepItem>>(chart.FATStepsJson, opts) ?? new List<StepItem>();
            var snfSteps = string.IsNullOrEmpty(chart.SNFStepsJson)
                ? new List<StepItem>()
                : JsonSerializer.Deserialize<List<StepItem>>(chart.SNFStepsJson, opts) ?? new List<StepItem>();

            // Steps are sorted by their own axis: FatValue for the FAT list and SnfValue for the
            // SNF list. The JSON does not have to be in order.
            decimal fatInc = CalcInc(fat, fatSteps.OrderBy(s => s.FatValue).Select(s => (s.FatValue, s.StepAmount)).ToList());
            decimal snfInc = CalcInc(snf, snfSteps.OrderBy(s => s.SnfValue).Select(s => (s.SnfValue, s.StepAmount)).ToList());
            // For example, StartingAmount 30, fatInc 6.8, snfInc 2.4 and AdjustmentValue -0.5 give
            // a rate of 38.7.
            return Math.Round(chart.StartingAmount + fatInc + snfInc + chart.AdjustmentValue, 4);
        }
        /// <summary>
        /// Each step covers the range from its value up to the next step's value and pays its
        /// amount per 0.1 unit inside that range. The last entry only marks the upper bound. For
        /// example, with steps (3.0, 0.5), (4.0, 0.6), (5.0, 0.7) and target 4.3, the result is 10
        /// × 0.5 + 3 × 0.6 = 6.8. A target at or below the first value, or fewer than two steps,
        /// gives 0.
        /// </summary>
        private static decimal CalcInc(decimal target, List<(decimal V, decimal A)> steps)
        {
            decimal inc = 0;
            for (int i = 0; i < steps.Count - 1; i++)
            {
                var (sv, sa) = steps[i]; var nv = steps[i + 1].V;
                if (target <= sv) break;
                // The covered width is turned into whole tenths with banker's rounding, so 0.25
                // counts as 2 tenths and 0.35 as 4.
                inc += ((int)Math.Round((Math.Min(target, nv) - sv) * 10)) * sa;
            }
            return Math.Round(inc, 4);
        }
        /// <summary>
        /// Looks up a fixed rate by FAT row and SNF column. There is no interpolation, so any value
        /// missing from the grid gives 0.
        /// </summary>
        private static decimal CalculateRateFromGrid(string gridJson, decimal fat, decimal snf)
        {
            if (string.IsNullOrEmpty(gridJson)) return 0;
            var data    = JsonSerializer.Deserialize<GridData>(gridJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (data?.Rows == null) return 0;
            // Keys are rounded to one decimal before lookup, so fat 4.26 reads the 4.3 row. The
            // text is formatted with the current culture.
            var fatKey  = Math.Round(fat, 1).ToString("F1");
            var snfKey  = Math.Round(snf, 1).ToString("F1");
            return data.Rows.TryGetValue(fatKey, out var row) && row.TryGetValue(snfKey, out var r) ? r : 0;
        }
        private class StepItem { public decimal FatValue { get; set; } public decimal SnfValue { get; set; } public decimal StepAmount { get; set; } }
        /// <summary>
        /// Maps JSON shaped as a data object of FAT keys, each holding an object of SNF keys to
        /// rates, plus a snfHeaders list.
        /// </summary>
        private class GridData { [JsonPropertyName("snfHeaders")] public List<string>? ColHeaders { get; set; } [JsonPropertyName("data")] public Dictionary<string, Dictionary<string, decimal>>? Rows { get; set; } }
        /// <summary>
        /// Filled by ListAsync from the rate-update procedure's columns, which are matched by name.
        /// </summary>
        private class CollectionForRate { public int CollectionId { get; set; } public int MilkTypeId { get; set; } public decimal FAT { get; set; } public decimal SNF { get; set; } public decimal Quantity { get; set; } }

        /// <summary>
        /// Prefers MobileNumber and falls back to PhoneNumber, treating empty strings as missing.
        /// Soft-deleted farmers return null, and the lookup is not limited to a center.
        /// </summary>
        private async Task<string?> GetFarmerMobileAsync(int farmerId)
        {
            try
            {
                await using var conn = new SqlConnection(_cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(
                    "SELECT COALESCE(NULLIF(MobileNumber,''), NULLIF(PhoneNumber,'')) FROM Farmers WHERE FarmerId=@Id AND IsDeleted=0", conn);
                cmd.Parameters.AddWithValue("@Id", farmerId);
                var result = await cmd.ExecuteScalarAsync();
                // A farmer with no row, or with both numbers empty, gives null, so no SMS is
                // queued.
                return result == null || result == DBNull.Value ? null : result.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Empty, null or unparsable text gives null, and each caller decides between NULL and
        /// today. DateTime.TryParse reads the text using the current culture.
        /// </summary>
        private static DateTime? ParseDate(string? d) => string.IsNullOrEmpty(d) ? null : DateTime.TryParse(d, out var dt) ? dt : null;
        private class MobileRow { public string? MobileNumber { get; set; } }
    }


}
