/*
 * Request bodies for sending an OTP on registration or password reset, and for refreshing or
 * ending a session by refresh token. The attributes let model validation reject a missing value.
 */
using System.ComponentModel.DataAnnotations;

namespace DairyPro.API.Models.Request
{
    public class RegisterSendOtpRequest
    {
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string MobileNumber { get; set; } = string.Empty;
    }

    public class ForgotPwSendOtpRequest
    {
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string MobileNumber { get; set; } = string.Empty;
    }

    public class RefreshTokenRequest
    {
        [Required]
        public string RefreshToken { get; set; } = string.Empty;
    }

    public class UserLogoutRequest
    {
        [Required]
        public string RefreshToken { get; set; } = string.Empty;
    }
}
