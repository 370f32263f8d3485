/*
 * Declares the asynchronous account operations: registration split across three request types,
 * login, a two-step password reset, token refresh and logout. Every call returns an ApiResponse.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;

namespace DairyPro.API.Services.Interfaces
{
    public interface IAuthService
    {

        Task<ApiResponse> RegisterSendOtpAsync(RegisterSendOtpRequest request);
        Task<ApiResponse> RegisterVerifyOtpAsync(RegisterVerifyOtpRequest request);
        Task<ApiResponse> RegisterCompleteAsync(RegisterCompleteRequest request);

      
        Task<ApiResponse<LoginResponse>> LoginAsync(UserLoginRequest request);

    
        Task<ApiResponse> ForgotPwSendOtpAsync(ForgotPwSendOtpRequest request);
        Task<ApiResponse> ForgotPwResetAsync(ForgotPwResetRequest request);

     
        /// <summary>
        /// Returns the same LoginResponse payload type as LoginAsync, so callers can handle both
        /// results the same way.
        /// </summary>
        Task<ApiResponse<LoginResponse>> RefreshTokenAsync(RefreshTokenRequest request);
        Task<ApiResponse> LogoutAsync(UserLogoutRequest request);
    }
}
