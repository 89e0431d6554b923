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

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warning, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Error(string message, Exception exception) => Write(LogLevel.Error, message + ": " + exception);

    private static void Write(LogLevel level, string message)
    {
        if (_log != null) _log.Log(level, message);
        else Console.WriteLine("[" + level + "] " + message);
    }
}
