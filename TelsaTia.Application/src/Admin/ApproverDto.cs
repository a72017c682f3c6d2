using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using static TelsaTia.Domain.Tenancy.Permission;

namespace TelsaTia.Application.Admin;

/// <summary>Someone who can grant an exception - shown on the desk that needed one.</summary>
public sealed record ApproverDto(Guid UserId, string Name, string Role);
