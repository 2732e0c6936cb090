namespace FD2TestUtility.Models;

/// <summary>
/// A PCC payload offered in the custom command window; the combo shows it by its text.
/// </summary>
public sealed record PccCommandTemplate(string Command, string Notes)
{
    public override string ToString() => $"{Command}  ({Notes})";
}
