/*
 * Carries the id, email and full name of a platform sign-in. The positional members are declared
 * once, beside PlatformAccountService.LoginAsync which builds it.
 */
namespace TelsaTia.Application.Licensing;
public sealed partial record PlatformSignIn;
