/*
 * Reports whether the key in Variables.up or Variables.down was pressed this frame; a null key
 * never counts.
 */
namespace BoomboxController.Input;

/// <summary>Reads the volume keys chosen in Variables.</summary>
public static class InputCompat
{
    public static bool IsVolumeUpPressed()
    {
        return Variables.up != null && Variables.up.wasPressedThisFrame;
    }

    public static bool IsVolumeDownPressed()
    {
        return Variables.down != null && Variables.down.wasPressedThisFrame;
    }
}
