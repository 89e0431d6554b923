using BoomboxController.Audio;
using BoomboxController.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618, CA1416

namespace BoomboxController;

public class GrabbleBoombox
{
}
