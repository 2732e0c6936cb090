/*
 * Supplies the fixed list of PCC payloads, each paired with a label; the custom command dialog
 * lists exactly these entries, as DialogTests checks by count.
 */
using System.Collections.Generic;

namespace FD2TestUtility.Models;

/// <summary>
/// One template per PCC payload the main window sends, filled in for dispenser 01 and hose 1.
/// </summary>
public static class PccCommandCatalog
{
    /// <summary>
    /// A new list is built on each call. The *W entry is only a prefix: the text read back with *T
    /// must be appended before sending, as the tank configuration test shows.
    /// </summary>
    public static IReadOnlyList<PccCommandTemplate> GetTemplates() =>
    [
        new("F1", "Status"),
        new("F1X", "Status, extended"),
        new("FE", "Status, FE form"),
        new("FEX", "Status, FE form, extended"),
        new("*L", "Licence"),
        new("K", "System versions"),
        new("*F", "Read files"),
        new("J011W001239001239", "Set credit and cash price, dispenser 01 hose 1"),
        new("J011D000000000000", "Remove/disable price, dispenser 01 hose 1"),
        new("J011R", "Read grade unit price, dispenser 01 hose 1"),
        new("A0111999999000000", "Authorize dispenser 01 hose 1, mode 1, fill-up"),
        new("N01", "Deauthorize dispenser 01"),
        new("C01", "Stop dispenser 01"),
        new("D01", "Resume dispenser 01"),
        new("B01C", "Payout dispenser 01"),
        new("B01R", "Get transaction data, dispenser 01"),
        new("I011", "Get totals, dispenser 01 hose 1"),
        new("M01123456", "Assign grade map, hose n to grade n"),
        new("R01", "Reserve dispenser 01"),
        new("U01", "Release reservation, dispenser 01"),
        new("*R01", "Reader commands, dispenser 01"),
        new("*D", "Other devices"),
        new("*T", "Read tank configuration"),
        new("*W", "Write tank configuration: append the data read with *T"),
    ];
}
