/*
 * The JSON envelope every /api endpoint answers with: a success flag, the data on success and a
 * human-readable message on failure. CloudClient on the till unwraps it; PosUi controllers and
 * ApiExceptionMiddleware produce it.
 */
namespace TelsaTia.Contracts;

public sealed record ApiResponse<T>(bool Success, T? Data, string? Message = null)
{
    public static ApiResponse<T> Ok(T data) => new(true, data);

    public static ApiResponse<T> Fail(string message) => new(false, default, message);
}
