using System;
using BoomboxController.Audio;
using BoomboxController.Boombox;
using BoomboxController.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618, CA1416

namespace BoomboxController;

// The class attribute lets PatchAll find the method's patch.
[HarmonyPatch]
public class GrabbleBoombox
{
    // The game's per-frame hover check marks the boombox the local player looks at, for the volume
    // keys.
    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
    [HarmonyPostfix]
    private static void PlayerControllerB_SetHoverTip_Postfix(PlayerControllerB __instance)
    {
        try
        {
            if (GameNetworkManager.Instance == null ||
                __instance != GameNetworkManager.Instance.localPlayerController || __instance.lookingAt == null)
            {
                return;
            }

            var player = __instance.lookingAt.GetComponent<BoomboxTrackPlayer>();
            if (player != null) BoomboxTrackPlayer.MarkHovered(player);
        }
        catch (Exception ex)
        {
            ModLog.Error("Hover postfix failed", ex);
        }
    }
}
