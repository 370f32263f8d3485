/*
 * Runs account registration, login, password reset, token refresh and logout as stored-procedure
 * EXEC statements over SQL Server, reached through the EF Core context. ExecSpAsync reads only the
 * status columns of the first returned row into an SpResult, using the context's own connection.
 * ExecSpFirstAsync opens its own connection and copies the first row onto a DTO by matching column
 * names to property names. Passwords are BCrypt-hashed before they reach the database, and login
 * issues a JWT access token plus a random refresh token whose hash is stored for later refresh and
 * logout. Every public method catches all exceptions and returns a generic failure response
 * instead of throwing.
 */
using BCrypt.Net;
using DairyPro.API.Data;
using DairyPro.API.Helpers;
using DairyPro.API.Models.Request;
using DairyPro.API.Models.Response;
using DairyPro.API.Services.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Reflection;

namespace DairyPro.API.Services
{
    // ═══════════════════════════════════════════════════════════════
    //  AuthService — ADO.NET via EF Core DbContext connection
    //  No Dapper needed — SP call with EXEC statement
    // ═══════════════════════════════════════════════════════════════
    public class AuthService : IAuthService
    {
        /// <summary>
        /// Supplies both the connection that ExecSpAsync uses and the connection string that
        /// ExecSpFirstAsync copies. ExecSpAsync opens that connection when needed and does not
        /// close it here.
        /// </summary>
        private readonly DairyProDbContext _db;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly JwtHelper _jwt;

        public AuthService(DairyProDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _db = db;
            _config = config;
            // One JwtHelper per service instance, built from configuration, creates access tokens,
            // creates refresh tokens and hashes them.
            _jwt = new JwtHelper(config);
        }

        // ── ADO.NET SP executor — returns SpResult ──────
        private async Task<SpResult> ExecSpAsync(string sql, params SqlParameter[] parameters)
        {
            // The cast assumes the context is configured for SQL Server; any other provider's
            // connection makes it throw InvalidCastException, which the public methods turn into
            // an EXCEPTION response.
            var conn = (SqlConnection)_db.Database.GetDbConnection();
            // Opens the connection only if it is not already open, so one EF has already opened is
            // reused as it is.
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            // Text command type because the SQL is a full EXEC statement with named placeholders,
            // not a bare procedure name.
            using var cmd = new SqlCommand(sql, conn)
            {
                CommandType = System.Data.CommandType.Text
            };
            cmd.Parameters.AddRange(parameters);

            // Only the first row of the first result set is read; any further rows or result sets
            // are ignored.
            using var rdr = await cmd.ExecuteReaderAsync();
            // An empty result becomes a failed SpResult with code NO_RESULT rather than null.
            if (!await rdr.ReadAsync())
                return new SpResult { Success = 0, ErrorCode = "NO_RESULT", Message = "No response." };

            // Find IsSuccess or Success column case-insensitively (first match wins)
            int   success   = 0;
            // The status is read from the first column named IsSuccess or Success, in any case; a
            // bit column converts true to 1. If neither column exists, success stays 0 and the
            // call counts as failed.
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var colName = rdr.GetName(i);
                if (colName.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) ||
                    colName.Equals("Success",   StringComparison.OrdinalIgnoreCase))
                {
                    // A NULL status is read as 0, which is a failure.
                    success = rdr.IsDBNull(i) ? 0 : Convert.ToInt32(rdr.GetValue(i));
                    break;
                }
            }

            string errCode  = "";
            string msg      = "";
            // No break here, so a second column with the same name overwrites the first. Example:
            // columns IsSuccess=1, ErrorCode=NULL, Message='OK' give Success 1, ErrorCode "" and
            // Message "OK".
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                var colName = rdr.GetName(i);
                if (colName.Equals("ErrorCode", StringComparison.OrdinalIgnoreCase))
                    errCode = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
                if (colName.Equals("Message", StringComparison.OrdinalIgnoreCase))
                    msg = rdr.IsDBNull(i) ? "" : rdr.GetString(i);
            }

            // IsSuccess checks for exactly 1, so a status of 2 or -1 counts as failure.
            return new SpResult { Success = success, ErrorCode = errCode, Message = msg };
        }

        // ── ADO.NET SP executor — returns typed object via reflection ──────
        private async Task<T?> ExecSpFirstAsync<T>(string sql, params SqlParameter[] parameters)
            where T : class, new()
        {
            // Use a fresh connection per call to avoid conflicts
            var connStr = _db.Database.GetDbConnection().ConnectionString;
            // A separate connection built from the context's connection string and disposed when
            // the method returns; the context's own connection is left untouched.
            await using var freshConn = new SqlConnection(connStr);
            await freshConn.OpenAsync();

            using var cmd = new SqlCommand(sql, freshConn)
            {
                CommandType = System.Data.CommandType.Text
            };
            cmd.Parameters.AddRange(parameters);

            using var rdr = await cmd.ExecuteReaderAsync();
            // No row gives null, which callers report as a server error, wrong credentials or an
            // invalid token.
            if (!await rdr.ReadAsync()) return null;

            var obj   = new T();
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                // NULL columns are skipped, so the matching property keeps its initializer, for
                // example string.Empty or null.
                if (rdr.IsDBNull(i)) continue;
                var colName  = rdr.GetName(i);
                // A column named IsSuccess is mapped onto Success, because IsSuccess on SpResult
                // is computed and read-only. Every other column goes to the public property with
                // the same name in any case; a column with no such property is ignored.
                var propName = colName.Equals("IsSuccess", StringComparison.OrdinalIgnoreCase) ? "Success" : colName;
                var prop     = Array.Find(props, x =>
                    string.Equals(x.Name, propName, StringComparison.OrdinalIgnoreCase));
                // Computed properties such as IsActiveFlag have no setter, so they are never
                // written even when a column shares their name.
                if (prop != null && prop.CanWrite)
                {
                    // Nullable property types are unwrapped because Convert.ChangeType cannot
                    // target Nullable<T>. Example: an int column into int? CenterId converts to
                    // Int32, which is then boxed into the property. A value that cannot be
                    // converted throws.
                    var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(obj, Convert.ChangeType(rdr.GetValue(i), targetType));
                }
            }
            return obj;
        }

        // ── RegisterSendOtp ──────────────────────────────────────
        public async Task<ApiResponse> RegisterSendOtpAsync(RegisterSendOtpRequest request)
        {
            try
            {
                // A six-digit OTP is made here and passed to the procedure; it is never put in the
                // response. The IP address is always sent as NULL.
                var otp = OtpHelper.GenerateOtp(6);

                var result = await ExecSpAsync(
                    "EXEC usp_Auth_Register_SendOtp @MobileNumber, @OtpCode, @IpAddress",
                    new SqlParameter("@MobileNumber", request.MobileNumber),
                    new SqlParameter("@OtpCode",      otp),
                    new SqlParameter("@IpAddress",    System.DBNull.Value));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "Something went wrong.");
                // On failure the procedure's own error code and message go back to the caller. On
                // success the reply is a fixed message, whatever the procedure returned.
                if (!result.IsSuccess)
                    return ApiResponse.Fail(result.ErrorCode, result.Message);

                return ApiResponse.Ok("OTP sent successfully.");
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── RegisterVerifyOtp ────────────────────────────────────
        public async Task<ApiResponse> RegisterVerifyOtpAsync(RegisterVerifyOtpRequest request)
        {
            try
            {
                // The OTP is compared by the procedure, not here. On success the procedure's
                // message is returned to the caller.
                var result = await ExecSpAsync(
                    "EXEC usp_Auth_Register_VerifyOtp @MobileNumber, @OtpCode",
                    new SqlParameter("@MobileNumber", request.MobileNumber),
                    new SqlParameter("@OtpCode",      request.OtpCode));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "Something went wrong.");

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── RegisterComplete ─────────────────────────────────────
        public async Task<ApiResponse> RegisterCompleteAsync(RegisterCompleteRequest request)
        {
            try
            {
                // Each registration gets a new salt at work factor 12. The BCrypt hash string
                // already contains that salt, and the salt is also stored separately through
                // @PasswordSalt.
                var salt      = BCrypt.Net.BCrypt.GenerateSalt(workFactor: 12);
                var pwdHash   = BCrypt.Net.BCrypt.HashPassword(request.Password, salt);

                // Runs through ExecSpFirstAsync, so RegisterResult also receives UserId, CenterId
                // and CenterCode, though only Success, ErrorCode and Message are used. Optional
                // fields are sent as DBNull.Value, because a SqlParameter whose value is null is
                // not sent to the server at all.
                var result = await ExecSpFirstAsync<RegisterResult>(
                    @"EXEC usp_Auth_Register_Complete
                        @FirstName, @LastName, @MobileNumber,
                        @PasswordHash, @PasswordSalt, @ReferralCode, @LangId,
                        @CenterName, @Village, @Taluka, @District,
                        @StateId, @PinCode,
                        @CollectionTypeId, @MilkRateTypeId,
                        @ShiftId, @PaymentPeriodId",
                    new SqlParameter("@FirstName",         request.FirstName),
                    new SqlParameter("@LastName",          request.LastName),
                    new SqlParameter("@MobileNumber",      request.MobileNumber),
                    new SqlParameter("@PasswordHash",      pwdHash),
                    new SqlParameter("@PasswordSalt",      salt),
                    new SqlParameter("@ReferralCode",      (object?)request.ReferralCode ?? System.DBNull.Value),
                    new SqlParameter("@LangId",            request.LangId),
                    new SqlParameter("@CenterName",        request.CenterName),
                    new SqlParameter("@Village",           (object?)request.Village ?? System.DBNull.Value),
                    new SqlParameter("@Taluka",            (object?)request.Taluka  ?? System.DBNull.Value),
                    new SqlParameter("@District",          (object?)request.District ?? System.DBNull.Value),
                    new SqlParameter("@StateId",           request.StateId),
                    new SqlParameter("@PinCode",           (object?)request.PinCode ?? System.DBNull.Value),
                    new SqlParameter("@CollectionTypeId",  request.CollectionTypeId),
                    new SqlParameter("@MilkRateTypeId",    request.MilkRateTypeId),
                    new SqlParameter("@ShiftId",           request.ShiftId),
                    new SqlParameter("@PaymentPeriodId",   request.PaymentPeriodId));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "Something went wrong.");

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── Login ────────────────────────────────────────────────
        public async Task<ApiResponse<LoginResponse>> LoginAsync(UserLoginRequest request)
        {
            try
            {
                var user = await ExecSpFirstAsync<LoginUserResult>(
                    "EXEC usp_Auth_Login_GetUser @MobileNumber",
                    new SqlParameter("@MobileNumber", request.MobileNumber));

                // A missing user and a deleted user get the same code and message as a wrong
                // password, so the reply looks the same in all three cases.
                if (user == null || user.IsDeletedFlag)
                    return ApiResponse<LoginResponse>.Fail(
                        "INVALID_CREDENTIALS", "Mobile number or password is incorrect.");

                // The inactive check comes before the password check, so an inactive account is
                // reported without its password being verified.
                if (!user.IsActiveFlag)
                    return ApiResponse<LoginResponse>.Fail(
                        "ACCOUNT_INACTIVE", "Your account is inactive. Please contact support.");

                // enhancedEntropy false matches the plain HashPassword calls used at registration
                // and reset. The separately stored PasswordSalt is not needed here, because the
                // hash string carries its own salt.
                bool passwordOk = BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash,
                    false, HashType.SHA384);

                if (!passwordOk)
                {
                    // A wrong password is audited with its reason before the generic failure is
                    // returned. No refresh token is issued.
                    await _db.Database.ExecuteSqlRawAsync(
                        "EXEC usp_Auth_Login_Audit @UserId, @IsSuccess, @ErrorMessage",
                        new SqlParameter("@UserId",       user.UserId),
                        new SqlParameter("@IsSuccess",    false),
                        new SqlParameter("@ErrorMessage", "Wrong password"));

                    return ApiResponse<LoginResponse>.Fail(
                        "INVALID_CREDENTIALS", "Mobile number or password is incorrect.");
                }

                // Token claims come from the user row; a null CenterCode becomes "" and a null
                // LangCode becomes "en".
                var accessToken  = _jwt.GenerateAccessToken(
                    user.UserId, user.MobileNumber, user.RoleCode,
                    user.CenterId, user.CenterCode ?? "", user.LangCode ?? "en");
                // The raw refresh token goes only to the client. Only its hash is saved, so
                // refresh and logout must hash the presented token the same way to find it.
                var refreshToken = _jwt.GenerateRefreshToken();
                var tokenHash    = _jwt.HashToken(refreshToken);

                await _db.Database.ExecuteSqlRawAsync(
                    "EXEC usp_Auth_RefreshToken_Save @UserId, @TokenHash, @DeviceInfo, @IpAddress",
                    new SqlParameter("@UserId",     user.UserId),
                    new SqlParameter("@TokenHash",  tokenHash),
                    new SqlParameter("@DeviceInfo", System.DBNull.Value),
                    new SqlParameter("@IpAddress",  System.DBNull.Value));

                // The success audit runs only after the refresh token is saved. It leaves out
                // @ErrorMessage and relies on the procedure's default for that parameter.
                await _db.Database.ExecuteSqlRawAsync(
                    "EXEC usp_Auth_Login_Audit @UserId, @IsSuccess",
                    new SqlParameter("@UserId",    user.UserId),
                    new SqlParameter("@IsSuccess", true));

                // Null center, plan and language fields from the user row become "", except
                // LangCode, which becomes "en".
                var response = new LoginResponse
                {
                    UserId         = user.UserId,
                    FullName       = $"{user.FirstName} {user.LastName}",
                    MobileNumber   = user.MobileNumber,
                    RoleCode       = user.RoleCode,
                    CenterId       = user.CenterId,
                    CenterCode     = user.CenterCode ?? "",
                    CenterName     = user.CenterName ?? "",
                    PlanCode       = user.PlanCode  ?? "",
                    LangCode       = user.LangCode  ?? "en",
                    AccessToken    = accessToken,
                    RefreshToken   = refreshToken,
                    ExpiresInMin   = _jwt.GetAccessTokenExpiryMinutes()
                };

                return ApiResponse<LoginResponse>.Ok(response, "Login successful.");
            }
            catch (Exception)
            {
                return ApiResponse<LoginResponse>.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── ForgotPwSendOtp ──────────────────────────────────────
        public async Task<ApiResponse> ForgotPwSendOtpAsync(ForgotPwSendOtpRequest request)
        {
            try
            {
                // Same flow as registration OTP sending, but against the forgot-password
                // procedure.
                var otp = OtpHelper.GenerateOtp(6);

                var result = await ExecSpAsync(
                    "EXEC usp_Auth_ForgotPw_SendOtp @MobileNumber, @OtpCode, @IpAddress",
                    new SqlParameter("@MobileNumber", request.MobileNumber),
                    new SqlParameter("@OtpCode",      otp),
                    new SqlParameter("@IpAddress",    System.DBNull.Value));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "Something went wrong.");
                if (!result.IsSuccess)
                    return ApiResponse.Fail(result.ErrorCode, result.Message);

                return ApiResponse.Ok("OTP sent successfully.");
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── ForgotPwReset ────────────────────────────────────────
        public async Task<ApiResponse> ForgotPwResetAsync(ForgotPwResetRequest request)
        {
            try
            {
                // The new password gets a new salt and hash. They are sent together with the OTP,
                // so a single procedure call both checks the code and stores the new password.
                var salt    = BCrypt.Net.BCrypt.GenerateSalt(workFactor: 12);
                var pwdHash = BCrypt.Net.BCrypt.HashPassword(request.NewPassword, salt);

                var result = await ExecSpAsync(
                    @"EXEC usp_Auth_ForgotPw_Reset
                        @MobileNumber, @OtpCode,
                        @NewPasswordHash, @NewPasswordSalt, @IpAddress",
                    new SqlParameter("@MobileNumber",   request.MobileNumber),
                    new SqlParameter("@OtpCode",        request.OtpCode),
                    new SqlParameter("@NewPasswordHash", pwdHash),
                    new SqlParameter("@NewPasswordSalt", salt),
                    new SqlParameter("@IpAddress",      System.DBNull.Value));

                if (result == null)
                    return ApiResponse.Fail("SERVER_ERROR", "Something went wrong.");

                return result.IsSuccess
                    ? ApiResponse.Ok(result.Message)
                    : ApiResponse.Fail(result.ErrorCode, result.Message);
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── RefreshToken ─────────────────────────────────────────
        public async Task<ApiResponse<LoginResponse>> RefreshTokenAsync(RefreshTokenRequest request)
        {
            try
            {
                // The presented token is hashed the same way as at login, so it can match the
                // stored hash; the procedure returns the user row, or no row when the token does
                // not match.
                var tokenHash = _jwt.HashToken(request.RefreshToken);

                var user = await ExecSpFirstAsync<LoginUserResult>(
                    "EXEC usp_Auth_RefreshToken_Validate @TokenHash",
                    new SqlParameter("@TokenHash", tokenHash));

                if (user == null)
                    return ApiResponse<LoginResponse>.Fail(
                        "INVALID_TOKEN", "Refresh token is invalid or expired. Please login again.");

                // Only the access token is renewed; the same refresh token is sent back to the
                // client unchanged.
                var newAccessToken = _jwt.GenerateAccessToken(
                    user.UserId, user.MobileNumber, user.RoleCode,
                    user.CenterId, user.CenterCode ?? "", user.LangCode ?? "en");

                // Unlike login, CenterName, PlanCode and LangCode are left unset in this response.
                var response = new LoginResponse
                {
                    UserId       = user.UserId,
                    FullName     = $"{user.FirstName} {user.LastName}",
                    MobileNumber = user.MobileNumber,
                    RoleCode     = user.RoleCode,
                    CenterId     = user.CenterId,
                    CenterCode   = user.CenterCode ?? "",
                    AccessToken  = newAccessToken,
                    RefreshToken = request.RefreshToken,
                    ExpiresInMin = _jwt.GetAccessTokenExpiryMinutes()
                };

                return ApiResponse<LoginResponse>.Ok(response, "Token refreshed successfully.");
            }
            catch (Exception)
            {
                return ApiResponse<LoginResponse>.Fail("EXCEPTION", "Something went wrong.");
            }
        }

        // ── Logout ───────────────────────────────────────────────
        public async Task<ApiResponse> LogoutAsync(UserLogoutRequest request)
        {
            try
            {
                // The procedure's result is not read, so the reply is "Logged out successfully."
                // even when no stored token matches the hash.
                var tokenHash = _jwt.HashToken(request.RefreshToken);

                await _db.Database.ExecuteSqlRawAsync(
                    "EXEC usp_Auth_Logout @TokenHash",
                    new SqlParameter("@TokenHash", tokenHash));

                return ApiResponse.Ok("Logged out successfully.");
            }
            catch (Exception)
            {
                return ApiResponse.Fail("EXCEPTION", "Something went wrong.");
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  Internal SP result DTOs
    // ═══════════════════════════════════════════════════════════════
    internal class SpResult
    {
        /// <summary>
        /// Holds the raw status value; it is filled from a Success column or, through the rename in
        /// ExecSpFirstAsync, from an IsSuccess column.
        /// </summary>
        public int    Success   { get; set; }
        /// <summary>
        /// Computed and read-only, so the reflection mapper never writes it; only a Success value
        /// of exactly 1 counts as success.
        /// </summary>
        public bool   IsSuccess => Success == 1;
        public string ErrorCode { get; set; } = string.Empty;
        public string Message   { get; set; } = string.Empty;
        /// <summary>
        /// Filled only when a procedure returns a CollectionId column through ExecSpFirstAsync;
        /// ExecSpAsync never sets it.
        /// </summary>
        public int?   CollectionId { get; set; }
    }

    internal class CollectionAddResult : SpResult { }

    /// <summary>
    /// Adds the new account's ids for the registration call; any of them stay at their defaults
    /// when the procedure leaves the column out or returns NULL.
    /// </summary>
    internal class RegisterResult : SpResult
    {
        public int?    UserId     { get; set; }
        public int?    CenterId   { get; set; }
        public string  CenterCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Receives the user row from the login and refresh-token procedures. The status fields are
    /// stored as integers, and each Flag property is true only when its integer is exactly 1, so a
    /// value of 2 in IsDeleted does not block login.
    /// </summary>
    internal class LoginUserResult
    {
        public int      UserId           { get; set; }
        public string   FirstName        { get; set; } = string.Empty;
        public string   LastName         { get; set; } = string.Empty;
        public string   MobileNumber     { get; set; } = string.Empty;
        /// <summary>
        /// The BCrypt hash string that BCrypt.Verify checks at login.
        /// </summary>
        public string   PasswordHash     { get; set; } = string.Empty;
        public string   PasswordSalt     { get; set; } = string.Empty;
        public int      IsActive         { get; set; }
        public bool     IsActiveFlag     => IsActive == 1;
        public int      IsDeleted        { get; set; }
        public bool     IsDeletedFlag    => IsDeleted == 1;
        public int      IsMobileVerified { get; set; }
        public bool     IsMobileVerifiedFlag => IsMobileVerified == 1;
        public string   RoleCode         { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because the row may carry no center; the token and the response then pass the
        /// null through as it is.
        /// </summary>
        public int?     CenterId         { get; set; }
        public string?  CenterCode       { get; set; }
        public string?  CenterName       { get; set; }
        public string?  PlanCode         { get; set; }
        public string?  LangCode         { get; set; }
    }
}
