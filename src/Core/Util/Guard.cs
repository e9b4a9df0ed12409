using System.Runtime.CompilerServices;

namespace ElneZo.SupportAssist.Core.Util;

/// <summary>
/// Argument checks shared by the Core classes.
/// </summary>
public static class Guard
{
    /// <summary>
    /// Throws ArgumentNullException when value is null; without a name the caller's expression is used.
    /// </summary>
    public static T NotNull<T>(T value, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (value is null) throw new ArgumentNullException(name);
        return value;
    }

    /// <summary>
    /// Clamps value into [min, max]; it never throws for an out-of-range value.
    /// </summary>
    public static int InRange(int value, int min, int max, string name) => Math.Clamp(value, min, max);
}
