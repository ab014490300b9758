using System.Runtime.InteropServices;

namespace CustomQuickChats.Input;

/// <summary>
/// Detects a controller button newly pressed since a baseline, polling XInput on all four controller slots.
/// Button numbers are XInput button bits (see <see cref="ControllerBindingState"/>).
/// </summary>
public sealed class ControllerButtonCapture
{
    private const int MaxControllers = 4;
    private const int ErrorSuccess = 0;
    private const int DpadMask = 0x000F;

    private readonly ushort[] _baseline = new ushort[MaxControllers];

    /// <summary>
    /// Records the buttons held now, so only presses after this count.
    /// </summary>
    public void CaptureBaseline()
    {
        for (var i = 0; i < MaxControllers; i++)
        {
            _baseline[i] = ReadButtons(i);
        }
    }

    /// <summary>
    /// True when a button was pressed since the baseline; the binding names the lowest such button.
    /// </summary>
    public bool TryDetect(out ControllerBindingState binding)
    {
        if (TryDetectNewPress(0xFFFF, out var buttonNumber))
        {
            binding = new ControllerBindingState { ButtonNumber = buttonNumber };
            return true;
        }

        binding = ControllerBindingState.None();
        return false;
    }

    /// <summary>
    /// True when a button was pressed since the baseline: any non-D-pad button, or the D-pad in the listened direction.
    /// </summary>
    public bool TryDetectAnyDpadListenInput(string direction, out int buttonNumber)
    {
        var dpadBit = direction switch
        {
            "Up" => 0,
            "Down" => 1,
            "Left" => 2,
            "Right" => 3,
            _ => -1
        };
        var accepted = (ushort)(0xFFFF & ~DpadMask);
        if (dpadBit >= 0)
        {
            accepted |= (ushort)(1 << dpadBit);
        }

        return TryDetectNewPress(accepted, out buttonNumber);
    }

    private bool TryDetectNewPress(ushort acceptedMask, out int buttonNumber)
    {
        for (var i = 0; i < MaxControllers; i++)
        {
            var current = ReadButtons(i);

            // A button released since the baseline counts again when pressed anew.
            _baseline[i] &= current;
            var pressed = (ushort)(current & ~_baseline[i] & acceptedMask);
            if (pressed != 0)
            {
                buttonNumber = System.Numerics.BitOperations.TrailingZeroCount(pressed);
                _baseline[i] = current;
                return true;
            }
        }

        buttonNumber = -1;
        return false;
    }

    private static ushort ReadButtons(int userIndex) =>
        XInputGetState((uint)userIndex, out var state) == ErrorSuccess ? state.Gamepad.wButtons : (ushort)0;

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint dwPacketNumber;
        public XInputGamepad Gamepad;
    }

    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(uint dwUserIndex, out XInputState pState);
}
