/*
 * Edits the printer, sync-interval and LAN-listening settings held in the agent config store, and
 * sends test prints. OnGet copies the stored config into the bound properties, and OnPost writes
 * them all back in one Update. The test post refills the form from the stored config first, so
 * unsaved edits on the form are replaced by the saved values.
 */
using TelsaTia.Agent.Hardware;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TelsaTia.Agent.Pages;

public sealed class SettingsModel(AgentConfigStore store, PrinterService printers) : PageModel
{
    [BindProperty] public PrinterSettings Receipt { get; set; } = new();
    [BindProperty] public PrinterSettings Kitchen { get; set; } = new();
    [BindProperty] public int SyncIntervalSeconds { get; set; }
    [BindProperty] public bool ListenOnLan { get; set; }
    public string? Message { get; private set; }

    public void OnGet()
    {
        Receipt = store.Current.ReceiptPrinter;
        Kitchen = store.Current.KitchenPrinter;
        SyncIntervalSeconds = store.Current.SyncIntervalSeconds;
        ListenOnLan = store.Current.ListenOnLan;
    }

    public IActionResult OnPost()
    {
        store.Update(c =>
        {
            c.ReceiptPrinter = Receipt;
            c.KitchenPrinter = Kitchen;
            // Out-of-range values go to the nearest bound: 2 becomes 5 and 900 becomes 600.
            c.SyncIntervalSeconds = Math.Clamp(SyncIntervalSeconds, 5, 600);
            c.ListenOnLan = ListenOnLan;
        });

        Message = "Saved. Changing 'listen on LAN' needs an app restart.";
        // Page() rather than a redirect, so the message shows; the form keeps the values as
        // posted.
        return Page();
    }

    public async Task<IActionResult> OnPostTestAsync(bool kitchen)
    {
        // A POST does not run OnGet, so it is called here to fill the form.
        OnGet();
        try
        {
            await printers.TestAsync(kitchen);
            Message = "Test page sent.";
        }
        catch (Exception ex)
        {
            // Any print error is shown as the message rather than as an error page.
            Message = "Print failed: " + ex.Message;
        }
        return Page();
    }
}
