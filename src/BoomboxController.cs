using BoomboxController.Core;
using BoomboxController.Save;

namespace BoomboxController;

/// <summary>Base of the boombox and multiplayer patches: the saved settings and chat notices.</summary>
public class BoomboxController
{
    public static SaveManager saveManager = new SaveManager();

    /// <summary>Shows the text to the local player in the chat (where the terminal says progress and errors appear).</summary>
    public static void Notify(string text, string title)
    {
        if (HUDManager.Instance == null)
        {
            // No HUD yet (menu or tests): the log is the only place left.
            ModLog.Info(title + ": " + text);
            return;
        }

        HUDManager.Instance.AddChatMessage(text, title);
    }
}
