using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BoomboxController.Boombox;
using BoomboxController.Multiplayer;
using HarmonyLib;

namespace BoomboxController.Core;

[BepInPlugin("WelriVio.BoomboxController", "Boombox Controller", "2.1.0")]
public class Plugin : BaseUnityPlugin
{
    public static Configs config;

    private void Awake()
    {
        // The logger comes first so that everything below can already log through the loader.
        ModLog.SetLogger(Logger);
        config = new Configs(Config);
        // The texts live in a file of their own so that players can translate them separately.
        Configs.lang = new Configs.Lang(new ConfigFile(
            Path.Combine(Paths.ConfigPath, "WelriVio.BoomboxController.lang.cfg"), true));

        MainThreadDispatcher.Create();
        ModPaths.EnsureDirectory(ModPaths.PluginDir);
        ModPaths.EnsureDirectory(ModPaths.ToolsDir);
        ModPaths.EnsureDirectory(ModPaths.CacheDir);
        ModPaths.EnsureDirectory(ModPaths.LocalMusicDir);

        // Started now so that the tools are ready before the first request.
        Downloader.EnsureToolsAsync().Forget("tool preparation");

        var harmony = new Harmony("WelriVio.BoomboxController");
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        // These two declare their patches per method without a class attribute, which PatchAll
        // skips; the class processor applies them all the same.
        harmony.CreateClassProcessor(typeof(BoomboxManager)).Patch();
        harmony.CreateClassProcessor(typeof(MultiplayerManager)).Patch();

        ModLog.Info("Boombox Controller 2.1.0 loaded.");
    }
}
