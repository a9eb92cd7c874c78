using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Melreren.Input;

namespace Melreren.Core;

/// <summary>
/// Per-frame input state. Backed by the shared <see cref="InputManager"/>: movement
/// keys are exposed as levels, everything else as one-shot (edge) events.
/// </summary>
public class InputController
{
    private readonly InputManager _im;

    /// <summary>
    /// This builds its own InputManager, so it does not share remaps with the UI.
    /// </summary>
    public InputController() : this(new InputManager()) { }

    /// <summary>Preferred — share an InputManager (and its remaps) between InputController and UI handlers.</summary>
    public InputController(InputManager shared) => _im = shared;

    /// <summary>
    /// Movement is read as a held state, so it continues for every frame the key is down.
    /// </summary>
    public bool MoveLeft  => _im.IsHeld(InputAction.MoveLeft);
    public bool MoveRight => _im.IsHeld(InputAction.MoveRight);
    public bool MoveDown  => _im.IsHeld(InputAction.Down);

    public bool JumpPressed       => _im.WasPressed(InputAction.Jump);
    public bool DashPressed       => _im.WasPressed(InputAction.Dash);
    public bool AttackPressed     => _im.WasPressed(InputAction.Attack);
    public bool SpecialPressed    => _im.WasPressed(InputAction.Special);
    public bool InteractPressed   => _im.WasPressed(InputAction.Interact);
    public bool ProtectPressed    => _im.WasPressed(InputAction.Protect);
    public bool ProtectHeld       => _im.IsHeld(InputAction.Protect);
    public bool SoulPullPressed   => _im.WasPressed(InputAction.SoulPull);
    public bool SoulPullHeld      => _im.IsHeld(InputAction.SoulPull);
    public bool SoulShotPressed   => _im.WasPressed(InputAction.SoulShot);
    public bool MatterReforgePressed => _im.WasPressed(InputAction.MatterReforge);
    /// <summary>
    /// Edge versions of the move keys, true only on the frame of the press, e.g. for menu steps.
    /// </summary>
    public bool LeftPressed       => _im.WasPressed(InputAction.MoveLeft);
    public bool RightPressed      => _im.WasPressed(InputAction.MoveRight);

    /// <summary>
    /// These read raw keys, so remapping does not affect them.
    /// </summary>
    public bool DebugToggled      => _im.WasKeyPressed(Keys.F1);
    public bool RestartPressed    => _im.WasKeyPressed(Keys.R);

    /// <summary>
    /// Empty on purpose; the shared InputManager must be updated elsewhere once per frame, or every
    /// value here stays the same.
    /// </summary>
    public void Update() { /* delegated to InputManager */ }
}
