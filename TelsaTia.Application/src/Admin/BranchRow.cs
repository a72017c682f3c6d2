/*
 * Holds a branch's code, name, optional contact details and active flag as one flat row.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Licensing;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Admin;

public sealed record BranchRow(Guid Id, string Code, string Name, string? Address, string? Phone, bool IsActive);
