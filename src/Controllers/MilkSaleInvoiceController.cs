/*
 * Exposes authenticated endpoints that list customers projected for milk-sale invoicing,
 * bulk-generate invoices for a date range, and list pending invoices. Every endpoint opens its own
 * SqlConnection with the EF context's connection string and calls stored procedures, scoped to the
 * caller's center claim. The two list endpoints run a count procedure and then a page procedure on
 * the same connection and return rows with the total. Generation runs all rows inside one ambient
 * transaction, so either every row commits or none does. Failures come back as HTTP 200 with
 * success false and the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using DairyPro.API.Data;

namespace DairyPro.API.Controllers;

[ApiController]
[Route("api/milk-sale-invoice")]
[Authorize]
public class MilkSaleInvoiceController : ControllerBase
{
    private readonly DairyProDbContext _db;

    /// <summary>
    /// Taken from the EF context so the raw ADO.NET connections reach the same database the context
    /// is configured for.
    /// </summary>
    private string _cs => _db.Database.GetDbConnection().ConnectionString;

    public MilkSaleInvoiceController(DairyProDbContext db) { _db = db; }

    /// <summary>
    /// A missing claim falls back to "0", so the procedures receive center 0; a non-numeric claim
    /// throws FormatException, which each action's catch turns into a failure response.
    /// </summary>
    private int GetCenterId() => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
    /// <summary>
    /// Reads the standard name-identifier claim; as with the center id, a missing claim yields 0
    /// and a non-numeric one throws.
    /// </summary>
    private int GetUserId() => int.Parse(User.FindFirst(
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "0");

    /// <summary>
    /// Turns each result row into a column-name-to-value map so the JSON shape follows whatever
    /// columns the procedure returns; if two columns share a name, the later one overwrites the
    /// earlier.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadRows(SqlDataReader rdr)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (await rdr.ReadAsync())
        {
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < rdr.FieldCount; i++)
                d[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
            rows.Add(d);
        }
        return rows;
    }

    // ── Get Projected Customers ───────────────────────────────────────────
    [HttpGet("projected")]
    public async Task<IActionResult> GetProjected(
        [FromQuery] string fromDate, [FromQuery] string toDate,
        [FromQuery] string? search, [FromQuery] int page = 1, [FromQuery] int pageSize = 100)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();

            using var cmdC = new SqlCommand("EXEC usp_MilkSaleInvoice_GetProjectedCount @CenterId,@From,@To,@Search", conn);
            cmdC.Parameters.AddWithValue("@CenterId", GetCenterId());
            // DateTime.Parse throws on an unparsable date; the catch reports it as success false.
            cmdC.Parameters.AddWithValue("@From", DateTime.Parse(fromDate));
            cmdC.Parameters.AddWithValue("@To", DateTime.Parse(toDate));
            cmdC.Parameters.AddWithValue("@Search", search ?? "");
            using var countRdr = await cmdC.ExecuteReaderAsync();
            int total = 0;
            if (await countRdr.ReadAsync()) total = Convert.ToInt32(countRdr.GetValue(0));
            // The count reader must be closed before the page command runs, because the connection
            // can't serve a second command while a reader is still open on it.
            await countRdr.CloseAsync();

            using var cmdD = new SqlCommand("EXEC usp_MilkSaleInvoice_GetProjected @CenterId,@From,@To,@Search,@Page,@PageSize", conn);
            cmdD.Parameters.AddWithValue("@CenterId", GetCenterId());
            cmdD.Parameters.AddWithValue("@From", DateTime.Parse(fromDate));
            cmdD.Parameters.AddWithValue("@To", DateTime.Parse(toDate));
            cmdD.Parameters.AddWithValue("@Search", search ?? "");
            // Page and pageSize go to the procedure unchecked.
            cmdD.Parameters.AddWithValue("@Page", page);
            cmdD.Parameters.AddWithValue("@PageSize", pageSize);
            using var rdr = await cmdD.ExecuteReaderAsync();
            var rows = await ReadRows(rdr);

            return Ok(new { success = true, data = new { rows, total } });
        }
        catch (Exception ex) { return Ok(new { success = false, message = ex.Message }); }
    }

    // ── Generate Invoices (bulk) ──────────────────────────────────────────
    [HttpPost("generate")]
    public async Task<IActionResult> Generate([FromBody] MilkSaleGenerateInvoiceRequest req)
    {
        try
        {
            // The async flow option lets the ambient transaction follow the awaits, and opening
            // the connection inside the scope enlists it, so every procedure call below belongs to
            // one transaction.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();

            int ok = 0; string msg = "";
            foreach (var row in req.Rows)
            {
                // The command and reader are declared inside the loop body, so each iteration's
                // reader is disposed before the next command runs on the same connection.
                using var cmd = new SqlCommand("EXEC usp_MilkSaleInvoice_Generate @CenterId,@CustomerId,@From,@To,@Liter,@Amount,@CashReceived,@PrevAmount,@TotalAmount,@UserId", conn);
                cmd.Parameters.AddWithValue("@CenterId", GetCenterId());
                cmd.Parameters.AddWithValue("@CustomerId", row.CustomerId);
                cmd.Parameters.AddWithValue("@From", DateTime.Parse(req.FromDate));
                cmd.Parameters.AddWithValue("@To", DateTime.Parse(req.ToDate));
                cmd.Parameters.AddWithValue("@Liter", row.Liter);
                cmd.Parameters.AddWithValue("@Amount", row.Amount);
                cmd.Parameters.AddWithValue("@CashReceived", row.CashReceived);
                cmd.Parameters.AddWithValue("@PrevAmount", row.PrevAmount);
                cmd.Parameters.AddWithValue("@TotalAmount", row.TotalAmount);
                cmd.Parameters.AddWithValue("@UserId", GetUserId());
                using var rdr = await cmd.ExecuteReaderAsync();
                // The first column is added to the success count and the third column becomes the
                // message, so msg ends up holding the last returned row's text; for example, three
                // rows returning 1, 0, 1 give ok = 2.
                if (await rdr.ReadAsync()) { ok += Convert.ToInt32(rdr.GetValue(0)); msg = rdr.GetString(2); }
            }
            // Returning before Complete lets the scope dispose uncommitted, so any rows already
            // written are rolled back; with every row returning 0 and a message, nothing is kept.
            if (ok == 0 && msg != "") return Ok(new { success = false, message = msg });
            // With an empty Rows list, ok stays 0 and msg stays empty, so this still completes and
            // reports "0 invoice(s) generated."
            scope.Complete();
            return Ok(new { success = true, message = $"{ok} invoice(s) generated." });
        }
        catch (Exception ex) { return Ok(new { success = false, message = ex.Message }); }
    }

    // ── Get Pending Invoices ──────────────────────────────────────────────
    [HttpGet("pending")]
    public async Task<IActionResult> GetPending(
        [FromQuery] string fromDate, [FromQuery] string toDate,
        [FromQuery] string? search, [FromQuery] int page = 1, [FromQuery] int pageSize = 100)
    {
        try
        {
            await using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmdC = new SqlCommand("EXEC usp_MilkSaleInvoice_GetPendingCount @CenterId,@From,@To,@Search", conn);
            cmdC.Parameters.AddWithValue("@CenterId", GetCenterId());
            cmdC.Parameters.AddWithValue("@From", DateTime.Parse(fromDate));
            cmdC.Parameters.AddWithValue("@To", DateTime.Parse(toDate));
            cmdC.Parameters.AddWithValue("@Search", search ?? "");
            // ExecuteScalar returns null when the procedure yields no rows, and
            // Convert.ToInt32(null) gives 0.
            int total = Convert.ToInt32(await cmdC.ExecuteScalarAsync());

            using var cmd = new SqlCommand("EXEC usp_MilkSaleInvoice_GetPending @CenterId,@From,@To,@Search,@Page,@PageSize", conn);
            cmd.Parameters.AddWithValue("@CenterId", GetCenterId());
            cmd.Parameters.AddWithValue("@From", DateTime.Parse(fromDate));
            cmd.Parameters.AddWithValue("@To", DateTime.Parse(toDate));
            cmd.Parameters.AddWithValue("@Search", search ?? "");
            cmd.Parameters.AddWithValue("@Page", page);
            cmd.Parameters.AddWithValue("@PageSize", pageSize);
            using var rdr = await cmd.ExecuteReaderAsync();
            var rows = await ReadRows(rdr);
            return Ok(new { success = true, data = new { rows, total } });
        }
        catch (Exception ex) { return Ok(new { success = false, message = ex.Message }); }
    }
}

/// <summary>
/// One customer's figures for invoice generation; each property is passed straight to the generate
/// procedure.
/// </summary>
public class MilkSaleInvoiceRow
{
    public int CustomerId { get; set; }
    public decimal Liter { get; set; }
    public decimal Amount { get; set; }
    public decimal CashReceived { get; set; }
    public decimal PrevAmount { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// FromDate and ToDate are strings parsed by DateTime.Parse and shared by every row; Rows defaults
/// to an empty list when the body omits it.
/// </summary>
public class MilkSaleGenerateInvoiceRequest
{
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public List<MilkSaleInvoiceRow> Rows { get; set; } = new();
}
