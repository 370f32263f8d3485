/*
 * Reads, saves, imports and generates rate charts for one center and milk type by running stored
 * procedures over a fresh SqlConnection that uses the EF context's connection string. GetAsync
 * reads one row and turns its FAT and SNF step JSON columns into lists. SaveAsync turns step lists
 * into JSON, and ImportExcelAsync turns a worksheet grid into nested JSON keyed by one-decimal
 * strings. Both send their JSON through ExecSpAsync, which reads a status row. GetDemoExcelAsync
 * writes a workbook in the same cell layout the importer reads, filling each grid cell from step
 * increments computed by CalcInc. The context is the only shared state, and the class uses it only
 * for its connection string.
 */
using System.Collections.Generic;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DairyPro.API.Data;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace DairyPro.API.Services
{
    public class RateChartService : IRateChartService
    {
        private readonly DairyProDbContext _db;
        /// <summary>
        /// Read on every access. Each method opens and disposes its own SqlConnection rather than
        /// using the connection the EF context manages.
        /// </summary>
        private string _cs => _db.Database.GetDbConnection().ConnectionString;

        public RateChartService(DairyProDbContext db) { _db = db; }

        /// <summary>
        /// The three readers below look columns up by name, so GetOrdinal throws if the procedure's
        /// result lacks a column. NullStr and NullInt give null for DBNull, while Dec gives 0.
        /// </summary>
        private static string? NullStr(SqlDataReader r, string col)
            { var c = r.GetOrdinal(col); return r.IsDBNull(c) ? null : r.GetString(c); }
        private static int? NullInt(SqlDataReader r, string col)
            { var c = r.GetOrdinal(col); return r.IsDBNull(c) ? null : r.GetInt32(c); }
        private static decimal Dec(SqlDataReader r, string col)
            { var c = r.GetOrdinal(col); return r.IsDBNull(c) ? 0 : r.GetDecimal(c); }

        /// <summary>
        /// Runs a parameterized EXEC text and reads only the first row of the first result set as a
        /// status. An empty result gives a NO_RESULT failure instead of throwing.
        /// </summary>
        private async Task<SpResult> ExecSpAsync(string sql, params SqlParameter[] p)
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text };
            cmd.Parameters.AddRange(p);
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync())
                return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };
            int sc = 0; string ec = "", msg = "";
            // Columns are matched by name, ignoring case, so procedures may call the flag either
            // IsSuccess or Success. A missing column leaves 0 or an empty string. Convert.ToInt32
            // accepts a bit column, giving 1 or 0.
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var colName = rdr.GetName(i);
                if (colName.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) || colName.Equals("Success", StringComparison.OrdinalIgnoreCase))
                    sc = rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i));
                else if (colName.Equals("ErrorCode", StringComparison.OrdinalIgnoreCase))
                    ec = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
                else if (colName.Equals("Message", StringComparison.OrdinalIgnoreCase))
                    msg = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
            }
            return new SpResult { Success = sc, ErrorCode = ec, Message = msg };
        }

        // ── GET ─────────────────────────────────────────────────────────────
        public async Task<ApiResponse<RateChartResponse>> GetAsync(int centerId, int milkTypeId)
        {
            // Any exception, from connecting, reading or parsing JSON, is returned as an EXCEPTION
            // failure carrying its message.
            try
            {
                await using var conn = new SqlConnection(_cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand("EXEC usp_RateChart_Get @CenterId, @MilkTypeId", conn)
                    { CommandType = CommandType.Text };
                cmd.Parameters.AddWithValue("@CenterId",  centerId);
                cmd.Parameters.AddWithValue("@MilkTypeId", milkTypeId);

                await using var rdr = await cmd.ExecuteReaderAsync();
                // No row means no chart exists for this center and milk type, which is reported as
                // NOT_FOUND rather than as an empty chart.
                if (!await rdr.ReadAsync())
                    return ApiResponse<RateChartResponse>.Fail("NOT_FOUND", "No rate chart found.");

                // Matching ignores case, so stored property names need not match the response
                // types' casing exactly; SaveAsync writes FatValue, for example.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                var fatJson  = NullStr(rdr, "FATStepsJson");
                var snfJson  = NullStr(rdr, "SNFStepsJson");
                var gridJson = NullStr(rdr, "GridJson");

                // A null or empty column gives an empty list, and a JSON literal null is turned
                // into an empty list by the ?? fallback, so FATSteps and SNFSteps are never null.
                var fatSteps = !string.IsNullOrEmpty(fatJson)
                    ? JsonSerializer.Deserialize<List<FATStepResponse>>(fatJson, opts) ?? new()
                    : new List<FATStepResponse>();

                var snfSteps = !string.IsNullOrEmpty(snfJson)
                    ? JsonSerializer.Deserialize<List<SNFStepResponse>>(snfJson, opts) ?? new()
                    : new List<SNFStepResponse>();

                // MilkTypeId is read without a DBNull check, so a null value throws and becomes an
                // EXCEPTION failure. ChartType falls back to FAT_SNF_STEPS, and GridJson is passed
                // on as the raw stored string.
                var data = new RateChartResponse
                {
                    RateChartId    = NullInt(rdr, "RateChartId"),
                    MilkTypeId     = rdr.GetInt32(rdr.GetOrdinal("MilkTypeId")),
                    ChartType      = NullStr(rdr, "ChartType") ?? "FAT_SNF_STEPS",
                    StartingAmount = Dec(rdr, "StartingAmount"),
                    AdjustmentValue= Dec(rdr, "AdjustmentValue"),
                    GridJson       = gridJson,
                    FATSteps       = fatSteps,
                    SNFSteps       = snfSteps
                };
                return ApiResponse<RateChartResponse>.Ok(data, "Success");
            }
            catch (Exception ex) { return ApiResponse<RateChartResponse>.Fail("EXCEPTION", ex.Message); }
        }

        // ── SAVE ─────────────────────────────────────────────────────────────
        public async Task<ApiResponse> SaveAsync(int centerId, int userId, SaveRateChartRequest r)
        {
            try
            {
                // Null step lists are sent as "[]". Each step is projected to a small object, so
                // the JSON holds only the value and StepAmount.
                var fatJson = JsonSerializer.Serialize(
                    (r.FATSteps ?? new()).Select(s => new { FatValue = s.FATValue, StepAmount = s.StepAmount }));
                var snfJson = JsonSerializer.Serialize(
                    (r.SNFSteps ?? new()).Select(s => new { SNFValue = s.SNFValue, StepAmount = s.StepAmount }));

                var sql = @"EXEC usp_RateChart_Save
                    @CenterId, @MilkTypeId, @ChartType, @StartingAmount, @AdjustmentValue,
                    @FATStepsJson, @SNFStepsJson, @UserId";

                // Parameter types are inferred from the .NET values, so the decimals go as decimal
                // and the JSON as a string.
                var result = await ExecSpAsync(sql,
                    new SqlParameter("@CenterId",        centerId),
                    new SqlParameter("@MilkTypeId",      r.MilkTypeId),
                    new SqlParameter("@ChartType",       r.ChartType),
                    new SqlParameter("@StartingAmount",  r.StartingAmount),
                    new SqlParameter("@AdjustmentValue", r.AdjustmentValue),
                    new SqlParameter("@FATStepsJson",    fatJson),
                    new SqlParameter("@SNFStepsJson",    snfJson),
                    new SqlParameter("@UserId",          userId));

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── IMPORT EXCEL ─────────────────────────────────────────────────────
        // Excel layout (Row 5 = header):
        //   B2 = starting amount, B3 = adjustment
        //   A5 = corner label, B5.. = SNF column headers (e.g. 7.0, 7.1 ... 10.0)
        //   A6 = first FAT value, B6.. = INCENTIVE values (0 if none)
        //
        // NOTE: Only raw incentive values are read from the grid; starting amount is not added.
        public async Task<ApiResponse> ImportExcelAsync(
            int centerId,
            int userId,
            int milkTypeId,
            IFormFile file)
        {
            try
            {
                // The upload is buffered into memory, and Position is reset to 0 so the workbook
                // reads from the start of the stream and not from its end.
                using var stream = new System.IO.MemoryStream();
                await file.CopyToAsync(stream);
                stream.Position = 0;

                using var wb = new ClosedXML.Excel.XLWorkbook(stream);
                // Milk type 2 reads the Buffalo sheet and any other type reads Cow. If that sheet
                // is absent, the first worksheet is used, so a single-sheet file works for either
                // type.
                var targetSheetName = milkTypeId == 2 ? "Buffalo" : "Cow";
                ClosedXML.Excel.IXLWorksheet ws;
                if (wb.TryGetWorksheet(targetSheetName, out var matchedWs))
                    ws = matchedWs!;
                else
                    ws = wb.Worksheets.First();

                // Starting amount & adjustment from header cells
                decimal importStartingAmt = 0, importAdj = 0;
                var startCell = ws.Cell(2, 2);
                var adjCell   = ws.Cell(3, 2);
                // A value that fails to parse leaves the amount at 0, because TryParse sets its
                // out value to 0 on failure.
                if (!startCell.IsEmpty()) decimal.TryParse(startCell.GetValue<string>(), out importStartingAmt);
                if (!adjCell.IsEmpty())   decimal.TryParse(adjCell.GetValue<string>(),   out importAdj);

                // Column headers — Row 5, starting at column B (col 2)
                var colHeaders = new List<decimal>();
                // Scans row 5 from column B and stops at the first empty or non-numeric cell, so
                // the header count fixes the grid width. Each header is rounded to one decimal,
                // e.g. 7.04 becomes 7.0.
                for (int col = 2; ; col++)
                {
                    var cell = ws.Cell(5, col);
                    if (cell.IsEmpty()) break;
                    var raw = cell.GetValue<string>();
                    if (!decimal.TryParse(raw, out decimal hv)) break;
                    colHeaders.Add(Math.Round(hv, 1));
                }

                // No usable header in B5 means the grid cannot be keyed, so the import stops
                // before touching data rows.
                if (colHeaders.Count == 0)
                    return ApiResponse.Fail("INVALID_FORMAT", "Could not read column headers from row 5. Check Excel format.");

                // Data rows — Row 6 onwards, column A = FAT header; non-numeric rows are skipped
                var gridData = new Dictionary<string, Dictionary<string, decimal>>();
                // Stops at the first empty cell in column A. A non-numeric value there, such as a
                // note row, is skipped and the scan goes on.
                for (int row = 6; ; row++)
                {
                    var fatCell = ws.Cell(row, 1);
                    if (fatCell.IsEmpty()) break;
                    if (!decimal.TryParse(fatCell.GetValue<string>(), out decimal fatVal)) continue;

                    // The key uses one decimal, e.g. 3.0 becomes "3.0". Two rows that round to the
                    // same key leave only the later row, since the inner dictionary is replaced.
                    var fatKey = Math.Round(fatVal, 1).ToString("F1");
                    gridData[fatKey] = new Dictionary<string, decimal>();

                    for (int ci = 0; ci < colHeaders.Count; ci++)
                    {
                        // Reads exactly as many cells as there are headers, so extra cells to the
                        // right are ignored. An empty or unparseable cell stores 0.
                        var dataCell = ws.Cell(row, ci + 2);
                        decimal incentive = 0;
                        if (!dataCell.IsEmpty())
                            decimal.TryParse(dataCell.GetValue<string>(), out incentive);

                        // Store raw incentive only
                        gridData[fatKey][colHeaders[ci].ToString("F1")] = Math.Round(incentive, 2);
                    }
                }

                // Rows exist only for numeric FAT cells, so a sheet with only text rows under the
                // headers ends here.
                if (gridData.Count == 0)
                    return ApiResponse.Fail("INVALID_FORMAT", "No data rows found. Check Excel format starting from row 6.");

                // Produces JSON shaped like
                // {"snfHeaders":["7.0","7.1"],"data":{"3.0":{"7.0":0.5,"7.1":0.6}}}, with header
                // order kept in the list.
                var gridObj  = new { snfHeaders = colHeaders.Select(v => v.ToString("F1")).ToList(), data = gridData };
                var gridJson = JsonSerializer.Serialize(gridObj);

                var result = await ExecSpAsync(
                    "EXEC usp_RateChart_SaveGrid @CenterId, @MilkTypeId, @StartingAmount, @AdjustmentValue, @GridJson, @UserId",
                    new SqlParameter("@CenterId",        centerId),
                    new SqlParameter("@MilkTypeId",      milkTypeId),
                    new SqlParameter("@StartingAmount",  importStartingAmt),
                    new SqlParameter("@AdjustmentValue", importAdj),
                    new SqlParameter("@GridJson",        gridJson),
                    new SqlParameter("@UserId",          userId));

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception ex) { return ApiResponse.Fail("EXCEPTION", ex.Message); }
        }

        // ── DEMO EXCEL ───────────────────────────────────────────────────────
        public Task<byte[]> GetDemoExcelAsync(int milkTypeId)
        {
            // Milk type 2 builds a Buffalo sheet and any other type builds a Cow sheet, using the
            // same names ImportExcelAsync looks for.
            using var wb = new ClosedXML.Excel.XLWorkbook();

            if (milkTypeId == 2)
            {
                // Buffalo: FAT 5.5–10.0, SNF 8.5–10.0, projected amount from 35.50
                BuildSheet(wb, "Buffalo",
                    title:      "Buffalo Rate Chart — DairyPro (Demo)",
                    corner:     "fat_snf",
                    fatVals:    GenRange(5.5m, 10.0m),
                    colVals:    GenRange(8.5m, 10.0m),
                    baseAmt:    35.50m,
                    adj:        0m,
                    fatSteps:   new[] { (5.5m, 2.00m), (5.8m, 1.00m), (6.0m, 0.60m), (10.0m, 0.00m) },
                    colSteps:   new[] { (8.5m, 1.00m), (8.7m, 0.50m), (9.0m,  0.05m), (10.0m, 0.00m) });
            }
            else
            {
                // Cow: FAT 2.0–8.0, SNF 7.0–9.0, projected from 17.60
                BuildSheet(wb, "Cow",
                    title:      "Cow Rate Chart — DairyPro (Demo)",
                    corner:     "fat_clr",
                    fatVals:    GenRange(2.0m, 8.0m),
                    colVals:    GenRange(7.0m, 9.0m),
                    baseAmt:    17.60m,
                    adj:        0m,
                    fatSteps:   new[] { (2.0m,2.50m), (3.0m,2.00m), (4.0m,1.50m), (5.0m,1.00m), (6.0m,0.60m), (8.0m,0.00m) },
                    colSteps:   new[] { (7.0m,0.50m), (8.0m,0.30m), (9.0m,0.00m) });
            }

            using var ms = new System.IO.MemoryStream();
            wb.SaveAs(ms);
            // The work is synchronous, so the byte array is wrapped in a completed task. ToArray
            // runs before the workbook and stream are disposed at the end of the method.
            return Task.FromResult(ms.ToArray());
        }

        /// <summary>
        /// Lays out one sheet in the exact positions ImportExcelAsync reads: B2 starting amount, B3
        /// adjustment, row 5 column headers from B, and FAT values in column A from row 6.
        /// </summary>
        private static void BuildSheet(ClosedXML.Excel.XLWorkbook wb, string sheetName, string title,
            string corner, List<decimal> fatVals, List<decimal> colVals,
            decimal baseAmt, decimal adj, (decimal,decimal)[] fatSteps, (decimal,decimal)[] colSteps)
        {
            var ws = wb.AddWorksheet(sheetName);

            // Title row
            var tc = ws.Range(1, 1, 1, colVals.Count + 1).Merge().FirstCell();
            // The title spans every grid column plus column A, i.e. colVals.Count + 1 merged
            // cells.
            tc.Value = title; tc.Style.Font.Bold = true;
            tc.Style.Font.FontColor = XLColor.White; tc.Style.Font.FontSize = 12;
            tc.Style.Fill.BackgroundColor = XLColor.FromHtml("#145e38");
            tc.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            ws.Row(1).Height = 22;

            ws.Cell(2,1).Value = "Starting Amount:";
            ws.Cell(2,1).Style.Font.Bold = true;
            ws.Cell(2,1).Style.Font.FontColor = XLColor.FromHtml("#1a7a4a");
            ws.Cell(2,2).Value = baseAmt;
            ws.Cell(2,2).Style.NumberFormat.Format = "0.00";
            ws.Cell(3,1).Value = "Adjustment (+/-):";
            ws.Cell(3,1).Style.Font.Bold = true;
            ws.Cell(3,1).Style.Font.FontColor = XLColor.FromHtml("#1a7a4a");
            ws.Cell(3,2).Value = adj;
            ws.Cell(3,2).Style.NumberFormat.Format = "0.00";
            ws.Row(2).Height = 16; ws.Row(3).Height = 16;

            // Header row (Row 5)
            ws.Row(5).Height = 18;
            var cornerCell = ws.Cell(5,1);
            cornerCell.Value = corner; cornerCell.Style.Font.Bold = true;
            cornerCell.Style.Font.FontColor = XLColor.White; cornerCell.Style.Font.FontSize = 9;
            cornerCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1a7a4a");
            cornerCell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

            for (int ci = 0; ci < colVals.Count; ci++)
            {
                var c = ws.Cell(5, ci + 2);
                c.Value = colVals[ci]; c.Style.NumberFormat.Format = "0.0";
                c.Style.Font.Bold = true; c.Style.Font.FontColor = XLColor.White; c.Style.Font.FontSize = 9;
                c.Style.Fill.BackgroundColor = XLColor.FromHtml("#1a7a4a");
                c.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            }

            // Data rows (Row 6+)
            for (int ri = 0; ri < fatVals.Count; ri++)
            {
                int row = 6 + ri; decimal fat = fatVals[ri];
                // Alternate data rows are shaded to keep wide rows readable.
                string rowBg = ri % 2 == 0 ? "#FFFFFF" : "#f0fdf4";
                ws.Row(row).Height = 14;

                var fc = ws.Cell(row, 1);
                fc.Value = fat; fc.Style.NumberFormat.Format = "0.0";
                fc.Style.Font.Bold = true; fc.Style.Font.FontColor = XLColor.FromHtml("#1a7a4a");
                fc.Style.Font.FontSize = 8; fc.Style.Fill.BackgroundColor = XLColor.FromHtml("#e8f5e9");
                fc.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

                // The FAT increment depends only on the row, so it is computed once per row and
                // added to each column's SNF increment.
                decimal fatInc = CalcInc(fat, fatSteps);

                for (int ci = 0; ci < colVals.Count; ci++)
                {
                    // Demo file: store final projected value (starting_amount + fat_inc + snf_inc + adj)
                    decimal total = Math.Round(baseAmt + fatInc + CalcInc(colVals[ci], colSteps) + adj, 2);
                    // Worked cow example: FAT 3.5 gives 10×2.50 + 5×2.00 = 35.00, and SNF 7.5
                    // gives 5×0.50 = 2.50, so the cell holds 17.60 + 35.00 + 2.50 + 0 = 55.10.
                    var c = ws.Cell(row, ci + 2);
                    c.Value = total; c.Style.NumberFormat.Format = "0.00";
                    c.Style.Font.FontSize = 8;
                    c.Style.Fill.BackgroundColor = XLColor.FromHtml(rowBg);
                    c.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                }
            }

            ws.Column(1).Width = 9;
            for (int c = 2; c <= colVals.Count + 1; c++) ws.Column(c).Width = 7;
            // Freezing rows 1–5 and column A keeps the headers and FAT values visible while the
            // grid is scrolled.
            ws.SheetView.FreezeRows(5);
            ws.SheetView.FreezeColumns(1);
        }

        /// <summary>
        /// Returns values from start to end inclusive in 0.1 steps, each rounded to one decimal;
        /// 2.0 to 8.0 yields 61 values. The small tolerance keeps end in the list, and start &gt;
        /// end gives an empty list.
        /// </summary>
        private static List<decimal> GenRange(decimal start, decimal end)
        {
            var list = new List<decimal>();
            for (decimal v = start; v <= end + 0.00001m; v = Math.Round(v + 0.1m, 1))
                list.Add(Math.Round(v, 1));
            return list;
        }

        /// <summary>
        /// Steps are read as ascending breakpoints: between one value and the next, each 0.1 above
        /// the lower value adds that entry's amount. The last entry only closes the final segment,
        /// so its amount is never used.
        /// </summary>
        private static decimal CalcInc(decimal target, (decimal val, decimal step)[] steps)
        {
            decimal inc = 0;
            for (int i = 0; i < steps.Length - 1; i++)
            {
                var (from, stepVal) = steps[i];
                var (to, _) = steps[i + 1];
                // Targets at or below a breakpoint gain nothing from that segment onward, so a
                // target at or under the first value returns 0.
                if (target <= from) break;
                // Capping at the next breakpoint means a target past the last value earns no more
                // than the full table. With Cow steps, 9.0 gives the same result as 8.0.
                decimal tEnd = Math.Min(target, to);
                // Converts the covered span to a count of 0.1 units, e.g. 3.5 − 3.0 gives 5. Spans
                // off the 0.1 grid are rounded to even, so 0.05 counts as 0.
                int cnt = (int)Math.Round((tEnd - from) * 10);
                inc += cnt * stepVal;
            }
            return Math.Round(inc, 4);
        }
    }
}
