namespace WeldeRix;

using System;

/// <summary>
/// One toast worth of studio news: text, a colour, and optionally a button that does something.
/// </summary>
/// <param name="Text">the message.</param>
/// <param name="Warning">amber instead of blue.</param>
/// <param name="ActionTitle">the button's label, if the toast has one.</param>
/// <param name="Action">what the button does.</param>
/// <param name="Seconds">how long it stays before going away on its own.</param>
internal sealed record StudioNotice(string Text, bool Warning = false, string? ActionTitle = null, Action? Action = null, double Seconds = 6);
