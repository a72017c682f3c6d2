namespace TelsaTia.Application.Admin;

/// <summary>
/// How recently a branch's till was heard from.
/// </summary>
public enum BranchLiveState { Online, Stale, Offline, NoTill }
