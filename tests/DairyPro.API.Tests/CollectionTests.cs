/*
 * Drives milk collection through the API. A steps rate chart or an imported Excel grid sets the
 * rate for a FAT/SNF pair. Entries are then added, listed, summed in stats, adjusted and deleted,
 * and update-rates rewrites stored entries from the current chart. Steps is the shared chart
 * payload, and Entry builds one morning entry for a farmer whose amount is rate times quantity.
 * Several assertions use the exact figures the chart arithmetic yields, so changing Steps or
 * Entry's defaults means reworking those hand-worked sums.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Xunit;

namespace DairyPro.API.Tests;

public class CollectionTests
{
    // Cow chart: 30 + FAT steps (3.0→4.0 at 0.50, 4.0→5.0 at 0.30 a tenth) + SNF steps (8.0→9.0 at 0.20) + 1 adjustment
    static readonly object Steps = new
    {
        milkTypeId = 1, chartType = "FAT_SNF_STEPS", startingAmount = 30m, adjustmentValue = 1m,
        fatSteps = new[] { new { fatValue = 3.0m, stepAmount = 0.5m }, new { fatValue = 4.0m, stepAmount = 0.3m }, new { fatValue = 5.0m, stepAmount = 0m } },
        snfSteps = new[] { new { snfValue = 8.0m, stepAmount = 0.2m }, new { snfValue = 9.0m, stepAmount = 0m } }
    };

    /// <summary>
    /// The defaults match each other: FAT 4.5 and SNF 8.5 are the values Steps prices at 38.5, and
    /// 38.5 × 10 gives an amount of 385. Shift 1 is listed back as Morning.
    /// </summary>
    static object Entry(int farmerId, decimal rate = 38.5m, decimal qty = 10m) => new
    {
        farmerId, shift = 1, milkTypeId = 1, quantity = qty, fat = 4.5m, snf = 8.5m, clr = 28m,
        rate, amount = rate * qty, collectionDate = "2026-12-01"
    };

    [Fact]
    public async Task Saved_steps_give_the_rate_worked_out_by_hand()
    {
        var c = await Api.CenterAsync();
        Assert.True((await c.Post("/api/RateChart", Steps)).Ok());

        // 30 + (10 × 0.50 + 5 × 0.30) + 5 × 0.20 + 1 = 38.50
        Assert.Equal(38.5m, (await c.Get("/api/collection/rate?milkTypeId=1&fat=4.5&snf=8.5")).Data().GetDecimal());
        // Reading the chart back shows all three fat steps kept, including the closing step of 0,
        // and the first SNF step still at 0.2.
        var chart = (await c.Get("/api/RateChart/1")).Data();
        Assert.Equal(3, chart.GetProperty("fatSteps").GetArrayLength());
        Assert.Equal(0.2m, chart.GetProperty("snfSteps")[0].Dec("stepAmount"));
    }

    [Fact]
    public async Task The_demo_excel_imported_gives_the_grids_rate()
    {
        var c = await Api.CenterAsync();
        // The demo workbook for milk type 1 is downloaded and sent straight back as a multipart
        // upload under the field name file. The import is therefore checked against a grid the API
        // itself produced.
        var excel = await c.GetByteArrayAsync("/api/RateChart/demo/1");
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(excel);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(file, "file", "cow.xlsx");
        // The upload goes through PostAsync rather than c.Post, so the reply body is parsed into
        // JSON by hand.
        var import = JsonDocument.Parse(await (await c.PostAsync("/api/RateChart/import/1", form)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(import.Ok(), import.ToString());

        // demo cell FAT 3.5 / SNF 8.5: 17.60 + (10 × 2.50 + 5 × 2.00) + (10 × 0.50 + 5 × 0.30) = 59.10
        Assert.Equal(59.10m, (await c.Get("/api/collection/rate?milkTypeId=1&fat=3.5&snf=8.5")).Data().GetDecimal());
        var chart = (await c.Get("/api/RateChart/1")).Data();
        // An imported workbook sets the chart type to EXCEL, and its rateChartId is used below to
        // break the stored grid.
        Assert.Equal("EXCEL", chart.GetProperty("chartType").GetString());

        // a stored grid that no longer parses is an error, not a rate of 0 written over the collections
        var farmerId = await c.AddFarmerAsync("5");
        await c.Post("/api/collection", Entry(farmerId));
        // The stored JSON is cut off just after its first key, so it can no longer be parsed.
        await Api.SqlAsync<int>("UPDATE RateCharts SET GridJson='{\"data\":{\"3.5\":' WHERE RateChartId=@id", ("@id", chart.GetProperty("rateChartId").GetInt32()));
        Assert.Equal("EXCEPTION", (await c.Get("/api/collection/rate?milkTypeId=1&fat=3.5&snf=8.5")).Code());
        Assert.Equal("EXCEPTION", (await c.Post("/api/collection/update-rates", new { date = "2026-12-01" })).Code());
        // After update-rates answers EXCEPTION, the entry still holds the 38.5 it was posted with.
        Assert.Equal(38.5m, (await c.Get("/api/collection?date=2026-12-01")).Data().GetProperty("data")[0].Dec("rate"));
    }

    [Fact]
    public async Task Collection_add_list_stats_update_delete()
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("5");
        // Looking up farmer code 5 returns the same id that AddFarmerAsync gave back.
        Assert.Equal(farmerId, (await c.Get("/api/collection/farmer/5")).Data().GetProperty("farmerId").GetInt32());
        Assert.True((await c.Post("/api/collection", Entry(farmerId))).Ok());

        var list = (await c.Get("/api/collection?date=2026-12-01&shift=1")).Data();
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        var row = list.GetProperty("data")[0];
        // The amount of 385 is Entry's 38.5 × 10.
        Assert.Equal(385m, row.Dec("amount"));
        Assert.Equal("Morning", row.GetProperty("shiftName").GetString());
        var stats = (await c.Get("/api/collection/stats?date=2026-12-01")).Data();
        Assert.Equal(10m, stats.Dec("totalQuantity"));
        Assert.Equal(1, stats.GetProperty("morningCount").GetInt32());

        var id = row.GetProperty("collectionId").GetInt32();
        // Only the quantity changes, to 12, and the amount of 462 is 12 × 38.5.
        var update = await c.Put("/api/collection", new { collectionId = id, quantity = 12m, fat = 4.5m, snf = 8.5m, clr = 28m, rate = 38.5m, amount = 462m });
        Assert.True(update.Ok(), update.ToString());
        var adjustment = (await c.Get("/api/collection/adjustment?date=2026-12-01&farmerCode=5")).Data();
        Assert.Equal(462m, adjustment.GetProperty("data")[0].Dec("amount"));
        // An adjustment query with another farmer code finds no rows, so results are filtered by
        // code as well as by date.
        Assert.Equal(0, (await c.Get("/api/collection/adjustment?date=2026-12-01&farmerCode=6")).Data().GetProperty("totalCount").GetInt32());

        Assert.True((await c.Delete($"/api/collection/{id}")).Ok());
        Assert.Equal(0, (await c.Get("/api/collection?date=2026-12-01")).Data().GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task A_second_entry_for_the_same_farmer_date_and_shift_is_refused()
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("5");
        await c.Post("/api/collection", Entry(farmerId));
        // The same Entry posted again is refused with DUPLICATE, because farmer, date and shift
        // all match.
        Assert.Equal("DUPLICATE", (await c.Post("/api/collection", Entry(farmerId))).Code());
    }

    [Fact]
    public async Task Update_rates_recomputes_rate_and_amount_from_the_chart()
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("5");
        // The entry is saved at rate 0 before any chart exists and the chart is posted afterwards.
        // Only update-rates can then bring the rate to 38.5 and the amount to 385.
        await c.Post("/api/collection", Entry(farmerId, rate: 0m));
        await c.Post("/api/RateChart", Steps);

        Assert.True((await c.Post("/api/collection/update-rates", new { date = "2026-12-01" })).Ok());
        var row = (await c.Get("/api/collection?date=2026-12-01")).Data().GetProperty("data")[0];
        Assert.Equal(38.5m, row.Dec("rate"));
        Assert.Equal(385m, row.Dec("amount"));
        // A date with no entries answers NO_DATA.
        Assert.Equal("NO_DATA", (await c.Post("/api/collection/update-rates", new { date = "2026-12-02" })).Code());
    }

    [Fact]
    public async Task Adding_a_collection_queues_one_sms_that_greets_the_farmer()
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("99999", "9123456780");   // a code that is not the farmer's id
        await c.Post("/api/collection", Entry(farmerId));

        var logs = (await c.Get("/api/sms/logs")).Data();
        Assert.Equal(1, logs.GetProperty("totalCount").GetInt32());
        var sms = logs.GetProperty("data")[0];
        // The greeting puts the farmer's code directly after the full name with no space, then the
        // date as day/month/year and the shift name.
        Assert.StartsWith("Dear Sunil Jadhav99999, Collection 01/12/2026 Morning", sms.GetProperty("message").GetString());
        // The message is only queued: it stays PENDING and is addressed to the farmer's own
        // mobile.
        Assert.Equal("PENDING", sms.GetProperty("status").GetString());
        Assert.Equal("9123456780", sms.GetProperty("mobileNumber").GetString());
    }
}
