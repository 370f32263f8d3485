/*
 * Exercises the advance, deduction and invoice endpoints over HTTP through the Api helpers. Each
 * test registers a fresh centre and seeds farmers and entries through the API. Some tests then
 * edit rows directly in SQL to reach states such as a paid-off advance. They then check the JSON
 * lists, totals and error codes. The exact totalCount checks rely on lists being limited to the
 * logged-in centre, since every test works in a centre of its own.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class AdvanceInvoiceTests
{
    [Fact]
    public async Task Advance_add_list_include_paid_search_delete()
    {
        var c = await Api.CenterAsync();
        var farmer21 = await c.AddFarmerAsync("21");
        var farmer22 = await c.AddFarmerAsync("22");
        // Farmer 21 gets two advances, 5000 and 1000, so its listed amount is their sum; only the
        // first sets an interest rate.
        Assert.True((await c.Post("/api/advance", new { farmerCode = "21", amount = 5000m, date = "2026-12-01", interestRate = 1.5m })).Ok());
        Assert.True((await c.Post("/api/advance", new { farmerCode = "21", amount = 1000m, date = "2026-12-02" })).Ok());
        Assert.True((await c.Post("/api/advance", new { farmerCode = "22", amount = 2000m, date = "2026-12-02" })).Ok());
        // Code 99 was never added to this centre, so the advance is refused with NOT_FOUND inside
        // a success-status response body.
        Assert.Equal("NOT_FOUND", (await c.Post("/api/advance", new { farmerCode = "99", amount = 1m, date = "2026-12-02" })).Code());
        // Marking all of farmer 22's advances paid and half of farmer 21's 1000 advance paid gives
        // one fully paid farmer and one with a balance left; the int result of these UPDATEs is
        // ignored.
        await Api.SqlAsync<int>("UPDATE Advances SET PaidAmount=Amount WHERE FarmerId=@f", ("@f", farmer22));
        await Api.SqlAsync<int>("UPDATE Advances SET PaidAmount=500 WHERE FarmerId=@f AND Amount=1000", ("@f", farmer21));

        var list = (await c.Get("/api/advance")).Data();
        // The default list hides fully paid farmers, so only farmer 21 remains, as one row summed
        // over both advances: amount 5000 + 1000 = 6000, paid 500, balance 6000 − 500 = 5500.
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        var row = list.GetProperty("data")[0];
        Assert.Equal(("21", 6000m, 500m, 5500m), (row.GetProperty("code").GetString(), row.Dec("amount"), row.Dec("paid"), row.Dec("balance")));
        // includePaid brings farmer 22 back; the search term is the last name Jadhav22 that
        // AddFarmerAsync builds from the code.
        Assert.Equal(2, (await c.Get("/api/advance?includePaid=true")).Data().GetProperty("totalCount").GetInt32());
        Assert.Equal("22", (await c.Get("/api/advance?includePaid=true&search=Jadhav22")).Data().GetProperty("data")[0].GetProperty("code").GetString());

        // Farmer 22 has only one advance, so TOP 1 picks it.
        var id = await Api.SqlAsync<int>("SELECT TOP 1 AdvanceId FROM Advances WHERE FarmerId=@f", ("@f", farmer22));
        Assert.True((await c.Delete($"/api/advance/{id}")).Ok());
        Assert.Equal(1, (await c.Get("/api/advance?includePaid=true")).Data().GetProperty("totalCount").GetInt32());
        // A second, freshly registered centre asking to delete the same id gets NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await (await Api.CenterAsync()).Delete($"/api/advance/{id}")).Code());
    }

    [Fact]
    public async Task Deduction_types_add_and_the_farmers_total()
    {
        var c = await Api.CenterAsync();
        await c.AddFarmerAsync("31");
        var types = (await c.Get("/api/deduction/types")).Data();
        // The first type's id is used for the valid posts below.
        Assert.Contains("Cattle Feed", types.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        var typeId = types[0].GetProperty("id").GetInt32();

        Assert.True((await c.Post("/api/deduction", new { farmerCode = "31", deductionTypeId = typeId, amount = 150m, date = "2026-12-01" })).Ok());
        Assert.True((await c.Post("/api/deduction", new { farmerCode = "31", deductionTypeId = typeId, amount = 50m, date = "2026-12-02", comments = "vet" })).Ok());
        // Code 32 was never added and type id 999 is expected to be rejected, so the two requests
        // give different error codes.
        Assert.Equal("NOT_FOUND", (await c.Post("/api/deduction", new { farmerCode = "32", deductionTypeId = typeId, amount = 1m, date = "2026-12-02" })).Code());
        Assert.Equal("INVALID_TYPE", (await c.Post("/api/deduction", new { farmerCode = "31", deductionTypeId = 999, amount = 1m, date = "2026-12-02" })).Code());

        // Deductions are listed one row per farmer: 150 + 50 = 200, the comments on the second
        // entry not changing the total.
        var list = (await c.Get("/api/deduction?search=31")).Data();
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        Assert.Equal(("31", 200m), (list.GetProperty("data")[0].GetProperty("farmerCode").GetString(), list.GetProperty("data")[0].Dec("totalAmount")));
    }

    [Fact]
    public async Task Invoice_projected_from_collections_and_deductions_then_generated_and_no_longer_offered()
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("41");
        // Two days of 10 units worth 400 each give the projected quantity 20 and milk amount 800;
        // these posts are checked only by Send's HTTP-status assertion.
        foreach (var date in new[] { "2026-11-01", "2026-11-02" })
            await c.Post("/api/collection", new { farmerId, shift = 1, milkTypeId = 1, quantity = 10m, fat = 4m, snf = 8.5m, rate = 40m, amount = 400m, collectionDate = date });
        await c.Post("/api/deduction", new { farmerCode = "41", deductionTypeId = 2, amount = 100m, date = "2026-11-02" });
        await c.Post("/api/food-stock", new { name = "Sugras", date = "2026-11-01", quantity = 10m, buyRate = 20m, saleRate = 25m });
        // The new centre has only this one stock item, so the first row is Sugras.
        var stockId = (await c.Get("/api/food-stock")).Data().GetProperty("data")[0].GetProperty("id").GetInt32();
        await c.Post("/api/food-sales", new { foodStockId = stockId, farmerCode = "41", date = "2026-11-02", rate = 25m, quantity = 2m, cashPayment = false });
        await c.Post("/api/food-sales", new { foodStockId = stockId, farmerCode = "41", date = "2026-11-02", rate = 25m, quantity = 1m, cashPayment = true });
        // This 300 advance shows up as the row's balance and is not subtracted from payment, which
        // stays 650.
        await c.Post("/api/advance", new { farmerCode = "41", amount = 300m, date = "2026-11-01" });

        // Totals traced: deduction 100 + 2 × 25 = 150, total 800 − 150 = 650.
        var projected = (await c.Get("/api/invoice/projected?fromDate=2026-11-01&toDate=2026-11-15")).Data();
        Assert.Equal(1, projected.GetProperty("totalCount").GetInt32());
        var row = projected.GetProperty("data")[0];
        // 800 of milk; 100 deducted and 50 of cattle food on credit (the cash sale is not deducted)
        Assert.Equal((20m, 800m, 150m, 650m, 300m, 650m),
            (row.Dec("quantity"), row.Dec("milkAmount"), row.Dec("totalDeduction"), row.Dec("totalAmount"), row.Dec("balance"), row.Dec("payment")));

        // the same farmer twice: the second row is refused as a duplicate and not counted
        var generate = await c.Post("/api/invoice/generate", new { fromDate = "2026-11-01", toDate = "2026-11-15", rows = new[] { row, row } });
        Assert.Equal("1 invoice(s) generated.", generate.GetProperty("message").GetString());
        // Generating again for the same farmer and period is refused, and the generated farmer
        // drops out of the projection, whose count falls to 0.
        Assert.Equal("DUPLICATE", (await c.Post("/api/invoice/generate", new { fromDate = "2026-11-01", toDate = "2026-11-15", rows = new[] { row } })).Code());
        Assert.Equal(0, (await c.Get("/api/invoice/projected?fromDate=2026-11-01&toDate=2026-11-15")).Data().GetProperty("totalCount").GetInt32());
        // Exactly one invoice row with the projected payment exists, so the duplicate row in the
        // first request wrote nothing.
        Assert.Equal(1, await Api.SqlAsync<int>("SELECT COUNT(*) FROM FarmerInvoices WHERE FarmerId=@f AND Payment=650", ("@f", farmerId)));
    }
}
