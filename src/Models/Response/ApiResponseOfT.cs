/*
 * Adds a typed Data payload to ApiResponse. Ok sets Success and Data, while Fail sets Success to
 * false with an ErrorCode and leaves Data null.
 */
namespace DairyPro.API.Models.Response
{
    public class ApiResponse<T> : ApiResponse
    {
        public T? Data { get; set; }

        public static ApiResponse<T> Ok(T data, string message = "Success") =>
            new ApiResponse<T> { Success = true, Message = message, Data = data };

        public static new ApiResponse<T> Fail(string errorCode, string message) =>
            new ApiResponse<T> { Success = false, ErrorCode = errorCode, Message = message };
    }
}
