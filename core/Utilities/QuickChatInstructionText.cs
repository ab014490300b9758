namespace CustomQuickChats.Utilities;

/// <summary>
/// The Instructions page's sentence on opening the secondary chat menu.
/// </summary>
public static class QuickChatInstructionText
{
    /// <summary>
    /// The keyboard count when the preferred input mode is "Keyboard", else the controller count.
    /// </summary>
    public static int ResolveSecondaryMenuActivationCountForInstructions(
        string? preferredInputMode,
        int keyboardActivationCount,
        int controllerActivationCount) =>
        string.Equals(preferredInputMode, "Keyboard", StringComparison.OrdinalIgnoreCase)
            ? keyboardActivationCount
            : controllerActivationCount;

    /// <summary>
    /// One sentence for hold (0), single (1), double (2) or triple (3) press.
    /// </summary>
    public static string DescribeSecondaryChatInstruction(int activationCount) =>
        Math.Clamp(activationCount, 0, 3) switch
        {
            0 => "Send secondary menu messages by holding your Secondary Menu binding while pressing a chat trigger direction, then press a second direction to send that secondary-menu custom message.",
            1 => "Send secondary menu messages by single-pressing your Secondary Menu binding, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message.",
            2 => "Send secondary menu messages by double-pressing your Secondary Menu binding, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message.",
            _ => "Send secondary menu messages by triple-pressing your Secondary Menu binding, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message."
        };
}
