namespace CustomQuickChats.Support;

public enum SupportTicketError
{
    None,
    Network,
    Rejected,
    Server,
    Attachment,
}

/// <summary>
/// The outcome of one ticket submission.
/// </summary>
public sealed class SupportTicketResult
{
    public bool Ok => Error == SupportTicketError.None;

    public SupportTicketError Error { get; init; }

    /// <summary>The server's message, when it sent one.</summary>
    public string? ErrorMessage { get; init; }

    public string? TicketId { get; init; }
}
