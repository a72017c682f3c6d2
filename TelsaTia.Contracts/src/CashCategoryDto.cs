using System;
namespace TelsaTia.Contracts;
/// <summary>A paid-out / taken-in expense category (§41).</summary>
public sealed record CashCategoryDto(Guid Id, string Name);
