/*
 * Edits the till's daily backup schedule, runs a backup on demand, and lists the backup files in
 * the configured folder. Saving goes through the backup service. If it throws AppException, the
 * posted form is kept and only the file list is reloaded. If it succeeds, the form is reloaded
 * from the stored config. A manual run shows the service's message and marks a failure when the
 * result is not Ok.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Backup;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TelsaTia.Agent.Pages;

/// <summary>Where this till's database is copied each day, and a button to copy it now.</summary>
public sealed class BackupModel(AgentConfigStore store, TillBackupService backups) : PageModel
{
    [BindProperty] public bool Enabled { get; set; }
    [BindProperty] public string? TimeOfDay { get; set; }
    [BindProperty] public string? Folder { get; set; }
    [BindProperty] public string? CopyToFolder { get; set; }
    /// <summary>
    /// The 14 only lasts until Load copies in the stored KeepCount.
    /// </summary>
    [BindProperty] public int KeepCount { get; set; } = 14;

    public string? Message { get; private set; }
    public bool Failed { get; private set; }

    public BackupSettings Current => store.Current.Backup;
    /// <summary>Where the database is, for whoever has to glance at it.</summary>
    public string DatabasePath => Path.Combine(store.DataDir, "pos.db");
    public IReadOnlyList<FileInfo> Files { get; private set; } = [];

    private void Load(bool keepForm = false)
    {
        var c = store.Current.Backup;
        if (!keepForm)
        {
            Enabled = c.Enabled; TimeOfDay = c.TimeOfDay; Folder = c.Folder;
            CopyToFolder = c.CopyToFolder; KeepCount = c.KeepCount;
        }
        // The list uses the saved Folder even when keepForm is true, so a rejected new folder does
        // not change which files are shown; a null folder is passed as an empty string.
        Files = BackupFiles.List(c.Folder ?? "", "pos-till");
    }

    public void OnGet() => Load();

    public IActionResult OnPostSave()
    {
        try
        {
            backups.Save(Enabled, TimeOfDay, Folder, CopyToFolder, KeepCount);
            // Loaded after saving, so the form shows what the store now holds.
            Message = "Saved."; Load();
        }
        catch (AppException ex) { Message = ex.Message; Failed = true; Load(keepForm: true); }
        return Page();
    }

    public async Task<IActionResult> OnPostNowAsync(CancellationToken ct)
    {
        var r = await backups.RunAsync("manual", ct);
        // Reloaded after the run so any new backup file appears in the list.
        Message = r.Message; Failed = !r.Ok; Load();
        return Page();
    }
}
