using System;
namespace TelsaTia.Contracts;
/// <summary>A paid-out / taken-in expense category.</summary>
public sealed record CashCategoryDto(Guid Id, string Name);
