/*
 * Hooks the game's boombox item with Harmony so the mod's queue-based player can take over. After
 * the vanilla Start, it checks that the boombox has an audio source and a NetworkObject, applies
 * the battery setting and saved volume and keys, and attaches a BoomboxTrackPlayer. The StartMusic
 * prefix hands toggles to that player whenever it holds a custom queue, and otherwise lets vanilla
 * run. The PocketItem prefix and finalizer mark which boombox is being pocketed for the length of
 * that call, so StartMusic can ignore the stop that pocketing sends.
 */
using System;
using System.Reflection;
using BoomboxController.Core;
using BoomboxController.Multiplayer;
using BoomboxController.Save;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoomboxController.Boombox
{
    /// <summary>
    /// Harmony patches against vanilla <see cref="BoomboxItem"/>: attaching the audio player,
    /// replacing the toggle when a custom queue is active, the battery requirement, and keeping the
    /// music on while the boombox is pocketed.
    /// </summary>
    public class BoomboxManager : BoomboxController
    {
        /// <summary>
        /// Non-null only while a PocketItem call is running: the prefix sets it and the finalizer
        /// clears it, even on an exception.
        /// </summary>
        private static BoomboxItem _pocketing;
        /// <summary>
        /// Cached reflection handle for the vanilla play counter. It stays null if the field is
        /// missing or is not an int.
        /// </summary>
        private static FieldInfo _timesPlayedField;
        /// <summary>
        /// Set before the lookup, so a failed or empty lookup is never retried.
        /// </summary>
        private static bool _timesPlayedResolved;
        /// <summary>
        /// Static and shared by all boomboxes, so the saved keys are restored at most once per
        /// session, while the volume is applied to each boombox.
        /// </summary>
        private static bool _keysLoaded;

        /// <summary>
        /// Resets the vanilla <c>timesPlayedWithoutTurningOff</c> counter of a boombox, if this game
        /// version has that field.
        /// </summary>
        public static void ResetTimesPlayed(BoomboxItem boombox)
        {
            if (boombox == null) return;
            try
            {
                if (!_timesPlayedResolved)
                {
                    _timesPlayedResolved = true;
                    try
                    {
                        _timesPlayedField = AccessTools.Field(typeof(BoomboxItem), "timesPlayedWithoutTurningOff");
                        // A field of another type is discarded, so SetValue below, which passes a
                        // boxed int 0, cannot fail with a type mismatch.
                        if (_timesPlayedField != null && _timesPlayedField.FieldType != typeof(int))
                        {
                            _timesPlayedField = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        ModLog.Debug("timesPlayedWithoutTurningOff not found in this game version: " + ex.Message);
                    }
                }

                if (_timesPlayedField != null)
                {
                    _timesPlayedField.SetValue(boombox, 0);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug("Could not reset timesPlayedWithoutTurningOff: " + ex.Message);
            }
        }

        /// <summary>
        /// The postfix runs after vanilla Start. Any exception is logged and the remaining setup
        /// steps are skipped.
        /// </summary>
        [HarmonyPatch(typeof(BoomboxItem), "Start")]
        [HarmonyPostfix]
        private static void BoomboxItem_Start_Postfix(BoomboxItem __instance)
        {
            try
            {
                if (__instance == null) return;
                // A boombox rejected here gets no track player, so the StartMusic prefix finds
                // none and leaves it fully vanilla.
                if (__instance.boomboxAudio == null)
                {
                    ModLog.Warn("BoomboxItem without AudioSource ignored (" + __instance.name + ").");
                    return;
                }

                if (__instance.GetComponent<Unity.Netcode.NetworkObject>() == null)
                {
                    ModLog.Warn("BoomboxItem without NetworkObject ignored (" + __instance.name + ").");
                    return;
                }

                if (__instance.itemProperties != null)
                {
                    // The battery requirement follows the config;
                    // BoomboxTrackPlayer.IsBatteryEmpty reads this flag.
                    __instance.itemProperties.requiresBattery = Plugin.config.requireBattery.Value;
                }

                ApplySavedSettings(__instance);
                // Attach reuses a component that is already there, so running this twice still
                // leaves one player.
                BoomboxTrackPlayer.Attach(__instance);

                if (Plugin.config.visual.Value)
                {
                    // Visuals have their own try, so a failure there does not abort the setup that
                    // has already run.
                    try
                    {
                        VisualBoombox.Apply(__instance);
                    }
                    catch (Exception ex)
                    {
                        ModLog.Warn("Boombox visuals could not be applied: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Error("BoomboxItem.Start postfix failed (boombox stays vanilla)", ex);
            }
        }

        /// <summary>
        /// Returning false skips vanilla StartMusic; returning true lets it run.
        /// </summary>
        [HarmonyPatch(typeof(BoomboxItem), "StartMusic")]
        [HarmonyPrefix]
        private static bool BoomboxItem_StartMusic_Prefix(BoomboxItem __instance, bool startMusic, bool pitchDown)
        {
            try
            {
                if (__instance == null) return true;

                // Pocketing while playing: keep the music running.
                if (!startMusic && _pocketing == __instance && Plugin.config.keepPlayingInPocket.Value)
                {
                    // Swallows only the stop call made during PocketItem for this same boombox, so
                    // the audio keeps playing in the pocket.
                    return false;
                }

                var player = __instance.GetComponent<BoomboxTrackPlayer>();
                if (player == null || !player.HasCustomQueue || __instance.boomboxAudio == null)
                {
                    return true; // vanilla behaviour: no custom queue (or incompatible boombox)
                }

                // The toggle is applied locally first, then reported to the multiplayer layer with
                // the requested on/off value.
                player.HandleLocalToggle(startMusic, pitchDown);
                MultiplayerManager.OnVanillaToggle(player, startMusic);
                return false;
            }
            catch (Exception ex)
            {
                ModLog.Error("StartMusic prefix failed, falling back to vanilla", ex);
                // Any failure in the prefix lets vanilla handle the toggle.
                return true;
            }
        }

        [HarmonyPatch(typeof(BoomboxItem), "PocketItem")]
        [HarmonyPrefix]
        private static void BoomboxItem_PocketItem_Prefix(BoomboxItem __instance)
        {
            _pocketing = __instance;
        }

        [HarmonyPatch(typeof(BoomboxItem), "PocketItem")]
        [HarmonyFinalizer]
        private static Exception BoomboxItem_PocketItem_Finalizer(Exception __exception)
        {
            // Returning the exception unchanged keeps it thrown, because a Harmony finalizer only
            // suppresses an exception when it returns null.
            _pocketing = null;
            return __exception;
        }

        /// <summary>Applies the local user's saved settings to a boombox: initial volume and, once per
        /// session, the saved volume-up/volume-down keys.</summary>
        private static void ApplySavedSettings(BoomboxItem boombox)
        {
            // Default volume, kept when the cache cannot be read or is null.
            boombox.boomboxAudio.volume = 0.5f;
            Cache cache;
            try
            {
                cache = saveManager.LoadCache();
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not read saved settings: " + ex.Message);
                return;
            }

            if (cache == null) return;

            boombox.boomboxAudio.volume = Mathf.Clamp01(cache.Volume);

            // The flag is set before the keyboard check, so if no keyboard is present the keys are
            // not tried again this session.
            if (_keysLoaded) return;
            _keysLoaded = true;

            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            try
            {
                if (!string.IsNullOrEmpty(cache.UpButton))
                {
                    // Key names come from SaveVolume, which stores each key's displayName; this
                    // maps the name back to a key on the current layout.
                    Variables.up = keyboard.FindKeyOnCurrentKeyboardLayout(cache.UpButton);
                }

                if (!string.IsNullOrEmpty(cache.DownButton))
                {
                    Variables.down = keyboard.FindKeyOnCurrentKeyboardLayout(cache.DownButton);
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Saved volume keys could not be restored: " + ex.Message);
            }
        }
    }
}
