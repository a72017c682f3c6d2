/*
 * Backing model for the access-denied page; it has no logic.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TelsaTia.Agent.Pages;

public sealed class DeniedModel : PageModel { }
