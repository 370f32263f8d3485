/*
 * Covers farmer records through the API. One test runs the whole cycle of add, read, update,
 * search, active toggle, stats and delete. Another checks the rules on farmer codes, and a third
 * checks that one centre's farmers stay hidden from another. Farmers are added with
 * AddFarmerAsync, which returns the new farmer's id.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class FarmerTests
{
    [Fact]
    public async Task Farmer_add_search_get_update_toggle_stats_delete()
    {
        var c = await Api.CenterAsync();
        var id = await c.AddFarmerAsync("101", "9123456789");

        var farmer = (await c.Get($"/api/farmer/{id}")).Data();
        Assert.Equal("101", farmer.GetProperty("farmerCode").GetString());
        Assert.True(farmer.GetProperty("isActive").GetBoolean());

        var update = await c.Put("/api/farmer", new { farmerId = id, farmerCode = "101", firstName = "Sunita", lastName = "Jadhav", milkTypeId = 2 });
        Assert.True(update.Ok(), update.ToString());
        // A search on the new first name finds the updated farmer.
        Assert.Equal("Sunita", (await c.Get("/api/farmer?search=Sunita")).Data()[0].GetProperty("firstName").GetString());

        // A single toggle makes the farmer inactive, so stats count one in total, none active and
        // one inactive.
        Assert.True((await c.Put($"/api/farmer/{id}/toggle-active")).Ok());
        var stats = (await c.Get("/api/farmer/stats")).Data();
        Assert.Equal((1, 0, 1), (stats.GetProperty("total").GetInt32(), stats.GetProperty("active").GetInt32(), stats.GetProperty("inactive").GetInt32()));

        Assert.True((await c.Delete($"/api/farmer/{id}")).Ok());
        Assert.Equal(0, (await c.Get("/api/farmer")).Data().GetArrayLength());
        // Once deleted, the farmer's id answers NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await c.Get($"/api/farmer/{id}")).Code());
    }

    [Fact]
    public async Task A_used_code_is_refused_and_an_empty_code_gets_the_next_one()
    {
        var c = await Api.CenterAsync();
        await c.AddFarmerAsync("7");
        var dup = await c.Post("/api/farmer", new { farmerCode = "7", firstName = "A", lastName = "B", milkTypeId = 1 });
        Assert.Equal("DUPLICATE_CODE", dup.Code());

        // An empty code is given the next code after 7, so this farmer gets 8.
        Assert.True((await c.Post("/api/farmer", new { farmerCode = "", firstName = "A", lastName = "B", milkTypeId = 1 })).Ok());
        var eighth = (await c.Get("/api/farmer?search=A B")).Data()[0];
        Assert.Equal("8", eighth.GetProperty("farmerCode").GetString());
        // A code of 7 with a leading space is still refused as DUPLICATE_CODE on update, so the
        // space does not make it a different code.
        var padded = await c.Put("/api/farmer", new { farmerId = eighth.GetProperty("farmerId").GetInt32(), farmerCode = " 7", firstName = "A", lastName = "B", milkTypeId = 1 });
        Assert.Equal("DUPLICATE_CODE", padded.Code());
    }

    [Fact]
    public async Task One_centre_does_not_see_another_centres_farmers()
    {
        var mine = await Api.CenterAsync();
        var id = await mine.AddFarmerAsync("1");
        var other = await Api.CenterAsync();
        // The second centre finds the farmer neither by id nor in its own list.
        Assert.Equal("NOT_FOUND", (await other.Get($"/api/farmer/{id}")).Code());
        Assert.Equal(0, (await other.Get("/api/farmer")).Data().GetArrayLength());
    }
}
