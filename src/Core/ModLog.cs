using System;
using BepInEx.Logging;

namespace BoomboxController.Core;

/// <summary>
/// The mod's log. Until the plug-in hands over the loader's logger (tests run without it), lines
/// go to the console.
/// </summary>
public static class ModLog
{
    private static ManualLogSource _log;

    public static void SetLogger(ManualLogSource log)
    {
        _log = log;
    }

    public static void Debug(string message)
    {
        if (_log != null) _log.LogDebug(message);
        else Console.WriteLine("[Debug] " + message);
    }

    public static void Info(string message)
    {
        if (_log != null) _log.LogInfo(message);
        else Console.WriteLine("[Info] " + message);
    }

    public static void Warn(string message)
    {
        if (_log != null) _log.LogWarning(message);
        else Console.WriteLine("[Warning] " + message);
    }

    public static void Error(string message)
    {
        if (_log != null) _log.LogError(message);
        else Console.WriteLine("[Error] " + message);
    }

    public static void Error(string message, Exception exception)
    {
        Error(message + ": " + exception);
    }
}
