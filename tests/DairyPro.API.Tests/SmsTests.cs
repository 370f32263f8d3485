/*
 * Tests the SMS queue that collection entries feed. Each collection queues one pending message.
 * Retry sends pending messages through a mock gateway, reset-failed puts a failed one back in the
 * queue, and the phone-side endpoints mark messages sent one at a time or in bulk. PendingIdsAsync
 * lists the ids still waiting, and the last test checks that marking is limited to the centre that
 * owns the message.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class SmsTests
{
    // A centre with one farmer who has a mobile number and the given number of collections (one SMS each)
    static async Task<HttpClient> CentreWithSmsAsync(int count)
    {
        var c = await Api.CenterAsync();
        var farmerId = await c.AddFarmerAsync("1", "9123456781");
        // Each collection uses a new shift number for the same farmer and date, because a repeated
        // farmer, date and shift would be refused as a duplicate.
        for (int shift = 1; shift <= count; shift++)
            await c.Post("/api/collection", new { farmerId, shift, milkTypeId = 1, quantity = 5m, fat = 4m, snf = 8.5m, rate = 35m, amount = 175m, collectionDate = "2026-12-05" });
        return c;
    }

    static async Task<int[]> PendingIdsAsync(HttpClient c) =>
        (await c.Get("/api/sms-queue/pending")).Data().EnumerateArray().Select(s => s.GetProperty("smsId").GetInt32()).ToArray();

    [Fact]
    public async Task A_queued_sms_is_pending_everywhere_until_retry_sends_it_through_the_mock()
    {
        var c = await CentreWithSmsAsync(1);
        // The one message counts as pending in the log filter, the SMS stats and the queue stats
        // alike.
        Assert.Equal(1, (await c.Get("/api/sms/logs?status=PENDING")).Data().GetProperty("totalCount").GetInt32());
        Assert.Equal(1, (await c.Get("/api/sms/stats")).Data().GetProperty("pending").GetInt32());
        Assert.Equal(1, (await c.Get("/api/sms-queue/stats")).Data().GetProperty("totalPending").GetInt32());
        var pending = (await c.Get("/api/sms-queue/pending")).Data()[0];
        Assert.Equal("COLLECTION", pending.GetProperty("smsType").GetString());
        Assert.Equal("Collection", pending.GetProperty("refType").GetString());

        // Retry sends the pending message through the mock, which leaves a gateway id starting
        // MOCK_ and an attempt count of 1.
        Assert.True((await c.Post("/api/sms/retry", new { })).Ok());
        var sms = (await c.Get("/api/sms/logs")).Data().GetProperty("data")[0];
        Assert.Equal("SENT", sms.GetProperty("status").GetString());
        Assert.StartsWith("MOCK_", sms.GetProperty("gatewayMsgId").GetString());
        Assert.Equal(1, sms.GetProperty("attemptCount").GetInt32());
        var stats = (await c.Get("/api/sms/stats")).Data();
        Assert.Equal((0, 1), (stats.GetProperty("pending").GetInt32(), stats.GetProperty("sent").GetInt32()));
        Assert.Empty(await PendingIdsAsync(c));
    }

    [Fact]
    public async Task Reset_failed_brings_a_failed_sms_back_to_pending()
    {
        var c = await CentreWithSmsAsync(1);
        var id = (await PendingIdsAsync(c))[0];
        // Setting it to FAILED with three attempts removes it from the pending list and counts it
        // under failed.
        await Api.SqlAsync<int>("UPDATE SmsLogs SET Status='FAILED', AttemptCount=3 WHERE SmsId=@id", ("@id", id));
        Assert.Empty(await PendingIdsAsync(c));
        Assert.Equal(1, (await c.Get("/api/sms/stats")).Data().GetProperty("failed").GetInt32());

        // reset-failed takes the id as a query parameter and puts that message back on the pending
        // list.
        Assert.True((await c.Post($"/api/sms/reset-failed?smsId={id}", new { })).Ok());
        Assert.Equal(new[] { id }, await PendingIdsAsync(c));

        // This mark-sent takes the id in the body, while the queue's mark-sent takes it in the
        // path.
        Assert.True((await c.Post("/api/sms/mark-sent", new { smsId = id })).Ok());
        Assert.Equal("SENT", (await c.Get("/api/sms/logs")).Data().GetProperty("data")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task The_phone_marks_one_and_then_several_as_sent()
    {
        var c = await CentreWithSmsAsync(3);
        var ids = await PendingIdsAsync(c);
        Assert.Equal(3, ids.Length);

        Assert.True((await c.Put($"/api/sms-queue/mark-sent/{ids[0]}")).Ok());
        // After the first is marked, the pending list holds exactly the other two, in the same
        // order.
        Assert.Equal(ids[1..], await PendingIdsAsync(c));
        Assert.True((await c.Put("/api/sms-queue/mark-sent-bulk", new { smsIds = ids[1..] })).Ok());
        Assert.Equal(0, (await c.Get("/api/sms-queue/stats")).Data().GetProperty("totalPending").GetInt32());
        Assert.Equal(3, (await c.Get("/api/sms/logs?status=SENT")).Data().GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task One_centre_cannot_mark_another_centres_sms()
    {
        var c = await CentreWithSmsAsync(1);
        var id = (await PendingIdsAsync(c))[0];
        var other = await Api.CenterAsync();

        // All three marking routes answer NOT_FOUND to another centre, and the message stays
        // pending for the centre that owns it.
        Assert.Equal("NOT_FOUND", (await other.Put($"/api/sms-queue/mark-sent/{id}")).Code());
        Assert.Equal("NOT_FOUND", (await other.Put("/api/sms-queue/mark-sent-bulk", new { smsIds = new[] { id } })).Code());
        Assert.Equal("NOT_FOUND", (await other.Post("/api/sms/mark-sent", new { smsId = id })).Code());
        Assert.Equal(new[] { id }, await PendingIdsAsync(c));
    }
}
