/*
 * Harmony prefix patches on the game's Terminal raise its typing character limit and intercept
 * typed lines that start with "command box". For a matching line, ParsePlayerSentence_Prefix
 * passes the words after the trigger to ExecuteTerminalCommand. That method maps each subcommand
 * to a short action name dispatched through CommandManager, or builds queue and pack listings with
 * rich-text tags removed. The output goes into a fresh TerminalNode that replaces the game's own
 * parse result, and any other input falls through to the original method.
 */
using BoomboxController.Core;
using HarmonyLib;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BoomboxController.Commands
{
    [HarmonyPatch(typeof(Terminal))]
    public static class TerminalCommands
    {
        private const string TriggerWord1 = "command";
        private const string TriggerWord2 = "box";

        public const int CharacterLimit = 1000;

        /// <summary>
        /// Never lowers the limit: a current value of 50 becomes 1000, while 2000 stays 2000.
        /// </summary>
        public static int RaiseCharacterLimit(int current)
        {
            return Math.Max(current, CharacterLimit);
        }

        [HarmonyPatch("TextChanged")]
        [HarmonyPrefix]
        public static bool TextChanged_Prefix(Terminal __instance)
        {
            try
            {
                TerminalNode terminalNode = __instance != null ? __instance.currentNode : null;
                // Only nodes below the limit are changed, so nodes that already allow more than
                // 1000 characters keep their own value.
                if (terminalNode != null && terminalNode.maxCharactersToType < CharacterLimit)
                {
                    terminalNode.maxCharactersToType = RaiseCharacterLimit(terminalNode.maxCharactersToType);
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not raise the terminal character limit: " + ex.Message);
            }
            // Always returns true, so the original TextChanged still runs after the node has been
            // adjusted.
            return true;
        }

        [HarmonyPatch("ParsePlayerSentence")]
        [HarmonyPrefix]
        public static bool ParsePlayerSentence_Prefix(Terminal __instance, ref TerminalNode __result)
        {
            // Returning true lets the game's own parser handle the input unchanged.
            if (__instance == null || __instance.screenText == null)
            {
                return true;
            }

            try
            {
                string fullText = __instance.screenText.text;
                int textAdded = __instance.textAdded;
                // textAdded counts the characters typed since the prompt, so the typed line is
                // taken from the end of the screen text. For example, a length of 30 with
                // textAdded 12 gives Substring(18). The guard prevents a negative start index.
                if (textAdded <= 0 || fullText.Length < textAdded)
                {
                    return true;
                }
                string line = fullText.Substring(fullText.Length - textAdded).Trim();
                if (string.IsNullOrWhiteSpace(line))
                {
                    return true;
                }

                // Splitting on spaces and tabs while dropping empty entries turns "Command   BOX
                // play x" into four words. Both trigger words are then compared ignoring case.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 ||
                    !parts[0].Equals(TriggerWord1, StringComparison.OrdinalIgnoreCase) ||
                    !parts[1].Equals(TriggerWord2, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Only the words after the trigger are passed on, so "command box" alone gives an
                // empty array and produces the help text.
                string output = ExecuteTerminalCommand(parts.Skip(2).ToArray());
                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = "> BOOMBOX CONTROLLER v2.1.0\n\n" + output + "\n\n";
                node.clearPreviousText = true;
                __result = node;
                // Returning false skips the original ParsePlayerSentence, so the node in __result,
                // which clears earlier text, is what the terminal shows.
                return false;
            }
            catch (Exception ex)
            {
                ModLog.Error("Terminal command failed", ex);
                // On any exception the original parser runs as if the line had not been
                // intercepted.
                return true;
            }
        }

        private static string StripRichText(string text)
        {
            // Removes anything between angle brackets, so "<color=red>Song</color>" becomes
            // "Song"; null gives an empty string.
            return Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty);
        }

        private static string ExecuteTerminalCommand(string[] args)
        {
            if (args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                return "Commands available:\n" +
                    "- command box play <url|search>\n" +
                    "- command box search <query>\n" +
                    "- command box add <url|search>\n" +
                    "- command box stop\n" +
                    "- command box skip\n" +
                    "- command box queue\n" +
                    "- command box volume <0-100>\n" +
                    "- command box packs\n" +
                    "- command box pack <name>";
            }

            // Lower-casing lets the switch match regardless of case, and the unknown-command
            // message echoes this lower-cased form.
            string subCommand = args[0].ToLowerInvariant();
            string[] remainingArgs = args.Skip(1).ToArray();

            switch (subCommand)
            {
                case "play":
                    // Only play, search and add check for a missing argument. The other actions
                    // are forwarded even with no further words.
                    if (remainingArgs.Length == 0) return "Usage: command box play <link or search terms>";
                    CommandManager.ExecuteTerminalAction("bplay", remainingArgs);
                    return "Loading... progress and errors appear in the chat.";

                case "search":
                    if (remainingArgs.Length == 0) return "Usage: command box search <terms>";
                    CommandManager.ExecuteTerminalAction("bsearch", remainingArgs);
                    return "Searching... progress and errors appear in the chat.";

                case "add":
                    if (remainingArgs.Length == 0) return "Usage: command box add <link or search terms>";
                    CommandManager.ExecuteTerminalAction("badd", remainingArgs);
                    return "Adding to the queue... progress appears in the chat.";

                case "stop":
                    CommandManager.ExecuteTerminalAction("bstop", remainingArgs);
                    return "Boombox music stopped.";

                case "skip":
                    CommandManager.ExecuteTerminalAction("bskip", remainingArgs);
                    return "Skip command dispatched.";

                case "queue":
                    // The queue listing is built from FindTarget's result and returned directly
                    // rather than dispatched as an action.
                    return StripRichText(CommandManager.BuildQueueText(CommandManager.FindTarget()));

                case "volume":
                    CommandManager.ExecuteTerminalAction("bvolume", remainingArgs);
                    return "Volume adjusted.";

                case "packs":
                    return StripRichText(CommandManager.BuildPacksText());

                case "pack":
                    CommandManager.ExecuteTerminalAction("bpack", remainingArgs);
                    return "Pack playback command dispatched.";

                default:
                    return "Unknown command: '" + subCommand + "'. Type 'command box help' for commands.";
            }
        }
    }
}
