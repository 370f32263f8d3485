/*
 * Request bodies for registering with a one-time code, logging in and resetting a forgotten
 * password. DataAnnotations attributes mark the fields that must be present and require each
 * mobile number to be exactly 10 characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace DairyPro.API.Models.Request
{
    public class RegisterVerifyOtpRequest
    {
        /// <summary>
        /// Required rejects null and empty or whitespace-only text. StringLength with both bounds
        /// at 10 accepts only text of exactly 10 characters, and the characters are not checked to
        /// be digits.
        /// </summary>
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string MobileNumber { get; set; } = string.Empty;

        [Required]
        public string OtpCode { get; set; } = string.Empty;
    }

    public class RegisterCompleteRequest
    {
        [Required]
        public string  FirstName        { get; set; } = string.Empty;
        [Required]
        public string  LastName         { get; set; } = string.Empty;
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string  MobileNumber     { get; set; } = string.Empty;
        [Required]
        public string  Password         { get; set; } = string.Empty;
        /// <summary>
        /// ReferralCode and the address parts below may be null and carry no attribute.
        /// </summary>
        public string? ReferralCode     { get; set; }
        /// <summary>
        /// LangId, StateId and the four lookup ids have no attribute, so an omitted one arrives as
        /// 0 rather than failing validation.
        /// </summary>
        public int     LangId           { get; set; }
        [Required]
        public string  CenterName       { get; set; } = string.Empty;
        public string? Village          { get; set; }
        public string? Taluka           { get; set; }
        public string? District         { get; set; }
        public int     StateId          { get; set; }
        public string? PinCode          { get; set; }
        public int     CollectionTypeId { get; set; }
        public int     MilkRateTypeId   { get; set; }
        public int     ShiftId          { get; set; }
        public int     PaymentPeriodId  { get; set; }
    }

    public class UserLoginRequest
    {
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string MobileNumber { get; set; } = string.Empty;

        [Required]
        public string Password { get; set; } = string.Empty;
    }

    public class ForgotPwResetRequest
    {
        [Required]
        [StringLength(10, MinimumLength=10)]
        public string MobileNumber { get; set; } = string.Empty;

        [Required]
        public string OtpCode { get; set; } = string.Empty;

        [Required]
        public string NewPassword { get; set; } = string.Empty;
    }
}
