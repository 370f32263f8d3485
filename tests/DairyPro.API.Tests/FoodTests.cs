/*
 * Tests food stock, sales of that stock to farmers, dealers and dealer payments. StockAsync adds
 * an item and finds its id by name in the stock list, and InStockAsync reads one item's current
 * stock figure. The sale test uses both to follow stock through a sale, a refused oversell, an
 * edit and a delete. Dealer payments are summed per dealer into credit, debit and their
 * difference.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class FoodTests
{
    static async Task<int> StockAsync(HttpClient c, string name, decimal quantity)
    {
        // Every item gets a buy rate of 20 and a sale rate of 25, so the sales below at 25 match
        // the item's sale rate.
        Assert.True((await c.Post("/api/food-stock", new { name, date = "2026-12-01", quantity, buyRate = 20m, saleRate = 25m })).Ok());
        return (await c.Get("/api/food-stock")).Data().GetProperty("data").EnumerateArray()
            .First(s => s.GetProperty("name").GetString() == name).GetProperty("id").GetInt32();
    }

    static async Task<decimal> InStockAsync(HttpClient c, int id) =>
        (await c.Get("/api/food-stock")).Data().GetProperty("data").EnumerateArray()
            .First(s => s.GetProperty("id").GetInt32() == id).Dec("stock");

    [Fact]
    public async Task Stock_add_list_update_delete()
    {
        var c = await Api.CenterAsync();
        var id = await StockAsync(c, "Pashu Aahar", 100m);
        // The stockOnly filter counts this item, which holds 100, while a search on another name
        // finds nothing.
        Assert.Equal(1, (await c.Get("/api/food-stock?stockOnly=true")).Data().GetProperty("total").GetInt32());
        Assert.Equal(0, (await c.Get("/api/food-stock?search=Sugras")).Data().GetProperty("data").GetArrayLength());

        Assert.True((await c.Put($"/api/food-stock/{id}", new { name = "Pashu Aahar Gold", date = "2026-12-02", quantity = 120m, buyRate = 21m, saleRate = 26m })).Ok());
        var row = (await c.Get("/api/food-stock")).Data().GetProperty("data")[0];
        // The update replaces the quantity, so stock reads 120 rather than 100 plus 120.
        Assert.Equal(("Pashu Aahar Gold", 120m, 26m), (row.GetProperty("name").GetString(), row.Dec("stock"), row.Dec("saleRate")));

        Assert.True((await c.Delete($"/api/food-stock/{id}")).Ok());
        Assert.Equal(0, (await c.Get("/api/food-stock")).Data().GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task A_sale_moves_the_stock_is_refused_above_it_and_gives_it_back_when_deleted()
    {
        var c = await Api.CenterAsync();
        await c.AddFarmerAsync("12");
        var stock = await StockAsync(c, "Sugras", 50m);
        // sale is an anonymous object, so each with below copies it with a single field changed.
        var sale = new { foodStockId = stock, farmerCode = "12", date = "2026-12-03", rate = 25m, quantity = 20m, receiptNo = "R1", cashPayment = false };
        Assert.True((await c.Post("/api/food-sales", sale)).Ok());
        // Selling 20 of the 50 leaves 30.
        Assert.Equal(30m, await InStockAsync(c, stock));
        // A quantity of 31 is one more than the 30 left, so it is refused with INSUFFICIENT_STOCK.
        Assert.Equal("INSUFFICIENT_STOCK", (await c.Post("/api/food-sales", sale with { quantity = 31m })).Code());
        // A farmer code that no farmer has answers NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await c.Post("/api/food-sales", sale with { farmerCode = "99" })).Code());

        var sales = (await c.Get("/api/food-sales?fromDate=2026-12-01&toDate=2026-12-31&search=Jadhav")).Data();
        Assert.Equal(1, sales.GetProperty("total").GetInt32());
        var row = sales.GetProperty("data")[0];
        // The amount of 500 is 20 × 25, and the farmer name is the full name followed directly by
        // the code.
        Assert.Equal(("Sunil Jadhav12", "Sugras", 500m), (row.GetProperty("farmerName").GetString(), row.GetProperty("food").GetString(), row.Dec("amount")));

        var id = row.GetProperty("id").GetInt32();
        // Editing the sale to 50 takes stock from 30 to 0: the old 20 is given back before the new
        // 50 is taken, not 50 taken on top.
        Assert.True((await c.Put($"/api/food-sales/{id}", sale with { quantity = 50m })).Ok());
        Assert.Equal(0m, await InStockAsync(c, stock));
        // With nothing left, the item drops out of the stockOnly list.
        Assert.Equal(0, (await c.Get("/api/food-stock?stockOnly=true")).Data().GetProperty("data").GetArrayLength());
        Assert.True((await c.Delete($"/api/food-sales/{id}")).Ok());
        // Deleting the sale returns all 50 to stock.
        Assert.Equal(50m, await InStockAsync(c, stock));
    }

    [Fact]
    public async Task Dealer_add_list_with_stats_update_delete()
    {
        var c = await Api.CenterAsync();
        Assert.True((await c.Post("/api/food-dealers", new { name = "Godrej Agrovet", mobile = "9000000003", village = "Satara" })).Ok());
        Assert.True((await c.Post("/api/food-dealers", new { name = "Baramati Feeds", status = "Inactive" })).Ok());

        var list = (await c.Get("/api/food-dealers")).Data();
        // The first dealer has no status and counts as active and the second was posted Inactive,
        // giving two in total, one active and one inactive.
        Assert.Equal((2, 1, 1), (list.GetProperty("total").GetInt32(), list.GetProperty("active").GetInt32(), list.GetProperty("inactive").GetInt32()));
        var dealer = list.GetProperty("data")[0];
        // The first dealer listed carries code 1.
        Assert.Equal((1, "Godrej Agrovet"), (dealer.GetProperty("code").GetInt32(), dealer.GetProperty("name").GetString()));

        var id = dealer.GetProperty("id").GetInt32();
        Assert.True((await c.Put($"/api/food-dealers/{id}", new { name = "Godrej Agrovet Ltd", status = "Active" })).Ok());
        Assert.Equal("Godrej Agrovet Ltd", (await c.Get("/api/food-dealers?search=Ltd")).Data().GetProperty("data")[0].GetProperty("name").GetString());
        // A search on a term that neither dealer matches returns an empty page.
        Assert.Equal(0, (await c.Get("/api/food-dealers?search=Kolhapur")).Data().GetProperty("data").GetArrayLength());
        Assert.True((await c.Delete($"/api/food-dealers/{id}")).Ok());
        // After the delete, only the second dealer remains in the total.
        Assert.Equal(1, (await c.Get("/api/food-dealers")).Data().GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Payments_of_both_types_give_the_dealers_credit_debit_and_total()
    {
        var c = await Api.CenterAsync();
        await c.Post("/api/food-dealers", new { name = "Godrej Agrovet" });
        await c.Post("/api/food-dealers", new { name = "Baramati Feeds" });   // nothing owed: listed only with includePaid
        var dealerId = (await c.Get("/api/food-dealers")).Data().GetProperty("data")[0].GetProperty("id").GetInt32();
        // A Credit of 5000 and a Debit of 3000 give a totalAmount of 5000 − 3000 = 2000, and a
        // type other than these two answers INVALID_TYPE.
        Assert.True((await c.Post("/api/food-dealer-payments", new { dealerId, date = "2026-12-01", amount = 5000m, type = "Credit" })).Ok());
        Assert.True((await c.Post("/api/food-dealer-payments", new { dealerId, date = "2026-12-05", amount = 3000m, type = "Debit", note = "cash" })).Ok());
        Assert.Equal("INVALID_TYPE", (await c.Post("/api/food-dealer-payments", new { dealerId, date = "2026-12-05", amount = 1m, type = "Cash" })).Code());

        var unpaid = (await c.Get("/api/food-dealer-payments")).Data();
        // Without includePaid only the dealer with a balance is listed, and total counts that one
        // dealer.
        Assert.Equal((1, 1), (unpaid.GetProperty("total").GetInt32(), unpaid.GetProperty("data").GetArrayLength()));
        Assert.Equal(2, (await c.Get("/api/food-dealer-payments?includePaid=true")).Data().GetProperty("data").GetArrayLength());
        var row = unpaid.GetProperty("data")[0];
        Assert.Equal(("Godrej Agrovet", 5000m, 3000m, 2000m), (row.GetProperty("vendorName").GetString(), row.Dec("credit"), row.Dec("debit"), row.Dec("totalAmount")));

        // No payment id is returned by the list, so the debit's id is read from the table.
        var paymentId = await Api.SqlAsync<int>("SELECT TOP 1 Id FROM FoodDealerPayments WHERE DealerId=@d AND Type='Debit'", ("@d", dealerId));
        Assert.True((await c.Delete($"/api/food-dealer-payments/{paymentId}")).Ok());
        // With the debit removed, the total goes back to the 5000 credit.
        Assert.Equal(5000m, (await c.Get("/api/food-dealer-payments")).Data().GetProperty("data")[0].Dec("totalAmount"));
    }
}
