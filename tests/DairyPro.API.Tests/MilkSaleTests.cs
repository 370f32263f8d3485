/*
 * Tests milk sold to customers. It covers customer records with codes and status counts, sales
 * paid in part, the sale rate chart, and invoices for a date range. Sale builds a morning cow-milk
 * sale whose amount is liter × rate. CustomerAsync adds a customer, then finds its id and code by
 * searching its name; sales refer to the customer by code, while invoices refer to it by id. The
 * invoice test follows one customer from projected figures, through a generated invoice, to a next
 * period that carries the unpaid total forward.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class MilkSaleTests
{
    static object Sale(int code, string date, decimal liter, decimal rate, decimal paid) => new
    {
        customerCode = code, date, shift = "Morning", milkType = "Cow", liter, fat = 4m, snf = 8.5m, clr = 28m,
        rate, amount = liter * rate, paid
    };

    record Customer(int Id, int Code);

    static async Task<Customer> CustomerAsync(HttpClient c, string name)
    {
        Assert.True((await c.Post("/api/milk-sale/customers", new { customerName = name, phoneNumber = "9000000002", milkType = "C", village = "Wai" })).Ok());
        var row = (await c.Get($"/api/milk-sale/customers?search={name}")).Data().GetProperty("data")[0];
        return new(row.GetProperty("id").GetInt32(), row.GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Customer_add_list_with_stats_update()
    {
        var c = await Api.CenterAsync();
        var first = await CustomerAsync(c, "Hotel Sai");
        var second = await CustomerAsync(c, "Kiran Sweets");
        // Codes are handed out in sequence, so the second customer's code is one above the first.
        Assert.Equal(first.Code + 1, second.Code);

        var update = await c.Put($"/api/milk-sale/customers/{second.Id}", new { customerName = "Kiran Sweets", milkType = "CB", status = "Inactive" });
        Assert.True(update.Ok(), update.ToString());
        var list = (await c.Get("/api/milk-sale/customers")).Data();
        // totalCount and total both count the two customers, and the status update makes one of
        // them inactive.
        Assert.Equal((2, 2, 1, 1), (list.GetProperty("totalCount").GetInt32(), list.GetProperty("total").GetInt32(),
                                    list.GetProperty("active").GetInt32(), list.GetProperty("inactive").GetInt32()));
        // The updated customer is listed second, after the one added first.
        Assert.Equal("Inactive", list.GetProperty("data")[1].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Sale_add_list_delete_and_an_unknown_customer_refused()
    {
        var c = await Api.CenterAsync();
        var customer = await CustomerAsync(c, "Hotel Sai");
        Assert.True((await c.Post("/api/milk-sale", Sale(customer.Code, "2026-12-03", 10m, 50m, 200m))).Ok());
        // Code + 1 belongs to no customer of this centre, so the sale answers NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await c.Post("/api/milk-sale", Sale(customer.Code + 1, "2026-12-03", 1m, 50m, 0m))).Code());

        var list = (await c.Get("/api/milk-sale?saleDate=2026-12-03&shift=Morning")).Data();
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        var sale = list.GetProperty("data")[0];
        // The amount is 10 × 50 = 500, and the balance is 500 − 200 paid = 300.
        Assert.Equal((500m, 300m), (sale.Dec("amount"), sale.Dec("balance")));
        Assert.Equal("Hotel Sai", sale.GetProperty("name").GetString());

        Assert.True((await c.Delete($"/api/milk-sale/{sale.GetProperty("id").GetInt32()}")).Ok());
        Assert.Equal(0, (await c.Get("/api/milk-sale?saleDate=2026-12-03")).Data().GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Sale_rate_chart_save_then_get()
    {
        var c = await Api.CenterAsync();
        // Before any chart is saved, the data field is null.
        Assert.Null((await c.Get("/api/milk-sale-rate-chart/2")).GetProperty("data").GetString());
        // fatStepsJson is sent as a JSON string and read back as one, while a chart saved without
        // a grid reads back "{}".
        var save = await c.Post("/api/milk-sale-rate-chart", new { milkTypeId = 2, chartType = "FAT_SNF", startingAmount = 45m, adjustmentValue = -1m, fatStepsJson = "[{\"FatValue\":6.0,\"StepAmount\":0.5}]" });
        Assert.True(save.Ok(), save.ToString());

        var chart = (await c.Get("/api/milk-sale-rate-chart/2")).Data();
        Assert.Equal((45m, -1m), (chart.Dec("startingAmount"), chart.Dec("adjustmentValue")));
        Assert.Contains("6.0", chart.GetProperty("fatStepsJson").GetString());
        Assert.Equal("{}", chart.GetProperty("gridJson").GetString());
    }

    [Fact]
    public async Task Invoice_projected_then_generated_then_pending_and_no_longer_projected()
    {
        var c = await Api.CenterAsync();
        var customer = await CustomerAsync(c, "Hotel Sai");
        await c.Post("/api/milk-sale", Sale(customer.Code, "2026-11-01", 10m, 50m, 100m));
        await c.Post("/api/milk-sale", Sale(customer.Code, "2026-11-10", 4m, 50m, 0m));
        await c.Post("/api/milk-sale", Sale(customer.Code, "2026-11-20", 2m, 50m, 0m));   // outside the first range

        var projected = (await c.Get("/api/milk-sale-invoice/projected?fromDate=2026-11-01&toDate=2026-11-15")).Data();
        Assert.Equal(1, projected.GetProperty("total").GetInt32());
        var row = projected.GetProperty("rows")[0];
        // Only the two sales inside the range count. That gives 10 + 4 = 14 litres, an amount of
        // 500 + 200 = 700 and cash of 100 from the first sale. With no earlier invoice, the total
        // is 700 − 100 + 0 = 600.
        Assert.Equal((14m, 700m, 100m, 0m, 600m), (row.Dec("Liter"), row.Dec("Amount"), row.Dec("CashReceived"), row.Dec("PrevAmount"), row.Dec("TotalAmount")));
        // A search on a name that does not match gives a total of zero.
        Assert.Equal(0, (await c.Get("/api/milk-sale-invoice/projected?fromDate=2026-11-01&toDate=2026-11-15&search=Kiran")).Data().GetProperty("total").GetInt32());

        var invoice = new
        {
            fromDate = "2026-11-01", toDate = "2026-11-15",
            rows = new[] { new { customerId = customer.Id, liter = 14m, amount = 700m, cashReceived = 100m, prevAmount = 0m, totalAmount = 600m } }
        };
        Assert.Equal("1 invoice(s) generated.", (await c.Post("/api/milk-sale-invoice/generate", invoice)).GetProperty("message").GetString());
        var again = await c.Post("/api/milk-sale-invoice/generate", invoice);   // the same period a second time
        Assert.False(again.Ok());
        // Generating the same period again is refused, and its message names the overlap.
        Assert.Equal("An invoice already covers this period.", again.GetProperty("message").GetString());

        var pending = (await c.Get("/api/milk-sale-invoice/pending?fromDate=2026-11-01&toDate=2026-11-30")).Data();
        // The generated invoice shows as pending, with its total of 600.
        Assert.Equal(600m, pending.GetProperty("rows")[0].Dec("TotalAmount"));
        // Once invoiced, the period is no longer projected.
        Assert.Equal(0, (await c.Get("/api/milk-sale-invoice/projected?fromDate=2026-11-01&toDate=2026-11-15")).Data().GetProperty("total").GetInt32());

        // the next period carries what the first invoice left unpaid
        var next = (await c.Get("/api/milk-sale-invoice/projected?fromDate=2026-11-16&toDate=2026-11-30")).Data().GetProperty("rows")[0];
        // The later period's total is the unpaid 600 carried forward plus its own 2 × 50 = 100
        // sale, giving 700.
        Assert.Equal((600m, 700m), (next.Dec("PrevAmount"), next.Dec("TotalAmount")));
        await c.Post("/api/milk-sale-invoice/generate", new { fromDate = "2026-11-16", toDate = "2026-11-30", rows = new[] { new { customerId = customer.Id, liter = 2m, amount = 100m, cashReceived = 0m, prevAmount = 600m, totalAmount = 700m } } });
        // The total counts both invoices even with pageSize 1, so it counts every matching row
        // rather than the page.
        Assert.Equal(2, (await c.Get("/api/milk-sale-invoice/pending?fromDate=2026-11-01&toDate=2026-11-30&pageSize=1")).Data().GetProperty("total").GetInt32());
    }
}
