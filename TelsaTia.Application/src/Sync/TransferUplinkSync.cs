/*
 * Sealed records tie a send or receive request to its document id and till reference, or wrap a
 * transfer entity.
 */
using System;
using TelsaTia.Application.Inventory;
using TelsaTia.Domain.Inventory;

namespace TelsaTia.Application.Sync;

public sealed record TransferSendCommand(Guid DocumentId, string TillRef, TransferRequest Request);

public sealed record TransferReceiveCommand(Guid DocumentId, string TillRef, ReceiveTransferRequest Request);

/// <summary>
/// Record equality compares Transfer through StockTransfer's own Equals, which is reference
/// equality unless that type overrides it.
/// </summary>
public sealed record IncomingTransferDto(StockTransfer Transfer);
