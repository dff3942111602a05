namespace SyraTra.Launcher;

/// <param name="Message">Status line for the footer.</param>
/// <param name="Percent">Download progress from 0 to 100, or null when it is not known.</param>
internal sealed record UpdateProgress(string Message, int? Percent);
