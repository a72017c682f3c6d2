using TelsaTia.Application.Admin;
using TelsaTia.Application.Sales;
using TelsaTia.Tests.Accounts;

namespace TelsaTia.Tests.Sales;

static class BackOfficeTill
{
    /// <summary>The signed-in user's browser till at the branch, with a shift opened on it, as the back office sells.</summary>
    internal static async Task OpenAsync(Cloud cloud, Guid branch, decimal openingFloat = 0)
    {
        cloud.Context.TerminalId = (await cloud.Get<TerminalService>().EnsureBrowserTerminalAsync(cloud.Context.UserId!.Value, branch)).Id;
        await cloud.Get<ShiftService>().OpenAsync(openingFloat);
    }
}
