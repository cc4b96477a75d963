using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace GalmeZo;

/// <summary>
/// Short helpers for localised text, kept in the same namespace so call sites stay short.
/// </summary>
public static class L10nFns
{
    /// <summary>Shorthand for <c>L10n.T(s)</c>.</summary>
    public static string L(string s) => L10n.T(s);
}
