/*
 * Declares a till user record holding an id, name and role.
 */
namespace TelsaTia.Agent.Pages;

public sealed record TillUser(Guid Id, string Name, string Role);
