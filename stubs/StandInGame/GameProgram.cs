// Stands in for the game itself: builds the scene as the game does, loads the plug-in as BepInEx would,
// runs frames in real time and takes the player's actions from standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandInGame
{
    public static class GameProgram
    {
        private const double FrameSeconds = 1.0 / 60.0;
        public static readonly List<BoomboxItem> Boomboxes = new List<BoomboxItem>();
        public static PlayerControllerB[] Players;
        public static Terminal Terminal;
        private static AudioClip[] musicClips;
        private static AudioClip[] stopClips;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double lastFrame;
        private static bool leaving;

        public static int Main(string[] args)
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "game");
            int hostPort = 0, clientPort = 0;
            // A game without the loader, as a player without the mod has.
            bool vanilla = args.Contains("--vanilla");
            args = args.Where(a => a != "--vanilla").ToArray();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--game": dir = Path.GetFullPath(args[i + 1]); break;
                    case "--host": hostPort = int.Parse(args[i + 1]); break;
                    case "--client": clientPort = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("usage: StandInGame [--game DIR] [--host PORT | --client PORT] [--vanilla]"); return 2;
                }
            }

            Setup(dir, hostPort, clientPort, vanilla);
            // Actions come from another thread but run on the main thread between frames.
            var actions = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    actions.Enqueue(line);
                }

                actions.Enqueue("quit");
            }) { IsBackground = true }.Start();

            lastFrame = Clock.Elapsed.TotalSeconds - FrameSeconds;
            Frame();
            Console.WriteLine("ready");
            while (true)
            {
                while (actions.TryDequeue(out string line))
                {
                    try
                    {
                        if (!Execute(line))
                        {
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A mistyped action shouldn't end the game.
                        Console.WriteLine("bad action '" + line + "': " + ex.Message);
                    }
                }

                RunFor(FrameSeconds);
            }
        }

        // Installs and loads the plug-in, builds the scene and starts the network; the scene starts with the first frame.
        public static void Setup(string gameDir, int hostPort, int clientPort, bool vanilla)
        {
            Paths.SetGameRoot(gameDir);
            string pluginDir = Path.Combine(Paths.PluginPath, "BoomboxController");
            Directory.CreateDirectory(pluginDir);
            foreach (string file in new[] { "BoomboxController.dll", "BoomboxController.pdb" })
            {
                string from = Path.Combine(AppContext.BaseDirectory, file);
                if (File.Exists(from))
                {
                    File.Copy(from, Path.Combine(pluginDir, file), true);
                }
            }

            // The loader runs before the game's scene exists.
            if (!vanilla)
            {
                Chainloader.LoadPlugins();
            }

            NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            GameNetworkManager gameNet = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Players = new PlayerControllerB[4];
            for (int i = 0; i < Players.Length; i++)
            {
                Players[i] = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            }

            gameNet.localPlayerController = Players[0];
            new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = Players;
            new GameObject("HUDManager").AddComponent<HUDManager>();
            GameObject terminalObject = new GameObject("Terminal");
            Terminal = terminalObject.AddComponent<Terminal>();
            Terminal.screenText = terminalObject.AddComponent<TMP_InputField>();
            TerminalNode welcome = ScriptableObject.CreateInstance<TerminalNode>();
            welcome.displayText = "Welcome to the terminal.\n\n";
            welcome.clearPreviousText = true;
            Terminal.LoadNewNode(welcome);

            musicClips = new[] { Tone("BoomboxSong1", 440f, 30f), Tone("BoomboxSong2", 523f, 30f) };
            stopClips = new[] { Tone("BoomboxStop", 220f, 0.3f) };
            Boomboxes.Clear();
            SpawnBoombox();

            if (hostPort > 0)
            {
                net.StartHost(hostPort);
            }
            else if (clientPort > 0)
            {
                // The stand-in Netcode connects before StartClient returns, so StartOfRound.Start sees this client's id.
                net.StartClient(clientPort);
                ulong self = net.LocalClientId;
                net.OnClientDisconnectCallback += id =>
                {
                    if (id == self && !leaving)
                    {
                        leaving = true;
                        Console.WriteLine("disconnected: the host has left");
                        GameNetworkManager.Instance.Disconnect();
                    }
                };
            }
        }

        public static BoomboxItem SpawnBoombox()
        {
            GameObject go = new GameObject("Boombox" + (Boomboxes.Count + 1));
            go.transform.position = new Vector3(Boomboxes.Count * 2f, 0f, 0f);
            // Items land at any yaw; each further boombox is turned a quarter more.
            go.transform.rotation = Quaternion.Euler(0f, Boomboxes.Count * 90f, 0f);
            AudioSource audio = go.AddComponent<AudioSource>();
            Shader shader = Shader.Find("HDRP/Lit");
            Color[] colours = { new Color(0.1f, 0.1f, 0.1f, 1f), new Color(0.5f, 0.5f, 0.5f, 1f), new Color(0.8f, 0.8f, 0.8f, 1f), new Color(0.6f, 0.1f, 0.1f, 1f) };
            go.AddComponent<MeshRenderer>().sharedMaterials = colours.Select(c => new Material(shader) { color = c }).ToArray();
            BoomboxItem box = go.AddComponent<BoomboxItem>();
            box.boomboxAudio = audio;
            box.itemProperties = ScriptableObject.CreateInstance<Item>();
            box.itemProperties.requiresBattery = true;
            box.insertedBattery = new Battery(false, 1f);
            box.musicAudios = musicClips;
            box.stopAudios = stopClips;
            go.AddComponent<NetworkObject>().Spawn();
            Boomboxes.Add(box);
            return box;
        }

        // A short sine tone in place of the game's recorded sounds.
        private static AudioClip Tone(string name, float hertz, float seconds)
        {
            const int rate = 44100;
            var data = new float[(int)(rate * seconds)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0.2f * (float)Math.Sin(2 * Math.PI * hertz * i / rate);
            }

            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static void Frame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            StandInEngine.RunFrame((float)(now - lastFrame));
            lastFrame = now;
        }

        // Runs frames in real time, about 60 a second.
        public static void RunFor(double seconds)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            do
            {
                double next = Clock.Elapsed.TotalSeconds + FrameSeconds;
                Frame();
                int sleep = (int)((Math.Min(next, end) - Clock.Elapsed.TotalSeconds) * 1000);
                if (sleep > 0)
                {
                    Thread.Sleep(sleep);
                }
            }
            while (Clock.Elapsed.TotalSeconds < end);
        }

        // Runs one player action; false once the player quits.
        public static bool Execute(string line)
        {
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return true;
            }

            string rest = parts.Length > 1 ? parts[1] : "";
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            switch (parts[0])
            {
                case "terminal":
                    Terminal.screenText.text += rest;
                    Terminal.TextChanged(Terminal.screenText.text);
                    Terminal.OnSubmit();
                    foreach (string screenLine in Terminal.screenText.text.TrimEnd().Split('\n'))
                    {
                        Console.WriteLine("[terminal] " + screenLine);
                    }
                    break;
                case "button":
                    BoomboxItem pressed = Box(rest);
                    if (pressed.itemProperties.requiresBattery && (pressed.insertedBattery == null || pressed.insertedBattery.empty))
                    {
                        Console.WriteLine("the boombox's battery is empty");
                        break;
                    }

                    pressed.UseItem(!pressed.isBeingUsed);
                    break;
                case "drain":
                    // The battery runs out during the next frame, as after a long use.
                    Box(rest).insertedBattery.charge = 0f;
                    break;
                case "grab":
                    Box(rest).playerHeldBy = local;
                    break;
                case "drop":
                    Box(rest).DiscardItem();
                    break;
                case "pocket":
                    BoomboxItem pocketed = Box(rest);
                    pocketed.playerHeldBy = local;
                    pocketed.PocketItem();
                    break;
                case "look":
                    local.lookingAt = Box(rest).gameObject;
                    break;
                case "key":
                    Keyboard.current.Press(rest);
                    break;
                case "move":
                    string[] m = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Players[int.Parse(m[0])].transform.position = new Vector3(Number(m[1]), Number(m[2]), Number(m[3]));
                    break;
                case "spawn":
                    SpawnBoombox();
                    Console.WriteLine("spawned boombox " + Boomboxes.Count);
                    break;
                case "status":
                    for (int i = 0; i < Boomboxes.Count; i++)
                    {
                        Console.WriteLine(Status(i + 1, Boomboxes[i]));
                    }
                    break;
                case "wait":
                    RunFor(Number(rest));
                    break;
                case "quit":
                    leaving = true;
                    GameNetworkManager.Instance.Disconnect();
                    StandInEngine.Quit();
                    return false;
                default:
                    Console.WriteLine("unknown action: " + line);
                    break;
            }

            return true;
        }

        private static BoomboxItem Box(string number)
        {
            return Boomboxes[(number.Length == 0 ? 1 : int.Parse(number)) - 1];
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Status(int number, BoomboxItem box)
        {
            AudioSource audio = box.boomboxAudio;
            string playing = audio.isPlaying && audio.clip != null
                ? audio.clip.name + " at " + audio.time.ToString("0.00", CultureInfo.InvariantCulture) + "s"
                : "nothing";
            string colours = string.Join(",", box.GetComponent<MeshRenderer>().sharedMaterials.Select(mat => ColorUtility.ToHtmlStringRGBA(mat.color)));
            Transform quad = box.transform.Find("QuadBoombox");
            Texture picture = quad == null ? null : quad.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            return string.Format(CultureInfo.InvariantCulture,
                "boombox {0}: {1}, playing {2}, volume {3:0.00}, pitch {4:0.00}, scale {5}, colours {6}, picture {7}, battery {8}, last sound {9}",
                number, box.isPlayingMusic ? "on" : "off", playing, audio.volume, audio.pitch, box.transform.localScale,
                colours, picture == null ? "none" : picture.width + "x" + picture.height + " at " + quad.localPosition + ", collider " + (quad.GetComponent<Collider>().enabled ? "on" : "off"),
                box.itemProperties.requiresBattery ? box.insertedBattery.charge.ToString("0%", CultureInfo.InvariantCulture) : "not needed",
                audio.LastOneShot == null ? "none" : audio.LastOneShot.name);
        }
    }
}
