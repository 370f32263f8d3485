/*
 * Checks two request guards at the HTTP level. A send-OTP request with a five-digit mobile number
 * must answer 400, and the farmer list fetched with no token must answer 401.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace DairyPro.API.Tests;

public class BuildTests
{
    [Fact]
    public async Task Register_refuses_a_mobile_number_that_is_not_ten_digits()
    {
        var resp = await Api.Client().PostAsJsonAsync("/api/auth/register/send-otp", new { mobileNumber = "98765" });
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
    }

    [Fact]
    public async Task An_authorized_endpoint_without_a_token_answers_401()
    {
        var resp = await Api.Client().GetAsync("/api/farmer");
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
    }
}
