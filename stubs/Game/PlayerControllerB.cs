// Stands in for the game's GameNetcodeStuff.PlayerControllerB: a player slot and what that player looks at.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isTypingChat;
        // What the player's view rests on (the game finds it by a ray cast; the stand-in's `look` sets it).
        public GameObject lookingAt;

        private void Update()
        {
            // Only the player at this machine checks what is under the crosshair.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        // The game shows its hover tip here; the stand-in has no screen to show it on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
        }
    }
}
