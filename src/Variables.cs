using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BoomboxController;

/// <summary>The volume keys; numpad plus and minus until saved keys replace them.</summary>
public static class Variables
{
    public static KeyControl up = Keyboard.current?.numpadPlusKey;
    public static KeyControl down = Keyboard.current?.numpadMinusKey;
}
