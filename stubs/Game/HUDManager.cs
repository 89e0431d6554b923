// Stands in for the game's HUDManager: the chat, whose lines the stand-in game prints.
using System;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped)
    {
        Console.WriteLine("[chat] " + nameOfUserWhoTyped + ": " + chatMessage);
    }
}
