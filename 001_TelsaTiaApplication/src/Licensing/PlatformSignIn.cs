/*
 * Carries the id, email and full name of a platform sign-in.
 */
namespace TelsaTia.Application.Licensing;
public sealed record PlatformSignIn(Guid Id, string Email, string FullName);
