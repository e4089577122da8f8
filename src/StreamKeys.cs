namespace WeldeRix;

/// <summary>
/// The link's stream key is remote input, so it is checked before use.
/// </summary>
internal static class StreamKeys
{
    public static bool LooksValid(string? key)
        => key is { Length: > 0 and <= 64 } &&
           key.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>For the title— long enough to confirm what it is, too long to be a page header.</summary>
    public static string Mask(string key)
        => key.Length > 7 ? key[..7] + "…" : key;
}
