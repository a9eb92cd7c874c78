/*
 * Drives the menu list, its row controls, the mouse-click latch and the account form through
 * InputManager, one simulated frame at a time. Each step first updates the input with a keyboard
 * or mouse state and then updates the control, so the control sees that frame's press edges.
 * FormFrame is also used by CreatorOnlineTests to push text and keys into CreatorAuthPanel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Melreren.Input;
using Melreren.Screens;
using Melreren.UI;
using Xunit;

namespace Melreren.Tests;

public class MenuTests
{
    /// <summary>
    /// Scale 1 and no offset, so screen and UI coordinates are the same.
    /// </summary>
    private static readonly UiTransform Identity = new(1f, Vector2.Zero);

    /// <summary>Presses one key for a frame, then releases it, as the game's input would see it.</summary>
    private static void Press(InputManager input, MenuList menu, Keys key)
    {
        // The release frame after the press means the next call starts from an up key, so each
        // Press counts as one new press rather than a held key.
        input.Update(1 / 60f, new KeyboardState(key), default, default);
        menu.Update(1 / 60f, input, Identity);
        input.Update(1 / 60f, new KeyboardState(), default, default);
        menu.Update(1 / 60f, input, Identity);
    }

    [Fact]
    public void NavigationSkipsHeadersAndDisabledRowsAndActivatesTheChoice()
    {
        var chosen = new List<string>();
        int activations = 0, backs = 0;
        var menu = new MenuList { Bounds = new Rectangle(0, 0, 600, 400) };
        menu.AddHeader("RUN");
        menu.Add("New", () => chosen.Add("New"));
        menu.Add("Continue", () => chosen.Add("Continue"), null, enabled: false);
        menu.AddHeader("OTHER");
        menu.Add("Quit", () => chosen.Add("Quit"));
        menu.OnActivate = _ => activations++;
        menu.OnBack = () => backs++;
        var input = new InputManager();

        // Rows are indexed 0 header, 1 New, 2 disabled Continue, 3 header, 4 Quit; the first frame
        // settles the selection on the first selectable row, 1.
        Press(input, menu, Keys.None);
        Assert.Equal(1, menu.Selected);
        // Down skips disabled row 2 and header 3 to land on 4. A second Down stays at 4, so the
        // list doesn't wrap.
        Press(input, menu, Keys.Down);
        Assert.Equal(4, menu.Selected);
        Press(input, menu, Keys.Down);
        Assert.Equal(4, menu.Selected);
        // Enter picks Quit, Up skips back over 3 and 2 to New, Enter picks New, and Escape calls
        // OnBack once. OnActivate fires on each of the two activations.
        Press(input, menu, Keys.Enter);
        Press(input, menu, Keys.Up);
        Press(input, menu, Keys.Enter);
        Press(input, menu, Keys.Escape);

        Assert.Equal(new[] { "Quit", "New" }, chosen);
        Assert.Equal(2, activations);
        Assert.Equal(1, backs);
    }

    [Fact]
    public void RowControlsChangeTheirSettingWhenFocused()
    {
        float volume = 0.5f;
        bool vsync = false;
        var menu = new MenuList { Bounds = new Rectangle(0, 0, 600, 128) };
        menu.Add("Volume", null, Slider.For(volume, 0f, 1f, 0.25f, v => volume = v));
        menu.Add("VSync", null, Toggle.For(vsync, v => vsync = v));
        var input = new InputManager();

        // The slider starts at 0.5 with step 0.25, so Right gives 0.75, and two more Rights stop
        // at the maximum of 1.
        Press(input, menu, Keys.Right);
        Assert.Equal(0.75f, volume);
        Press(input, menu, Keys.Right);
        Press(input, menu, Keys.Right);
        Assert.Equal(1f, volume);
        Assert.False(vsync);

        // Down moves focus to the VSync row, where Left flips the toggle and leaves the volume as
        // it was.
        Press(input, menu, Keys.Down);
        Press(input, menu, Keys.Left);
        Assert.True(vsync);
        Assert.Equal(1f, volume);
    }

    /// <summary>The mouse at a point with only the left button in the given state.</summary>
    internal static MouseState Mouse(Point at, ButtonState left) =>
        new(at.X, at.Y, 0, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

    /// <summary>One frame of the account form: the typed text and one held key reach it, as in the game.</summary>
    internal static void FormFrame(InputManager input, CreatorAuthPanel panel, string text, Keys key = Keys.None)
    {
        // Text is queued before the input update so that this frame's update carries it to the
        // panel; these frames are 0.2 s long.
        input.AddText(text);
        input.Update(0.2f, new KeyboardState(key), default, default);
        panel.Update(0.2f, input, Identity);
    }

    [Fact]
    public void ClickSeenByTheSnapshotAndThenLatchedFiresOnce()
    {
        var input = new InputManager();
        var up = Mouse(new Point(5, 5), ButtonState.Released);
        var down = Mouse(new Point(5, 5), ButtonState.Pressed);
        var presses = new List<bool>();
        void Frame(MouseState mouse, bool latched)
        {
            input.Update(1 / 60f, default, mouse, default, latched);
            presses.Add(input.MouseLeftPressed);
        }

        // Expected presses per frame, as asserted below: the press edge in frame 2 fires, frame
        // 3's latch with the button still down does not fire again, frame 5's latch with the
        // button up does fire, and the rest stay false.
        Frame(up, false);
        Frame(down, false);
        Frame(down, true);
        Frame(up, false);
        Frame(up, true);
        Frame(up, false);

        Assert.Equal(new[] { false, true, false, false, true, false }, presses);
    }

    [Fact]
    public void BackspaceInTheAccountFormDeletesAndEscapeCloses()
    {
        int closed = 0;
        var panel = new CreatorAuthPanel { OnClosed = () => closed++ };
        panel.Show(CreatorAuthPanel.Mode.Login);
        var input = new InputManager();
        void Frame(string text, Keys key = Keys.None) => FormFrame(input, panel, text, key);

        // Back removes one character from the first field. The empty frame that follows releases
        // Back, so Escape arrives as a fresh key, closes the panel and calls OnClosed exactly
        // once.
        Frame("reaper");
        Frame("", Keys.Back);
        Assert.Equal("reape", panel.FieldA);
        Assert.True(panel.Open);
        Frame("");
        Frame("", Keys.Escape);
        Assert.False(panel.Open);
        Assert.Equal(1, closed);
    }
}
