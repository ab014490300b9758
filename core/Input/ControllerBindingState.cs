namespace CustomQuickChats.Input;

/// <summary>
/// A controller button binding: the XInput button bit number, -1 when unbound.
/// 0 D-pad Up, 1 Down, 2 Left, 3 Right, 4 Start, 5 Back, 6 LS, 7 RS, 8 LB, 9 RB, 12 A, 13 B, 14 X, 15 Y.
/// </summary>
public sealed class ControllerBindingState
{
    public int ButtonNumber { get; set; } = -1;

    public static ControllerBindingState None() => new();
}
