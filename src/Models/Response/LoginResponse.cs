/*
 * The result of a successful login: the user, role and centre, the plan and language codes, and
 * the access and refresh tokens with an expiry in minutes.
 */
namespace DairyPro.API.Models.Response
{
    public class LoginResponse
    {
        public int     UserId       { get; set; }
        public string  FullName     { get; set; } = string.Empty;
        public string  MobileNumber { get; set; } = string.Empty;
        public string  RoleCode     { get; set; } = string.Empty;
        /// <summary>
        /// CenterId is nullable, so a user need not belong to a centre.
        /// </summary>
        public int?    CenterId     { get; set; }
        public string  CenterCode   { get; set; } = string.Empty;
        public string  CenterName   { get; set; } = string.Empty;
        public string  PlanCode     { get; set; } = string.Empty;
        public string  LangCode     { get; set; } = "en";
        public string  AccessToken  { get; set; } = string.Empty;
        public string  RefreshToken { get; set; } = string.Empty;
        public int     ExpiresInMin { get; set; }
    }
}
