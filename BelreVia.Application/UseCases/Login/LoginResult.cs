/*
 * The result of a login attempt: a success flag and a message.
 */
namespace BelreVia.Application.UseCases.Login;

public record LoginResult(bool Success, string Message);
