// One dispensing of a controlled drug. Pure data.
using System;

namespace TelsaTia.Application.Admin;

/// <summary>
/// Quantity is decimal, so fractional amounts fit; the prescription, prescriber and patient fields
/// are plain strings with no checks here.
/// </summary>
public sealed record ControlledDrugRow(DateTime OccurredAtUtc, string DocumentNo, string BranchName, string Product, string BatchNo, decimal Quantity, string PrescriptionNo, string PrescriberName, string PatientName);
