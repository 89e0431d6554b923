using BoomboxController.Audio;
using BoomboxController.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618, CA1416

namespace BoomboxController;

// The game's per-frame hover check marks the boombox the local player looks at, for the volume keys.
[HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
public class GrabbleBoombox
{
    private static void Postfix(PlayerControllerB __instance)
    {
        if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController || __instance.lookingAt == null) return;
        var player = __instance.lookingAt.GetComponent<Boombox.BoomboxTrackPlayer>();
        if (player != null) Boombox.BoomboxTrackPlayer.MarkHovered(player);
    }
}
