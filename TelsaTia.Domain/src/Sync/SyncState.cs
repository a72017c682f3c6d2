using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sync;

/// <summary>A named value kept between runs, such as a watermark.</summary>
public class SyncState : TenantEntity
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
