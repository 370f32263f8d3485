/*
 * Public authentication endpoints: a three-step registration (send OTP, verify OTP, complete),
 * login, a two-step password reset, token refresh and logout. Every action follows the same path:
 * reject an invalid model with 400 and the validation errors, otherwise pass the body to the
 * injected auth service and wrap its result in Ok. Unlike the other controllers here, the class
 * carries no [Authorize] attribute, so these routes accept calls without a token.
 */
using Microsoft.AspNetCore.Mvc;
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;

namespace DairyPro.API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AuthController : ControllerBase
    {
        /// <summary>
        /// The controller itself checks only model validity; all OTP, credential and token handling
        /// happens behind this interface.
        /// </summary>
        private readonly IAuthService _authService;

        public AuthController(IAuthService authService)
        {
            _authService = authService;
        }

        // ── Register Send OTP ─────────────────────
        [HttpPost("register/send-otp")]
        public async Task<IActionResult> RegisterSendOtp(
            [FromBody] RegisterSendOtpRequest request)
        {
            // ModelState holds the binding and validation-attribute results for the request body;
            // when it fails, the service is never called.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Whatever the service returns, including a failure reported inside its result, goes
            // out as HTTP 200; a different status can only come from the validity check or an
            // exception.
            var result = await _authService.RegisterSendOtpAsync(request);
            return Ok(result);
        }

        // ── Register Verify OTP ───────────────────
        [HttpPost("register/verify-otp")]
        public async Task<IActionResult> RegisterVerifyOtp(
            [FromBody] RegisterVerifyOtpRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _authService.RegisterVerifyOtpAsync(request);
            return Ok(result);
        }

        // ── Complete Registration ─────────────────
        [HttpPost("register/complete")]
        public async Task<IActionResult> RegisterComplete(
            [FromBody] RegisterCompleteRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _authService.RegisterCompleteAsync(request);
            return Ok(result);
        }

        // ── Login ─────────────────────────────────
        [HttpPost("login")]
        public async Task<IActionResult> Login(
            [FromBody] UserLoginRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _authService.LoginAsync(request);
            return Ok(result);
        }

        // ── Forgot Password Send OTP ──────────────
        [HttpPost("forgot-password/send-otp")]
        public async Task<IActionResult> ForgotPasswordSendOtp(
            [FromBody] ForgotPwSendOtpRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _authService.ForgotPwSendOtpAsync(request);
            return Ok(result);
        }

        // ── Forgot Password Reset ─────────────────
        [HttpPost("forgot-password/reset")]
        public async Task<IActionResult> ForgotPasswordReset(
            [FromBody] ForgotPwResetRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _authService.ForgotPwResetAsync(request);
            return Ok(result);
        }

        // ── Refresh Token ─────────────────────────
        [HttpPost("refresh-token")]
        public async Task<IActionResult> RefreshToken(
            [FromBody] RefreshTokenRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Because no [Authorize] applies, an expired access token does not block this call;
            // the request body is the only input the service receives here.
            var result = await _authService.RefreshTokenAsync(request);
            return Ok(result);
        }

        // ── Logout ────────────────────────────────
        [HttpPost("logout")]
        public async Task<IActionResult> Logout(
            [FromBody] UserLogoutRequest request)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Logout also receives only the request body; no user id is read from claims here,
            // unlike the center-scoped controllers.
            var result = await _authService.LogoutAsync(request);
            return Ok(result);
        }
    }
}
