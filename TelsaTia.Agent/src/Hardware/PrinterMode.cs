/*
 * How the till reaches a printer. None (the default of a fresh till) prints nothing; Network sends
 * raw ESC/POS bytes to Host:Port over TCP; Windows hands the same bytes to a Windows print queue.
 */
namespace TelsaTia.Agent.Hardware;

public enum PrinterMode
{
    /// <summary>No printer set up: receipts and tickets are skipped, a test print says so.</summary>
    None = 0,
    /// <summary>A network receipt printer, raw ESC/POS on Host:Port (9100 by default).</summary>
    Network = 1,
    /// <summary>A printer installed in Windows, by queue name; sent to it as a RAW print job.</summary>
    Windows = 2,
}
