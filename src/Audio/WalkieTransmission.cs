namespace BoomboxController.Audio;

/// <summary>
/// Boombox music relayed over walkie-talkies. This version starts no transmission, so at session
/// end there is nothing to stop; StopAll stays the single place the session end calls for it.
/// </summary>
public static class WalkieTransmission
{
    public static void StopAll()
    {
    }
}
