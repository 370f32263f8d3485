/*
 * Exercises the centre endpoints end to end. Profile, billing and location writes are read back
 * through one info call, and a setting written twice under one key keeps only the later value.
 * Users are added, listed and deleted, with duplicate and missing cases checked, and subscriptions
 * are listed by payment. Each test takes its own centre from Api.CenterAsync. Some tests change
 * rows directly with SQL between requests to set up the state the next request reads.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class CenterTests
{
    [Fact]
    public async Task Centre_info_billing_and_location_updates_read_back()
    {
        var c = await Api.CenterAsync();
        var update = await c.Put("/api/center-info", new
        {
            centerNameMT = "शिव डेअरी", centerNameEn = "Shiv Dairy Wai", village = "Wai", taluka = "Wai",
            district = "Satara", state = "Maharashtra", chillingCenter = "Satara CC", status = "Active"
        });
        // The update reply is passed as the assertion message, so a refusal shows the API's answer
        // in the test output.
        Assert.True(update.Ok(), update.ToString());
        Assert.True((await c.Put("/api/center-billing", new { name = "Shiv Dairy", gstin = "27ABCDE1234F1Z5" })).Ok());
        Assert.True((await c.Put("/api/center-location", new { latitude = "17.95", longitude = "73.89" })).Ok());

        // Billing and location are written through separate endpoints but read back through
        // center-info. There the GSTIN appears under billingGstin and the latitude comes back as
        // the same string that was sent.
        var info = (await c.Get("/api/center-info")).Data();
        Assert.Equal("शिव डेअरी", info.GetProperty("centerNameMT").GetString());
        Assert.Equal("Satara", info.GetProperty("district").GetString());
        Assert.Equal("27ABCDE1234F1Z5", info.GetProperty("billingGstin").GetString());
        Assert.Equal("17.95", info.GetProperty("latitude").GetString());
    }

    [Fact]
    public async Task A_user_without_a_centre_gets_answers_not_a_server_error()
    {
        var (c, mobile) = await Api.RegisterAsync();
        // The user's CenterId is cleared in the table and the user then logs in again, so the
        // requests that follow are made as a user whose row has no centre.
        await Api.SqlAsync<int>("UPDATE Users SET CenterId=NULL WHERE MobileNumber=@m", ("@m", mobile));
        Assert.True((await c.LoginAsync(mobile)).Ok());

        await c.Get("/api/center-info");
        await c.Get("/api/advance");
    }

    [Fact]
    public async Task Settings_are_saved_by_key()
    {
        var c = await Api.CenterAsync();
        await c.Put("/api/center-settings", new { key = "PrintSlip", value = "Yes" });
        await c.Put("/api/center-settings", new { key = "PrintSlip", value = "No" });

        // Writing the same key twice must leave a single row holding the later value, so settings
        // are replaced by key rather than appended.
        var settings = (await c.Get("/api/center-settings")).Data();
        Assert.Equal(1, settings.GetArrayLength());
        Assert.Equal("No", settings[0].GetProperty("settingValue").GetString());
    }

    [Fact]
    public async Task Users_are_added_listed_after_the_owner_and_deleted()
    {
        var c = await Api.CenterAsync();
        Assert.True((await c.Post("/api/center-users", new { name = "Anil", mobile = "9000000001", role = "Operator" })).Ok());
        // Posting the same mobile a second time is refused with DUPLICATE.
        Assert.Equal("DUPLICATE", (await c.Post("/api/center-users", new { name = "Anil", mobile = "9000000001", role = "Operator" })).Code());

        var users = (await c.Get("/api/center-users")).Data();
        // Only one user was added, yet two are listed: the owner comes first and the added
        // operator is at index 1, whose id is used for the deletes.
        Assert.Equal(2, users.GetArrayLength());
        Assert.Equal("Owner", users[0].GetProperty("role").GetString());
        var id = users[1].GetProperty("id").GetInt32();

        Assert.True((await c.Delete($"/api/center-users/{id}")).Ok());
        Assert.Equal(1, (await c.Get("/api/center-users")).Data().GetArrayLength());
        // Deleting the same id a second time answers NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await c.Delete($"/api/center-users/{id}")).Code());
    }

    [Fact]
    public async Task A_new_subscription_is_the_active_one_and_in_the_history()
    {
        var c = await Api.CenterAsync();
        await c.Post("/api/center-subscriptions", new { planName = "Basic", amount = 999m, fromDate = "2026-01-01", toDate = "2026-06-30" });
        await c.Post("/api/center-subscriptions", new { planName = "Pro", amount = 1999m, fromDate = "2026-07-01", toDate = "2026-12-31" });

        // paid in different months, on an earlier day of the later month: newest first all the same
        await Api.SqlAsync<int>("UPDATE CenterSubscriptions SET TransactionDate = CASE PlanName WHEN 'Basic' THEN '2026-01-20' ELSE '2026-02-05' END WHERE Amount IN (999, 1999)");
        var history = (await c.Get("/api/center-subscriptions")).Data();
        // History items expose the plan under name, and the expected order is Pro then Basic.
        Assert.Equal(new[] { "Pro", "Basic" }, history.EnumerateArray().Select(h => h.GetProperty("name").GetString()));

        var info = (await c.Get("/api/center-info")).Data();
        // Pro, the plan with both the later period and the later payment, is the one center-info
        // reports as current. Its period is written day/month/year, with To between the two dates.
        Assert.Equal("Pro", info.GetProperty("subscriptionName").GetString());
        Assert.Equal("01/07/2026 To 31/12/2026", info.GetProperty("subscriptionPeriod").GetString());
    }
}
