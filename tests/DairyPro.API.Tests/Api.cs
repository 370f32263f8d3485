/*
 * Test helpers that host the API in-process through WebApplicationFactory and send JSON requests
 * with HttpClient. They unwrap the response envelope (success, errorCode, data) and read values a
 * client never receives, such as OTP codes, straight from the database. Tests usually call
 * CenterAsync, which chains RegisterAsync (reading the OTP through OtpAsync) and then LoginAsync,
 * which stores the bearer token on that client so later calls on it are authenticated. All helpers
 * share one Factory, so every test runs against the same application instance and database.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DairyPro.API.Tests;

// Calls the API over HTTP as a client does, on the program's own wiring,
// against the running SQL Server stand-in and MariaDB (stubs/sqlserver/start.sh).
public static class Api
{
    /// <summary>
    /// One host for the whole test run; every client and every SqlAsync call take their wiring and
    /// connection string from it.
    /// </summary>
    static readonly WebApplicationFactory<Program> Factory = new();

    /// <summary>
    /// Each call returns a new client with no Authorization header.
    /// </summary>
    public static HttpClient Client() => Factory.CreateClient();

    /// <summary>
    /// Ten digits starting with 8: Next gives 0 to 999,999,999, padded to nine digits, so 42
    /// becomes 8000000042.
    /// </summary>
    public static string NewMobile() => "8" + Random.Shared.Next(0, 1_000_000_000).ToString("D9");

    // A value read or written straight in the database, as a person would with the mysql client
    public static async Task<T?> SqlAsync<T>(string sql, params (string Name, object Value)[] args)
    {
        // Uses the connection string the running application was configured with, and opens a new
        // connection for each call.
        var cs = Factory.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection");
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        // Only the first column of the first row comes back; an UPDATE yields no row, so callers
        // get default, 0 for int.
        var result = await cmd.ExecuteScalarAsync();
        // Null and DBNull become default; other values are converted to T, for example a COUNT(*)
        // read as int or an OtpCode read as string.
        return result is null or DBNull ? default : (T)Convert.ChangeType(result, typeof(T));
    }

    /// <summary>
    /// Highest OtpId first, so once a second OTP is sent for the same number, such as a
    /// forgot-password one, the newest code is returned.
    /// </summary>
    public static Task<string?> OtpAsync(string mobile) =>
        SqlAsync<string>("SELECT TOP 1 OtpCode FROM OtpRequests WHERE MobileNumber=@m ORDER BY OtpId DESC", ("@m", mobile));

    public static async Task<JsonElement> Send(this HttpClient c, HttpMethod method, string url, object? body = null)
    {
        // Without a body the request has no content; otherwise the object, whether an anonymous
        // type or a JsonElement, is serialized as JSON.
        using var req = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        using var resp = await c.SendAsync(req);
        // Only the HTTP status is asserted: business errors arrive in successful responses, and
        // tests read them through Ok and Code.
        Assert.True(resp.IsSuccessStatusCode, $"{method} {url}: {(int)resp.StatusCode}");
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static Task<JsonElement> Get(this HttpClient c, string url) => c.Send(HttpMethod.Get, url);
    public static Task<JsonElement> Post(this HttpClient c, string url, object body) => c.Send(HttpMethod.Post, url, body);
    /// <summary>
    /// PUT always sends a body, an empty JSON object when none is given.
    /// </summary>
    public static Task<JsonElement> Put(this HttpClient c, string url, object? body = null) => c.Send(HttpMethod.Put, url, body ?? new { });
    public static Task<JsonElement> Delete(this HttpClient c, string url) => c.Send(HttpMethod.Delete, url);

    /// <summary>
    /// These read fields of the response envelope; GetProperty throws if the field is absent.
    /// </summary>
    public static bool Ok(this JsonElement e) => e.GetProperty("success").GetBoolean();
    public static string Code(this JsonElement e) => e.GetProperty("errorCode").GetString()!;
    public static JsonElement Data(this JsonElement e) => e.GetProperty("data");
    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    // register → verify → complete with a fresh mobile number; the client is not logged in yet
    public static async Task<(HttpClient Client, string Mobile)> RegisterAsync()
    {
        var c = Client();
        var mobile = NewMobile();
        Assert.True((await c.Post("/api/auth/register/send-otp", new { mobileNumber = mobile })).Ok());
        Assert.True((await c.Post("/api/auth/register/verify-otp", new { mobileNumber = mobile, otpCode = await OtpAsync(mobile) })).Ok());
        var done = await c.Post("/api/auth/register/complete", new
        {
            firstName = "Ramesh", lastName = "Patil", mobileNumber = mobile, password = "Secret@123", langId = 1,
            centerName = "Shiv Dairy", village = "Wai", stateId = 1,
            collectionTypeId = 1, milkRateTypeId = 1, shiftId = 1, paymentPeriodId = 1
        });
        Assert.True(done.Ok(), done.ToString());
        return (c, mobile);
    }

    /// <summary>
    /// The envelope is returned whether or not the login worked, so tests can check error codes
    /// such as INVALID_CREDENTIALS.
    /// </summary>
    public static async Task<JsonElement> LoginAsync(this HttpClient c, string mobile, string password = "Secret@123")
    {
        var login = await c.Post("/api/auth/login", new { mobileNumber = mobile, password });
        // The token is set only on success, so a failed login leaves any header already on the
        // client as it was.
        if (login.Ok())
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Data().GetProperty("accessToken").GetString());
        return login;
    }

    // A client logged in as the owner of a centre of its own
    public static async Task<HttpClient> CenterAsync()
    {
        var (c, mobile) = await RegisterAsync();
        Assert.True((await c.LoginAsync(mobile)).Ok());
        return c;
    }

    // Adds a farmer and returns its id
    public static async Task<int> AddFarmerAsync(this HttpClient c, string code, string? mobile = null)
    {
        // The last name carries the code, so the search for Jadhav plus the code finds this
        // farmer; its id is read from the first row.
        var add = await c.Post("/api/farmer", new { farmerCode = code, firstName = "Sunil", lastName = "Jadhav" + code, mobileNumber = mobile, milkTypeId = 1 });
        Assert.True(add.Ok(), add.ToString());
        var list = await c.Get($"/api/farmer?search=Jadhav{code}");
        return list.Data()[0].GetProperty("farmerId").GetInt32();
    }
}
