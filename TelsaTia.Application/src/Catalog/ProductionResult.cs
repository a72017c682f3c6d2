namespace TelsaTia.Application.Catalog;

/// <summary>Production-done record + cost roll-up.</summary>
public sealed record ProductionResult(Guid AdjustmentId, string DocumentNo, decimal Produced, decimal UnitCost, decimal TotalCost);
