/*
 * The game's menu and gameplay input actions, and the three device kinds that input can come from.
 */
using Microsoft.Xna.Framework.Input;

namespace Melreren.Input;

public enum InputAction
{
    Up, Down, Left, Right, Confirm, Back, Pause,
    MoveLeft, MoveRight, Jump, Dash, Attack, Special,
    Interact, Protect, SoulPull, SoulShot,
    MatterReforge,
}

public enum InputSource
{
    Keyboard,
    Mouse,
    Gamepad,
}
