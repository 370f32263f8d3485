/*
 * A uniform result envelope for API calls.
 */
using System.Text.Json.Serialization;

namespace DairyPro.API.Models.Response
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Stays empty on success, because Ok never sets it.
        /// </summary>
        public string ErrorCode { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Sets Success to true, with the message defaulting to "Success".
        /// </summary>
        public static ApiResponse Ok(string message = "Success") =>
            new ApiResponse { Success = true, Message = message };

        /// <summary>
        /// Sets Success to false and fills both the error code and the message.
        /// </summary>
        public static ApiResponse Fail(string errorCode, string message) =>
            new ApiResponse { Success = false, ErrorCode = errorCode, Message = message };
    }
}
