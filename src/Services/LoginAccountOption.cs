namespace Housing.Services;

/// <summary>
/// One login account listed in the selection options file.
/// </summary>
public sealed record LoginAccountOption(string Id, string Password);
