namespace CustomQuickChats.Support;

/// <summary>
/// The ticket categories the support service accepts.
/// </summary>
public static class SupportTicketCategories
{
    public static IReadOnlyList<(string Value, string DisplayName)> All { get; } =
    [
        ("bug", "Bug report"),
        ("license", "License / activation"),
        ("billing", "Billing"),
        ("feature", "Feature request"),
        ("other", "Other"),
    ];
}
