/*
 * Defines three urgency bands for a stock batch, listed from most urgent to least urgent.
 */
using TelsaTia.Application.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

/// <summary>How urgent a batch is, for the colour a cashier sees.</summary>
public enum ExpiryBand
{
    Expired,   // past its date
    Critical,  // within the critical window
    Soon,      // within the warning window
}
