// Stands in for the game's GameNetcodeStuff.PlayerControllerB: a player slot and what that player looks at.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isTypingChat;
        public string playerUsername = "Player";
        // What the player's view rests on (the game finds it by a ray cast; the stand-in's `look` sets it).
        public GameObject lookingAt;
        public string cursorTip = "";

        private void Update()
        {
            // Only the player at this machine checks what is under the crosshair.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            GrabbableObject item = lookingAt == null ? null : lookingAt.GetComponent<GrabbableObject>();
            cursorTip = item == null ? "" : "Grab : [E]";
        }
    }
}
