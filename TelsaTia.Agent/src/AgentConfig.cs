/*
 * Keeps the terminal agent's settings in agent.json in the data folder and hands them to the rest
 * of the app. AgentConfigStore loads the file at construction and fills in backup defaults. Update
 * applies a caller's edit to a copy, writes it to a .tmp file, moves that over agent.json, and
 * only then swaps the copy into Current. TokenVault encrypts the device token kept in
 * ProtectedToken. AgentCurrentContext takes tenant, branch and terminal from Current, and the user
 * from the current request's claims.
 */
using TelsaTia.Agent.Hardware;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaTia.Contracts;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;

namespace TelsaTia.Agent;

/// <summary>ตั้งค่าเครื่องพิมพ์ที่ Agent ดูแล รวมการเชื่อมต่อด้วย</summary>
public sealed class PrinterSettings
{
    public PrinterMode Mode { get; set; }
    public string? Host { get; set; }     // network
    public int Port { get; set; } = 9100; // network
    public string? QueueName { get; set; } // windows
    public int Columns { get; set; } = 42;
    public bool Cut { get; set; } = true;
    public bool KickDrawer { get; set; } = true;
}

/// <summary>
/// ค่าของ Agent — เก็บใน agent.json ในโฟลเดอร์ข้อมูล
///
/// Token ตรงนี้คือ token **อุปกรณ์** ไม่ใช่ JWT ของผู้ใช้
/// </summary>
public sealed class AgentConfig
{
    public string? CloudUrl { get; set; }
    public Guid TenantId { get; set; }
    public string TenantName { get; set; } = "";
    public Guid BranchId { get; set; }
    public string BranchCode { get; set; } = "";
    public string BranchName { get; set; } = "";

    /// <summary>รหัสเครื่อง/ที่นั่งในสาขา</summary>
    public string TerminalCode { get; set; } = "";
    public Guid TerminalId { get; set; }

    /// <summary>token อุปกรณ์ — เก็บตอน Activate</summary>
    public string? ProtectedToken { get; set; }

    /// <summary>มีทั้ง TerminalId และ token = Activate แล้ว</summary>
    [JsonIgnore]
    public bool IsActivated => TerminalId != Guid.Empty && !string.IsNullOrEmpty(ProtectedToken);

    public int Port { get; set; } = 5005;
    public bool ListenOnLan { get; set; }
    public int SyncIntervalSeconds { get; set; } = 15;

    public PrinterSettings ReceiptPrinter { get; set; } = new();
    /// <summary>
    /// The kitchen printer's defaults differ from the receipt printer's only in not kicking the
    /// cash drawer.
    /// </summary>
    public PrinterSettings KitchenPrinter { get; set; } = new() { KickDrawer = false };

    /// <summary>
    /// ตั้งค่า backup — เปิดไว้เป็นค่าเริ่มต้น
    /// (โฟลเดอร์ว่างจะใช้ backups ในโฟลเดอร์ข้อมูล)
    /// </summary>
    public Application.Backup.BackupSettings Backup { get; set; } =
        new() { Enabled = true };
}

/// <summary>
/// เก็บ agent.json อย่างปลอดภัย (atomic write: เขียน .tmp แล้ว move)
/// </summary>
public sealed class AgentConfigStore
{
    /// <summary>
    /// Reading, writing and the copy made in Update all use these same options, so the file and the
    /// copy agree.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonDefaults.Options) { WriteIndented = true };
    private readonly string _path;
    private readonly object _gate = new();

    public string DataDir { get; }
    public AgentConfig Current { get; private set; }

    public AgentConfigStore(string dataDir)
    {
        DataDir = dataDir;
        _path = Path.Combine(dataDir, "agent.json");
        // A missing file, or one holding JSON null, gives a default config. Malformed JSON throws
        // a JsonException out of the constructor.
        Current = File.Exists(_path)
            ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(_path), Json) ?? new AgentConfig()
            : new AgentConfig();
        // config เก่าที่ยังไม่มี Backup → เปิด auto backup ให้เลย
        Current.Backup ??= new Application.Backup.BackupSettings { Enabled = true };
        // config เก่าที่ยังไม่มีช่อง Folder → ใช้ backups ในโฟลเดอร์ข้อมูล
        if (string.IsNullOrWhiteSpace(Current.Backup.Folder))
            Current.Backup.Folder = Path.Combine(dataDir, "backups");
    }

    /// <summary>แก้แล้วบันทึก — persist เสมอ</summary>
    public void Update(Action<AgentConfig> change)
    {
        // The lock stops two concurrent updates from copying the same Current and losing one edit.
        // Readers of Current take no lock and see either the old object or the new one.
        lock (_gate)
        {
            // แก้บนสำเนา แล้วค่อยสลับเมื่อเขียนไฟล์สำเร็จ
            var copy = JsonSerializer.Deserialize<AgentConfig>(JsonSerializer.Serialize(Current, Json), Json)!;
            change(copy);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(copy, Json));
            // The move replaces the file with the finished temp file, so agent.json holds whole
            // old or whole new content, never a partial write.
            File.Move(tmp, _path, overwrite: true);
            Current = copy;
        }
    }
}

/// <summary>
/// เข้ารหัส token อุปกรณ์ด้วย ASP.NET Core DataProtection
/// </summary>
public sealed class TokenVault(IDataProtectionProvider provider)
{
    private readonly IDataProtector _protector = provider.CreateProtector("TelsaTia.Agent.DeviceToken");

    public string Protect(string token) => _protector.Protect(token);
    /// <summary>
    /// Null or empty input returns null, so an unactivated config reads as having no token. Other
    /// input goes to Unprotect, which throws if it cannot decrypt the value.
    /// </summary>
    public string? Unprotect(string? value) => string.IsNullOrEmpty(value) ? null : _protector.Unprotect(value);
}

/// <summary>
/// UserId/UserName อ่านจาก claim uid/name ของผู้ใช้ที่เรียก
///
/// TenantId/BranchId/TerminalId คือ **tenant/สาขา/ที่นั่งของเครื่องนี้** (จาก agent.json) ไม่ใช่ของผู้ใช้
/// </summary>
public sealed class AgentCurrentContext(AgentConfigStore store, IHttpContextAccessor http)
    : Application.Abstractions.ICurrentContext
{
    public Guid TenantId => store.Current.TenantId;
    /// <summary>
    /// Outside an HTTP request, UserId and UserName are both null.
    /// </summary>
    public Guid? UserId => http.HttpContext is { } c ? PosUi.PosClaims.GetGuid(c.User, "uid") : null;
    public string? UserName => http.HttpContext?.User.FindFirst("name")?.Value;

    /// <summary>
    /// Guid.Empty, the value before activation, is reported as null.
    /// </summary>
    public Guid? BranchId => store.Current.BranchId == Guid.Empty ? null : store.Current.BranchId;
    public Guid? TerminalId => store.Current.TerminalId == Guid.Empty ? null : store.Current.TerminalId;
}
