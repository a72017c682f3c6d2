using System;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Admin;

// One sale in the Sales journal. Pure data.
public sealed record SaleRow(Guid Id, string DocumentNo, DateTime OccurredAtUtc, string BranchName, SaleKind Kind, decimal GrandTotal, string CustomerName, DateTime? ReceivedAtUtc);
