// Stands in for the game's HUDManager: the chat, whose lines the stand-in game prints.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public List<string> ChatMessageHistory = new List<string>();

    private void Awake()
    {
        Instance = this;
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        string line = string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage;
        // The mod may post from any thread; the list is shared with readers such as tests.
        lock (ChatMessageHistory)
        {
            ChatMessageHistory.Add(line);
        }

        Console.WriteLine("[chat] " + line);
    }
}
