namespace TVBrowser.Licensing;

/// <summary>Whether an activation succeeded, and the message to show for it.</summary>
public readonly record struct ActivationResult(bool Ok, string Message);
