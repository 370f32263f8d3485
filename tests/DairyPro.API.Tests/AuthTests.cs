/*
 * Checks the authentication endpoints: OTP registration, login, password reset, refresh tokens and
 * logout, along with the error code each refusal carries. Each test uses a new mobile number from
 * Api, and OTP codes are read back from the database rather than received by the client.
 */
using Xunit;

namespace DairyPro.API.Tests;

public class AuthTests
{
    [Fact]
    public async Task Register_then_login_gives_tokens_for_the_new_centre()
    {
        var (c, mobile) = await Api.RegisterAsync();
        var login = await c.LoginAsync(mobile);

        Assert.True(login.Ok(), login.ToString());
        var data = login.Data();
        // The name and centre come from the fixed values RegisterAsync sends.
        Assert.Equal("Ramesh Patil", data.GetProperty("fullName").GetString());
        Assert.Equal("OWNER", data.GetProperty("roleCode").GetString());
        Assert.Equal("Shiv Dairy", data.GetProperty("centerName").GetString());
        Assert.StartsWith("DP", data.GetProperty("centerCode").GetString());
        Assert.False(string.IsNullOrEmpty(data.GetProperty("refreshToken").GetString()));
        // The bearer token that LoginAsync stored on the client is enough to reach a centre
        // endpoint.
        Assert.True((await c.Get("/api/center-info")).Ok());
    }

    [Fact]
    public async Task Forgot_password_resets_it_with_the_otp()
    {
        var (c, mobile) = await Api.RegisterAsync();
        Assert.True((await c.Post("/api/auth/forgot-password/send-otp", new { mobileNumber = mobile })).Ok());
        // A made-up code is refused with INVALID_OTP.
        var wrong = await c.Post("/api/auth/forgot-password/reset", new { mobileNumber = mobile, otpCode = "000000x", newPassword = "New@456" });
        Assert.Equal("INVALID_OTP", wrong.Code());
        // OtpAsync returns the newest code, which is the forgot-password one sent above rather
        // than the registration code.
        var reset = await c.Post("/api/auth/forgot-password/reset", new { mobileNumber = mobile, otpCode = await Api.OtpAsync(mobile), newPassword = "New@456" });
        Assert.True(reset.Ok(), reset.ToString());

        // After the reset the old password fails and the new one works.
        Assert.Equal("INVALID_CREDENTIALS", (await c.LoginAsync(mobile)).Code());
        Assert.True((await c.LoginAsync(mobile, "New@456")).Ok());
    }

    [Fact]
    public async Task Forgot_password_refuses_a_number_without_an_account()
    {
        // A plain client and a number no account uses; the OTP request itself is refused.
        var send = await Api.Client().Post("/api/auth/forgot-password/send-otp", new { mobileNumber = Api.NewMobile() });
        Assert.Equal("USER_NOT_FOUND", send.Code());
    }

    [Fact]
    public async Task Refresh_token_works_until_logout()
    {
        var (c, mobile) = await Api.RegisterAsync();
        var refreshToken = (await c.LoginAsync(mobile)).Data().GetProperty("refreshToken").GetString();

        var refreshed = await c.Post("/api/auth/refresh-token", new { refreshToken });
        Assert.True(refreshed.Ok(), refreshed.ToString());
        Assert.Equal(mobile, refreshed.Data().GetProperty("mobileNumber").GetString());
        Assert.False(string.IsNullOrEmpty(refreshed.Data().GetProperty("accessToken").GetString()));

        // Logout takes the refresh token in the body; afterwards the same token is refused as
        // INVALID_TOKEN.
        Assert.True((await c.Post("/api/auth/logout", new { refreshToken })).Ok());
        Assert.Equal("INVALID_TOKEN", (await c.Post("/api/auth/refresh-token", new { refreshToken })).Code());
    }

    [Fact]
    public async Task Register_refuses_a_wrong_otp_an_unverified_number_and_an_existing_number()
    {
        var c = Api.Client();
        var mobile = Api.NewMobile();
        await c.Post("/api/auth/register/send-otp", new { mobileNumber = mobile });
        var otp = await Api.OtpAsync(mobile);
        // The real code with a digit appended is refused as INVALID_OTP.
        Assert.Equal("INVALID_OTP", (await c.Post("/api/auth/register/verify-otp", new { mobileNumber = mobile, otpCode = otp + "9" })).Code());
        // a failure inside the database is not spelled out to a caller who is not logged in
        Assert.Equal("Something went wrong.", (await c.Post("/api/auth/register/verify-otp", new { mobileNumber = mobile, otpCode = otp + "123456789" })).GetProperty("message").GetString());

        // Completing is refused because both verify attempts above failed, so the number was never
        // verified.
        var complete = await c.Post("/api/auth/register/complete", new
        {
            firstName = "A", lastName = "B", mobileNumber = mobile, password = "Secret@123", centerName = "X", stateId = 1
        });
        Assert.Equal("OTP_NOT_VERIFIED", complete.Code());

        // A number already registered through RegisterAsync cannot even start a new registration.
        var (_, existing) = await Api.RegisterAsync();
        Assert.Equal("MOBILE_EXISTS", (await c.Post("/api/auth/register/send-otp", new { mobileNumber = existing })).Code());
    }
}
