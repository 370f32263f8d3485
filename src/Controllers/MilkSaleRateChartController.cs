/*
 * Reads and saves the milk-sale rate chart for one milk type at the caller's center through two
 * stored procedures on a fresh SqlConnection. Reading maps the first result row to a camel-case
 * object, or returns null data when there is no row. Saving sends the chart settings and JSON step
 * and grid texts, and reports success only when the procedure answers 1. Exceptions are returned
 * as HTTP 200 with success false and the message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DairyPro.API.Data;

namespace DairyPro.API.Controllers;

[ApiController]
[Route("api/milk-sale-rate-chart")]
[Authorize]
public class MilkSaleRateChartController : ControllerBase
{
    private readonly DairyProDbContext _db;

    /// <summary>
    /// Uses the EF context's connection string for the raw ADO.NET connection.
    /// </summary>
    private string _cs => _db.Database.GetDbConnection().ConnectionString;

    public MilkSaleRateChartController(DairyProDbContext db) { _db = db; }

    /// <summary>
    /// Missing claims yield 0; a non-numeric claim throws FormatException.
    /// </summary>
    private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
    private int GetUserId() => int.Parse(User.FindFirst(
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

    [HttpGet("{milkTypeId:int}")]
    public async Task<IActionResult> Get(int milkTypeId)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("EXEC usp_MilkSaleRateChart_Get @CenterId,@MilkTypeId", conn);
            cmd.Parameters.AddWithValue("@CenterId", GetCenterId());
            cmd.Parameters.AddWithValue("@MilkTypeId", milkTypeId);
            using var rdr = await cmd.ExecuteReaderAsync();
            // No chart stored yet is still a success, with data set to null.
            if (!await rdr.ReadAsync()) return Ok(new { success = true, data = (object?)null });

            // These local helpers read the current row by column name, turning DBNull into 0 for
            // numbers and null for strings; GetOrdinal throws if the procedure doesn't return the
            // column, and the catch turns that into a failure.
            int I(string col) { int i = rdr.GetOrdinal(col); return rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i)); }
            string S(string col) { int i = rdr.GetOrdinal(col); return rdr.IsDBNull(i) ? null! : rdr.GetString(i); }
            decimal D(string col) { int i = rdr.GetOrdinal(col); return rdr.IsDBNull(i) ? 0 : rdr.GetDecimal(i); }

            return Ok(new
            {
                success = true,
                data = new
                {
                    rateChartId = I("RateChartId"),
                    milkTypeId = I("MilkTypeId"),
                    chartType = S("ChartType") ?? "",
                    startingAmount = D("StartingAmount"),
                    adjustmentValue = D("AdjustmentValue"),
                    fatStepsJson = S("FATStepsJson"),
                    snfStepsJson = S("SNFStepsJson"),
                    gridJson = S("GridJson")
                }
            });
        }
        catch (Exception ex) { return Ok(new { success = false, message = ex.Message }); }
    }

    [HttpPost]
    public async Task<IActionResult> Save([FromBody] MilkSaleRateChartSaveRequest req)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("EXEC usp_MilkSaleRateChart_Save @CenterId,@MilkTypeId,@ChartType,@StartingAmount,@AdjValue,@FATStepsJson,@SNFStepsJson,@GridJson,@UserId", conn);
            cmd.Parameters.AddWithValue("@CenterId", GetCenterId());
            cmd.Parameters.AddWithValue("@MilkTypeId", req.MilkTypeId);
            cmd.Parameters.AddWithValue("@ChartType", req.ChartType);
            cmd.Parameters.AddWithValue("@StartingAmount", req.StartingAmount);
            cmd.Parameters.AddWithValue("@AdjValue", req.AdjustmentValue);
            // Null JSON fields are stored as an empty array for the step lists and an empty object
            // for the grid.
            cmd.Parameters.AddWithValue("@FATStepsJson", req.FatStepsJson ?? "[]");
            cmd.Parameters.AddWithValue("@SNFStepsJson", req.SnfStepsJson ?? "[]");
            cmd.Parameters.AddWithValue("@GridJson", req.GridJson ?? "{}");
            cmd.Parameters.AddWithValue("@UserId", GetUserId());
            using var rdr = await cmd.ExecuteReaderAsync();
            // Success requires the first column of the first row to be the integer 1; no row or
            // any other value gives "Save failed.", and a non-integer column throws into the
            // catch.
            if (await rdr.ReadAsync() && rdr.GetInt32(0) == 1)
                return Ok(new { success = true, message = "Rate chart saved." });
            return Ok(new { success = false, message = "Save failed." });
        }
        catch (Exception ex) { return Ok(new { success = false, message = ex.Message }); }
    }
}

public class MilkSaleRateChartSaveRequest
{
    public int MilkTypeId { get; set; }
    /// <summary>
    /// When the body omits ChartType, this default is saved.
    /// </summary>
    public string ChartType { get; set; } = "FAT_SNF";
    public decimal StartingAmount { get; set; }
    public decimal AdjustmentValue { get; set; }
    public string? FatStepsJson { get; set; }
    public string? SnfStepsJson { get; set; }
    public string? GridJson { get; set; }
}
