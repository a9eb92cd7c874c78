/*
 * Draws the in-game heads-up display with MonoGame's SpriteBatch: a moon emblem with health,
 * essence, matter and guard bars, rows of soul-upgrade chips and buff pills, a node map of the
 * run, essence and enemy counters, control hints with an objective line, and a full-screen
 * upgrade-offer overlay. Update rebuilds the layout each call and refreshes cached display strings
 * only when their source values change. It also lays out the map again when the run's seed or node
 * count changes, and pre-wraps the offer card text. Draw indexes the arrays Update fills, so
 * Update must have run for the current world first. The constructor generates eight textures
 * procedurally, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Player;
using Melreren.Roguelike;
using Melreren.World;

namespace Melreren.UI;

/// <summary>In-game HUD: player cluster, soul chips, buff pills, map panel, control hints.</summary>
public class GameHud : IDisposable
{
    /// <summary>
    /// Centre of the 32 × 18 node texture, so every node rectangle is drawn centred on its map
    /// position whatever scale is applied.
    /// </summary>
    private static readonly Vector2 NodeOrigin = new(16, 9);

    private readonly SpriteFont _hud, _small, _body;
    private readonly Texture2D _moon, _pill, _disc, _flame, _creature, _mapPanel, _nodeRect, _sparkle;

    /// <summary>
    /// Offer array the card strings were built from; it is compared by reference, so a new array
    /// forces a rebuild even with equal contents.
    /// </summary>
    private SoulUpgrade[]? _cachedOffer;
    /// <summary>
    /// Sentinel seed that no run is expected to use, so the first Update always builds map
    /// positions.
    /// </summary>
    private long _mapSeed = long.MinValue;
    private Vector2[] _mapPos = Array.Empty<Vector2>();
    /// <summary>
    /// Pixel size of unvisited and visited node rectangles; BuildMapPositions replaces this default
    /// to fit the run's depth.
    /// </summary>
    private Vector2 _nodeSize = new(26, 14);
    /// <summary>
    /// Default 1920 × 1080 layout at scale 1, used until the first Update supplies the real size.
    /// </summary>
    private GameHudLayout _layout = GameHudLayout.Build(1920, 1080, 1f);

    private string _healthText = "", _essenceText = "", _currencyText = "", _enemyText = "", _nodeText = "";
    private string _objective = "Find the next node";
    private string[][] _offerLines = Array.Empty<string[]>();
    private string[] _offerCosts = Array.Empty<string>(), _offerStacks = Array.Empty<string>();
    /// <summary>
    /// -1 forces the offer strings to be built on the first upgrade screen, since a real stack
    /// total is never negative.
    /// </summary>
    private int _totalStacks = -1;
    private float _offerCardWidth = 320f;
    private string _offerEssence = "";
    /// <summary>
    /// -1 sentinels make the first Update build every cached string, because a real node id or
    /// count is never -1.
    /// </summary>
    private int _hp = -1, _maxHp = -1, _essence = -1, _enemies = -1, _node = -1;
    private SoulChip[] _soulChips = Array.Empty<SoulChip>();
    private BuffPill[] _buffPills = Array.Empty<BuffPill>();

    private readonly record struct SoulChip(string Name, int Stacks, Color Tint);
    private readonly record struct BuffPill(string Label, string Value, Color Tint);

    public GameHud(GraphicsDevice gd, ContentManager content)
    {
        // The fonts come from the ContentManager, so Dispose leaves them alone; only the generated
        // textures are owned here.
        _hud = content.Load<SpriteFont>("Fonts/HUD");
        _small = content.Load<SpriteFont>("Fonts/Small");
        _body = content.Load<SpriteFont>("Fonts/Body");
        _moon = BuildMoon(gd);
        _pill = BuildPill(gd);
        _disc = BuildDisc(gd);
        _flame = BuildFlame(gd);
        _creature = BuildCreature(gd);
        _mapPanel = BuildMapPanel(gd);
        _nodeRect = BuildNodeRect(gd);
        _sparkle = BuildSparkle(gd);
    }

    public void Update(GameWorld world, int width, int height, float uiScale)
    {
        // The layout is rebuilt on every call, so a window resize or UI-scale change takes effect
        // on the next frame.
        _layout = GameHudLayout.Build(width, height, uiScale);

        // Ceiling keeps a nearly dead player from reading zero: 0.3 HP shows as "1 / maxHp".
        int hp = (int)MathF.Ceiling(world.Player.Hp);
        int maxHp = (int)world.Player.MaxHp;
        if (hp != _hp || maxHp != _maxHp)
        {
            _hp = hp; _maxHp = maxHp;
            _healthText = $"{hp} / {maxHp}";
        }
        if (_essence != world.Player.Essence)
        {
            _essence = world.Player.Essence;
            _currencyText = _essence.ToString();
            _offerEssence = $"essence {_essence}";
            // At or below 100 the text reads "65 / 100" to match the bar's 100-point scale; above
            // 100 the bar stays full and the text shows the plain amount, e.g. "140".
            _essenceText = _essence <= 100 ? $"{_essence} / 100" : _currencyText;
        }
        if (_enemies != world.Enemies.Count) { _enemies = world.Enemies.Count; _enemyText = _enemies.ToString(); }
        // A new seed or node count means a different map, so positions are rebuilt and _node is
        // reset to force the node label to refresh with the new count.
        if (_mapSeed != world.Run.Seed || _mapPos.Length != world.Run.NodeCount) { BuildMapPositions(world.Run); _node = -1; }
        // Ids are zero-based, so node id 0 of a 12-node run shows as "Node 1/12".
        if (_node != world.CurrentNode.Id) { _node = world.CurrentNode.Id; _nodeText = $"Node {_node + 1}/{world.Run.NodeCount}"; }

        int offerCount = world.UpgradeOffer?.Length ?? 0;
        // Width left for cards after 40 px margins on both sides and a 28 px gap between
        // neighbours. With a 1000 px safe width and 3 offers: 1000 - 80 - 56 = 864, and 864 / 3 =
        // 288, so cards are 288 px wide instead of the 320 px cap.
        float maxCardWidth = _layout.SafeBounds.Width - 2 * 40f - 28f * Math.Max(0, offerCount - 1);
        float cardWidth = Math.Min(320f, maxCardWidth / Math.Max(1, offerCount));
        if (world.IsUpgrading && world.UpgradeOffer is not null)
        {
            // Strings are rebuilt only when the offer array, the player's total stacks or the card
            // width changes, so MeasureString-based wrapping is not repeated every frame.
            if (!ReferenceEquals(_cachedOffer, world.UpgradeOffer) || _totalStacks != world.Upgrades.TotalStacks || _offerCardWidth != cardWidth)
            {
                _offerCardWidth = cardWidth;
                _cachedOffer = world.UpgradeOffer;
                _totalStacks = world.Upgrades.TotalStacks;
                _offerLines = new string[_cachedOffer.Length][];
                _offerCosts = new string[_cachedOffer.Length];
                _offerStacks = new string[_cachedOffer.Length];
                for (int i = 0; i < _cachedOffer.Length; i++)
                {
                    var u = _cachedOffer[i];
                    // The wrap width leaves 16 px of padding on each side, matching the x + 16
                    // text inset in DrawSoulOffer.
                    _offerLines[i] = WrapText(_hud, u.Description, _offerCardWidth - 32f);
                    _offerCosts[i] = $"cost {u.Cost}";
                    // Stack counts come from the upgrade state at rebuild time; the _totalStacks
                    // check above refreshes them after a purchase.
                    _offerStacks[i] = $"stack {world.Upgrades.StackCount(u.Id)}/{u.MaxStacks}";
                }
            }
        }

        // The objective and the chip rows are recomputed every Update regardless of change,
        // because buff timers tick continuously.
        _objective = ObjectiveFor(world.CurrentNode.Type, _enemies, world.Pickups.Count, world.AltarAvailable, world.RunComplete);
        RebuildStatusChips(world);
    }

    /// <summary>
    /// Rules are checked in priority order: run complete, then altar, then live enemies by room
    /// type, then pickups. A boss room with 3 enemies gives "End the world"; the same room with 0
    /// enemies and 2 pickups gives "Gather the rewards"; with neither it gives "Find the next
    /// node".
    /// </summary>
    public static string ObjectiveFor(RoomType room, int enemies, int pickups, bool altarAvailable, bool complete)
    {
        if (complete) return "The world is free";
        if (altarAvailable) return "Commune at the altar";
        if (enemies > 0) return room switch
        {
            RoomType.Challenge => "Survive the challenge",
            RoomType.Miniboss => "Face the guardian",
            RoomType.Boss => "End the world",
            _ => "Defeat the creatures"
        };
        if (pickups <= 0) return "Find the next node";
        return "Gather the rewards";
    }

    public void Draw(SpriteBatch sb, GameWorld world, bool useGamepad)
    {
        DrawPlayerCluster(sb, world);
        DrawMinimapPanel(sb, world);
        DrawCounters(sb, world);
        DrawBottomBar(sb, useGamepad);
        // The offer overlay is drawn last so its dimming fill covers the rest of the HUD.
        if (world.IsUpgrading && world.UpgradeOffer is not null) DrawSoulOffer(sb, world, useGamepad);
    }

    private void DrawPlayerCluster(SpriteBatch sb, GameWorld world)
    {
        Reaper player = world.Player;
        float t = world.Time;
        Vector2 o = _layout.PlayerOrigin;

        // Soft violet glow behind the moon emblem at 22% opacity.
        sb.Draw(UiTextures.SoftCircle, o + new Vector2(20, 12), null, new Color(120, 90, 200) * 0.22f, 0f, Vector2.Zero, new Vector2(1.9375f, 1.9375f), SpriteEffects.None, 0f);
        // Breathing factor runs 0.76 to 1.0, so the moon's alpha swings between about 178 and 235.
        float breathe = 0.88f + 0.12f * MathF.Sin(t * 2.2f);
        sb.Draw(_moon, o + new Vector2(24, 20), null, new Color(158, 128, 238, (int)(235f * breathe)), 0f, Vector2.Zero, new Vector2(1.1666666f, 1.1666666f), SpriteEffects.None, 0f);

        // Bars start 124 px right of the cluster origin, leaving room for the moon emblem.
        float barX = o.X + 124, healthWidth = _layout.HealthWidth, essenceWidth = _layout.EssenceWidth;
        float frac = MathHelper.Clamp(player.Hp / player.MaxHp, 0f, 1f);
        Color hpColor = new(232, 72, 84);
        // Below a quarter of max health the bar alpha pulses between 150 and 255 at 6 radians per
        // second.
        if (frac < 0.25f) hpColor = new Color((byte)232, (byte)72, (byte)84, (byte)(150 + 105 * MathF.Abs(MathF.Sin(t * 6f))));
        DrawBar(sb, barX, o.Y + 50, healthWidth, 16, frac, hpColor);
        DrawRightText(sb, _hud, _healthText, barX + healthWidth + 16, o.Y + 46, new Color(228, 224, 238));

        int ess = player.Essence;
        // Essence fills against a fixed 100-point scale and is clamped, so any amount from 100
        // upward shows a full bar.
        DrawBar(sb, barX, o.Y + 82, essenceWidth, 16, MathHelper.Clamp(ess / 100f, 0f, 1f), new Color(148, 124, 240));
        DrawRightText(sb, _hud, _essenceText, barX + essenceWidth + 16, o.Y + 78, new Color(196, 182, 240));

        float matter = MathHelper.Clamp(world.Matter.Amount / world.Matter.Capacity, 0f, 1f);
        Color matterColor = new(110, 225, 240);
        // A denied spend flashes red for 0.35 s and takes precedence over the 0.18 s white flash
        // for a successful spend.
        if (t - world.MatterDenyTime < 0.35f) matterColor = new Color(255, 96, 84);
        else if (t - world.MatterSpendTime < 0.18f) matterColor = new Color(225, 250, 255);
        DrawBar(sb, barX, o.Y + 99, essenceWidth, 8, matter, matterColor);
        // The sparkle after the matter bar is tinted with the edge colour
        // Structures.Materials.EdgeColor gives for the imbued material.
        sb.Draw(_sparkle, new Vector2(barX + essenceWidth + 13, o.Y + 103), null, Structures.Materials.EdgeColor(world.ImbuedMaterial), 0f, Vector2.Zero, new Vector2(0.6875f, 0.6875f), SpriteEffects.None, 0f);

        float guardFrac = MathHelper.Clamp(player.GuardMeter / 100f, 0f, 1f);
        // Guard strip colours: a fast 18 rad/s red flash while broken, bright while guarding, and
        // muted blue otherwise.
        Color guardColor = player.IsGuardBroken
            ? new Color((byte)255, (byte)90, (byte)70, (byte)(140 + 115 * MathF.Abs(MathF.Sin(t * 18f))))
            : player.IsGuarding ? new Color(205, 242, 255) : new Color(140, 200, 232, 170);
        UiTextures.FillRect(sb, new Rectangle((int)barX, (int)o.Y + 110, (int)healthWidth, 3), new Color(28, 24, 52, 190));
        // When any guard remains, the fill is at least 3 px wide so a small guard stays visible;
        // fractions at or below 0.004 draw only the dark track.
        if (guardFrac > 0.004f) UiTextures.FillRect(sb, new Rectangle((int)barX, (int)o.Y + 110, (int)Math.Max(3f, healthWidth * guardFrac), 3), guardColor);

        DrawSoulAndBuffChips(sb);
    }

    /// <summary>
    /// Chips follow SoulUpgradeDatabase.All order and only include upgrades the player holds; pills
    /// follow BuffType declaration order and only include active buffs.
    /// </summary>
    private void RebuildStatusChips(GameWorld world)
    {
        var chips = new List<SoulChip>();
        foreach (var u in SoulUpgradeDatabase.All)
        {
            int stacks = world.Upgrades.StackCount(u.Id);
            if (stacks > 0) chips.Add(new SoulChip(u.Name, stacks, u.Tint));
        }
        _soulChips = chips.ToArray();

        var pills = new List<BuffPill>();
        var buffs = world.Player.Buffs;
        foreach (BuffType type in (BuffType[])Enum.GetValues(typeof(BuffType)))
        {
            if (!buffs.Has(type)) continue;
            // The shield pill shows the shield amount as a whole number; every other buff shows
            // its Remaining value to one decimal, e.g. "3.5".
            string value = type == BuffType.SpiritShield ? $"{(int)buffs.Shield}" : $"{buffs.Remaining(type):0.0}";
            pills.Add(new BuffPill(BuffLabel(type), value, BuffTint(type)));
        }
        _buffPills = pills.ToArray();
    }

    /// <summary>
    /// Types without a short label fall back to their enum name in upper case.
    /// </summary>
    private static string BuffLabel(BuffType type) => type switch
    {
        BuffType.SoulSurge => "SURGE",
        BuffType.SoulMagnet => "MAGNET",
        BuffType.DeathWard => "WARD",
        BuffType.SpiritShield => "SHIELD",
        BuffType.ReaperHaste => "HASTE",
        BuffType.ScytheCharge => "SCYTHE",
        _ => type.ToString().ToUpperInvariant()
    };

    private static Color BuffTint(BuffType type) => type switch
    {
        BuffType.SoulSurge => new Color(255, 150, 70),
        BuffType.SoulMagnet => new Color(110, 210, 255),
        BuffType.DeathWard => new Color(240, 110, 140),
        BuffType.SpiritShield => new Color(140, 230, 190),
        BuffType.ReaperHaste => new Color(255, 220, 120),
        BuffType.ScytheCharge => new Color(200, 160, 255),
        _ => new Color(180, 180, 200)
    };

    private void DrawSoulAndBuffChips(SpriteBatch sb)
    {
        // Rows start under the bars, at the same x as the bars, and below the 3 px guard strip.
        float left = _layout.PlayerOrigin.X + 124f;
        float rowsTop = _layout.PlayerOrigin.Y + 122f;
        // Keeps 468 px plus a 16 px margin clear at the right of the safe area, then clamps the
        // row width to 240–640 px.
        float availableWidth = Math.Clamp(_layout.SafeBounds.Right - 468f - left - 16f, 240f, 640f);
        float x = left, y = rowsTop;

        foreach (var c in _soulChips)
        {
            string stacks = c.Stacks > 1 ? $"x{c.Stacks}" : "";
            // Width is 34 px for the dot and padding plus the name, plus the "xN" text and 6 px
            // when there is more than one stack; a single stack shows no count.
            float width = 34f + _hud.MeasureString(c.Name).X + (stacks.Length > 0 ? _hud.MeasureString(stacks).X + 6f : 0f);
            // A chip wraps to a new 32 px row only if it is not first on its row, so a chip wider
            // than the row still gets placed instead of wrapping forever.
            if (x > left && x + width > left + availableWidth) { x = left; y += 32f; }
            var rect = new Rectangle((int)x, (int)y, (int)width, 26);
            UiTextures.FillRect(sb, rect, new Color(16, 14, 28, 235));
            UiTextures.OutlineRect(sb, rect, 1, new Color(c.Tint.R, c.Tint.G, c.Tint.B, (byte)170));
            sb.Draw(_disc, new Vector2(x + 7, y + 7.5f), null, c.Tint, 0f, Vector2.Zero, new Vector2(0.34375f, 0.34375f), SpriteEffects.None, 0f);
            DrawText(sb, c.Name, new Vector2(x + 24, y + 5), new Color(216, 212, 234));
            if (stacks.Length > 0) DrawText(sb, stacks, new Vector2(x + width - 10 - _hud.MeasureString(stacks).X, y + 5), c.Tint);
            x += width + 10;
        }
        if (_buffPills.Length == 0) return;
        // Buff pills always start on a fresh row below the soul chips, or on the first row when
        // there are no chips.
        if (_soulChips.Length > 0) y += 32f;
        x = left;
        foreach (var b in _buffPills)
        {
            // The label and value are measured separately; the value is right-aligned 9 px from
            // the pill's right edge.
            float width = 34f + _hud.MeasureString(b.Label).X + _hud.MeasureString(b.Value).X + 18f;
            if (x > left && x + width > left + availableWidth) { x = left; y += 30f; }
            var rect = new Rectangle((int)x, (int)y, (int)width, 24);
            UiTextures.FillRect(sb, rect, new Color(b.Tint.R, b.Tint.G, b.Tint.B, (byte)38));
            UiTextures.OutlineRect(sb, rect, 1, new Color(b.Tint.R, b.Tint.G, b.Tint.B, (byte)200));
            sb.Draw(_disc, new Vector2(x + 7, y + 6.5f), null, b.Tint, 0f, Vector2.Zero, new Vector2(0.34375f, 0.34375f), SpriteEffects.None, 0f);
            DrawText(sb, b.Label, new Vector2(x + 24, y + 4.5f), Color.Lerp(b.Tint, Color.White, 0.35f));
            DrawText(sb, b.Value, new Vector2(x + width - 9 - _hud.MeasureString(b.Value).X, y + 4.5f), new Color(190, 186, 210));
            x += width + 10;
        }
    }

    private void DrawMinimapPanel(SpriteBatch sb, GameWorld world)
    {
        // Edges are drawn before nodes so the node rectangles cover the line ends.
        sb.Draw(_mapPanel, _layout.MapOrigin, Color.White);
        RunManager run = world.Run;
        int count = run.NodeCount;
        // Each exit is used as an index into _mapPos, so exits must be valid node ids below
        // NodeCount.
        for (int i = 0; i < count; i++)
            foreach (int exit in run.Node(i).Exits)
                DrawLine(sb, _layout.MapOrigin + _mapPos[i], _layout.MapOrigin + _mapPos[exit],
                    world.VisitedNodes.Contains(i) && world.VisitedNodes.Contains(exit) ? new Color(166, 140, 218, 210) : new Color(84, 76, 113, 130));

        float w = _nodeSize.X, h = _nodeSize.Y;
        for (int i = 0; i < count; i++)
        {
            RoomNode n = run.Node(i);
            Vector2 p = _layout.MapOrigin + _mapPos[i];
            // The current node is drawn at a fixed 14 × 14 px (0.4375 × 32 and 0.7777778 × 18),
            // whatever the computed _nodeSize.
            if (i == world.CurrentNode.Id)
            {
                // Pulse runs 0.65 to 1.0, scaling the glow alpha up to 150.
                float pulse = 0.65f + 0.35f * MathF.Abs(MathF.Sin(world.Time * 3f));
                sb.Draw(UiTextures.SoftCircle, p - new Vector2(16, 16), null, new Color((byte)168, (byte)134, (byte)255, (byte)(150 * pulse)), 0f, Vector2.Zero, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0f);
                sb.Draw(_nodeRect, p, null, new Color(244, 242, 255), 0f, NodeOrigin, new Vector2(0.4375f, 0.7777778f), SpriteEffects.None, 0f);
            }
            else if (world.VisitedNodes.Contains(i))
            {
                sb.Draw(_nodeRect, p, null, new Color(122, 112, 184), 0f, NodeOrigin, new Vector2(w / 32f, h / 18f), SpriteEffects.None, 0f);
            }
            else
            {
                Color tint = NodeTint(n.Type);
                // Unvisited nodes are a tinted rectangle with a dark one 4 px smaller on top,
                // leaving a 2 px tinted border around a dark centre.
                sb.Draw(_nodeRect, p, null, tint, 0f, NodeOrigin, new Vector2(w / 32f, h / 18f), SpriteEffects.None, 0f);
                sb.Draw(_nodeRect, p, null, new Color(18, 16, 32), 0f, NodeOrigin, new Vector2((w - 4) / 32f, (h - 4) / 18f), SpriteEffects.None, 0f);
                // Every room type shows a 3 × 3 marker in its tint.
                UiTextures.FillRect(sb, new Rectangle((int)(p.X - 1.5f), (int)(p.Y - 1.5f), 3, 3), tint);
            }
        }

        // 312 is the map panel texture width, so labels centre on the panel.
        float mapCenter = _layout.MapOrigin.X + 312f / 2f;
        DrawCenterText(sb, _small, world.CurrentBiome.Name, mapCenter, _layout.MapOrigin.Y + 180, new Color(206, 196, 238));
        DrawCenterText(sb, _hud, _nodeText, mapCenter, _layout.MapOrigin.Y + 208, new Color(146, 142, 172));
    }

    /// <summary>
    /// Lays the run out as a snake. Depth advances along x across each band, and bands stack down
    /// the panel, with odd bands running right to left so consecutive depths stay adjacent at the
    /// turn.
    /// </summary>
    private void BuildMapPositions(RunManager run)
    {
        int count = run.NodeCount;
        _mapSeed = run.Seed;
        _mapPos = new Vector2[count];
        int maxDepth = 0;
        for (int i = 0; i < count; i++) maxDepth = Math.Max(maxDepth, run.Node(i).Depth);
        // Up to 10 depths use 1 band, up to 20 use 2, and more use 3. Example: maxDepth 14 gives 2
        // bands, rowsPer = ceil(15 / 2) = 8, colSpacing = 264 / 8 = 33 and rowSpacing = 132 / 2 =
        // 66.
        int columns = maxDepth <= 9 ? 1 : maxDepth <= 19 ? 2 : 3;
        int rowsPer = Math.Max(1, (int)MathF.Ceiling((maxDepth + 1f) / columns));
        float colSpacing = 264f / rowsPer, rowSpacing = 132f / columns;
        // Node width is spacing minus 8, clamped to 6–24, and height is 0.55 of that, clamped to
        // 7–13. With spacing 33 that gives 24 × 13.
        _nodeSize = new Vector2(Math.Max(6f, Math.Min(24f, colSpacing - 8f)), Math.Max(7f, Math.Min(13f, (colSpacing - 8f) * 0.55f)));

        int[] depthCount = new int[maxDepth + 1];
        for (int n = 0; n < count; n++)
        {
            var node = run.Node(n);
            // Here col selects the band (vertical) and row the slot within it (horizontal).
            int col = Math.Min(node.Depth / rowsPer, columns - 1);
            int row = node.Depth % rowsPer;
            bool reversed = col % 2 == 1;
            // With the example numbers, depth 10 is col 1, row 2, reversed: x = 24 + (8 - 1 - 2) ×
            // 33 + 16.5 = 205.5 and y = 18 + 66 + 33 = 117.
            float x = 24 + (reversed ? rowsPer - 1 - row : row) * colSpacing + colSpacing / 2f;
            float y = 18 + col * rowSpacing + rowSpacing / 2f;
            // Only depths holding exactly two nodes are split: the first seen moves 10 px up and
            // the second 10 px down. Any other count gets no offset.
            bool spread = CountAtDepth(run, node.Depth) == 2;
            float offset = spread ? (depthCount[node.Depth]++ == 0 ? -10f : 10f) : 0f;
            _mapPos[n] = new Vector2(x, y + offset);
        }
    }

    /// <summary>
    /// Counts nodes at one depth by scanning the whole run.
    /// </summary>
    private static int CountAtDepth(RunManager run, int depth)
    {
        int c = 0;
        for (int i = 0; i < run.NodeCount; i++) if (run.Node(i).Depth == depth) c++;
        return c;
    }

    private static Color NodeTint(RoomType type) => type switch
    {
        RoomType.Treasure => new Color(176, 152, 96),
        RoomType.Challenge => new Color(178, 122, 84),
        RoomType.Sanctum => new Color(206, 184, 122),
        RoomType.Miniboss => new Color(206, 112, 112),
        RoomType.Boss => new Color(236, 92, 116),
        _ => new Color(112, 106, 154)
    };

    private void DrawCounters(SpriteBatch sb, GameWorld world)
    {
        // Icons are drawn at 1.25× and stacked 52 px apart, to the right of the map panel.
        const float scale = 1.25f;
        const float spacing = 52f;
        Vector2 origin = _layout.MapOrigin + new Vector2(342f, 8f);
        sb.Draw(_flame, origin, null, new Color(172, 128, 248), 0f, Vector2.Zero, new Vector2(scale, scale), SpriteEffects.None, 0f);
        DrawCounter(sb, _currencyText, origin.Y + 4f, new Color(226, 222, 238));
        sb.Draw(_creature, origin + new Vector2(0f, spacing), null, new Color(196, 198, 214), 0f, Vector2.Zero, new Vector2(scale, scale), SpriteEffects.None, 0f);
        DrawCounter(sb, _enemyText, origin.Y + spacing + 4f, new Color(210, 214, 230));
    }

    private void DrawCounter(SpriteBatch sb, string text, float y, Color color)
    {
        float textWidth = _small.MeasureString(text).X;
        float maxTextWidth = 64f;
        // Text wider than 64 px is shrunk to fit: an 80 px string is drawn at 0.8 scale. Max(1, …)
        // avoids dividing by zero for empty text.
        float scale = Math.Min(1f, maxTextWidth / Math.Max(1f, textWidth));
        float rightEdge = _layout.SafeBounds.Right - 34f;
        // Right-aligned so the scaled text ends 34 px inside the safe area.
        sb.DrawString(_small, text, new Vector2(rightEdge - textWidth * scale, y), color, 0f, Vector2.Zero, new Vector2(scale, scale), SpriteEffects.None, 0f);
    }

    private void DrawBottomBar(SpriteBatch sb, bool useGamepad)
    {
        // Hints go in two rows: the upper row 42 px above the footer baseline and the lower row on
        // it. Each PlaceHint returns the x where the next hint starts.
        float x = _layout.SafeBounds.Left + 40f, baseline = _layout.FooterY, secondRow = baseline - 42f;
        x = PlaceHint(sb, x, "Move", "A D", secondRow, IconKind.Stick, useGamepad);
        x = PlaceHint(sb, x, "Jump", "Space", secondRow, IconKind.ButtonA, useGamepad);
        x = PlaceHint(sb, x, "Dash", "Shift", secondRow, IconKind.ButtonX, useGamepad);
        x = PlaceHint(sb, x, "Soul Pull", "F", secondRow, IconKind.TriggerRB, useGamepad);
        x = PlaceHint(sb, x, "Soul Shot", "Q", secondRow, IconKind.StickL3, useGamepad);
        x = PlaceHint(sb, x, "Reforge", "R", secondRow, IconKind.StickR3, useGamepad);
        x = _layout.SafeBounds.Left + 40f;
        x = PlaceHint(sb, x, "Attack", "J", baseline, IconKind.TriggerRT, useGamepad);
        x = PlaceHint(sb, x, "Protect", "H", baseline, IconKind.TriggerLB, useGamepad);
        PlaceHint(sb, x, "Pause", "Esc", baseline, IconKind.Start, useGamepad);

        Vector2 objectiveSize = _hud.MeasureString(_objective);
        // The objective is right-aligned 58 px from the safe edge, leaving room for the sparkle
        // drawn at 42 px.
        float ox = _layout.SafeBounds.Right - 58f - objectiveSize.X;
        DrawText(sb, _objective, new Vector2(ox, baseline - _hud.LineSpacing / 2f), new Color(216, 205, 239));
        sb.Draw(_sparkle, new Vector2(_layout.SafeBounds.Right - 42, baseline - 8), new Color(188, 152, 250));
    }

    /// <summary>
    /// The hint is centred vertically on cy. With a keyboard, a key-cap box sized to the key text
    /// is drawn; with a gamepad, a glyph is drawn in a fixed 44 px slot.
    /// </summary>
    private float PlaceHint(SpriteBatch sb, float x, string label, string key, float cy, IconKind icon, bool gamepad)
    {
        // A keyboard cap is at least 28 px, or the key text plus 14 px of padding: a 50 px "Space"
        // gives a 64 px cap.
        float keyWidth = gamepad ? 44 : Math.Max(28, _hud.MeasureString(key).X + 14);
        float labelWidth = _hud.MeasureString(label).X;
        if (gamepad) DrawIcon(sb, icon, new Vector2(x + keyWidth / 2f, cy));
        else
        {
            var cap = new Rectangle((int)x, (int)cy - 15, (int)keyWidth, 30);
            UiTextures.FillRect(sb, cap, new Color(12, 10, 24, 180));
            UiTextures.OutlineRect(sb, cap, 1, new Color(132, 118, 165, 190));
            DrawText(sb, key, new Vector2(x + 7, cy - _hud.LineSpacing / 2f), new Color(220, 212, 237));
        }
        DrawText(sb, label, new Vector2(x + keyWidth + 10, cy - _hud.LineSpacing / 2f), new Color(192, 185, 209));
        // Advances past the cap, the 10 px gap, the label and a 24 px separator before the next
        // hint.
        return x + keyWidth + 10f + labelWidth + 24f;
    }

    private void DrawText(SpriteBatch sb, string text, Vector2 position, Color color)
    {
        // The dark shadow goes first, offset 1 px right and 2 px down, so the coloured text draws
        // over it.
        sb.DrawString(_hud, text, position + new Vector2(1, 2), new Color(5, 3, 12, 210));
        sb.DrawString(_hud, text, position, color);
    }

    private enum IconKind { Stick, ButtonA, ButtonX, TriggerRT, TriggerLB, Start, TriggerRB, StickL3, StickR3 }

    /// <summary>
    /// Every icon is centred on c; the glyph offsets are chosen to roughly centre 2×-scaled pixel
    /// text.
    /// </summary>
    private void DrawIcon(SpriteBatch sb, IconKind kind, Vector2 c)
    {
        switch (kind)
        {
            case IconKind.Stick:
                UiTextures.DrawArc(sb, c, 10f, 0f, MathF.PI * 2f, 2, new Color(196, 192, 214));
                UiTextures.FillRect(sb, new Rectangle((int)(c.X - 3.5f), (int)(c.Y - 3.5f), 7, 7), new Color(196, 192, 214));
                break;
            case IconKind.ButtonA:
            case IconKind.ButtonX:
                UiTextures.DrawArc(sb, c, 12f, 0f, MathF.PI * 2f, 2, new Color(196, 192, 214));
                string buttonGlyph = kind == IconKind.ButtonA ? "A" : "X";
                PixelGlyphs.Draw(sb, buttonGlyph, (int)(c.X - 5), (int)(c.Y - 7), 2, new Color(226, 222, 240));
                break;
            case IconKind.TriggerRT:
            case IconKind.TriggerLB:
            case IconKind.TriggerRB:
                string label = kind switch { IconKind.TriggerLB => "LB", IconKind.TriggerRT => "RT", _ => "RB" };
                // Scales the 64 × 32 pill texture to 42 × 22 px, positioned so it centres on c.
                sb.Draw(_pill, c - new Vector2(21, 11), null, new Color(96, 90, 138), 0f, Vector2.Zero, new Vector2(42f / 64f, 22f / 32f), SpriteEffects.None, 0f);
                PixelGlyphs.Draw(sb, label, (int)(c.X - 11), (int)(c.Y - 7), 2, new Color(226, 222, 240));
                break;
            case IconKind.StickL3:
            case IconKind.StickR3:
                UiTextures.DrawArc(sb, c, 12f, 0f, MathF.PI * 2f, 2, new Color(196, 192, 214));
                PixelGlyphs.Draw(sb, kind == IconKind.StickL3 ? "L3" : "R3", (int)(c.X - 11), (int)(c.Y - 7), 2, new Color(226, 222, 240));
                break;
            case IconKind.Start:
                UiTextures.FillRect(sb, new Rectangle((int)(c.X - 8), (int)(c.Y - 2), 16, 4), new Color(196, 192, 214));
                UiTextures.FillRect(sb, new Rectangle((int)(c.X - 8), (int)(c.Y - 8), 16, 3), new Color(196, 192, 214));
                UiTextures.FillRect(sb, new Rectangle((int)(c.X - 8), (int)(c.Y + 5), 16, 3), new Color(196, 192, 214));
                break;
        }
    }

    private void DrawSoulOffer(SpriteBatch sb, GameWorld world, bool useGamepad)
    {
        UiTextures.FillRect(sb, UiLayout.FullScreen(), new Color(4, 3, 10, 205));
        const string title = "THE WORLD OFFERS A SOUL";
        // The overlay is laid out on a fixed 1920-wide coordinate space, centred at x = 960.
        DrawCenterText(sb, _body, title, 1920 / 2f, 356, new Color(190, 160, 255));
        DrawCenterText(sb, _hud, _offerEssence, 1920 / 2f, 402, new Color(170, 140, 250));

        var offer = world.UpgradeOffer!;
        float cardWidth = _offerCardWidth;
        const float gap = 28f;
        // Cards are centred as a group: 3 cards of 320 px with 28 px gaps total 1016 px, so the
        // first starts at (1920 - 1016) / 2 = 452.
        float totalWidth = offer.Length * cardWidth + (offer.Length - 1) * gap;
        float firstX = (1920 - totalWidth) / 2f;
        for (int i = 0; i < offer.Length; i++)
        {
            var upgrade = offer[i];
            bool selected = i == world.UpgradeOfferIndex;
            float x = firstX + i * (cardWidth + gap);
            var rect = new Rectangle((int)x, 452, (int)cardWidth, 200);
            UiTextures.FillRect(sb, rect, selected ? new Color(34, 30, 58) : new Color(16, 14, 28));
            UiTextures.OutlineRect(sb, rect, 2, selected ? upgrade.Tint : new Color(70, 66, 96));
            UiTextures.FillRect(sb, new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, 5), selected ? upgrade.Tint : new Color(upgrade.Tint.R, upgrade.Tint.G, upgrade.Tint.B, (byte)110));
            sb.DrawString(_small, upgrade.Name, new Vector2(x + 16, 474), selected ? upgrade.Tint : new Color(150, 152, 170));
            var lines = _offerLines[i];
            // At most five wrapped description lines are shown, 18 px apart, to stay above the
            // cost row at y = 616.
            for (int l = 0; l < lines.Length && l < 5; l++)
                sb.DrawString(_hud, lines[l], new Vector2(x + 16, 510 + l * 18), selected ? new Color(205, 208, 225) : new Color(130, 132, 150));
            // The cost is dimmed to a reddish tone when the player's current essence cannot cover
            // it.
            bool canPay = world.Player.Essence >= upgrade.Cost;
            sb.DrawString(_hud, _offerCosts[i], new Vector2(x + 16, 616), canPay ? new Color(178, 148, 252) : new Color(122, 92, 92));
            string stacksText = _offerStacks[i];
            Vector2 size = _hud.MeasureString(stacksText);
            sb.DrawString(_hud, stacksText, new Vector2(x + cardWidth - 16 - size.X, 616), new Color(112, 114, 132));
        }
        // The prompt lists the take and pass keys for the active input device.
        string prompt = useGamepad ? "Left/Right choose    A take    Y pass" : "A/D choose    Space take    E pass";
        DrawCenterText(sb, _hud, prompt, 1920 / 2f, 700, new Color(190, 160, 255));
    }

    private void DrawBar(SpriteBatch sb, float x, float y, float w, float h, float frac, Color fill)
    {
        // A lighter, translucent halo capsule 2 px larger on every side sits behind the track and
        // fill.
        Color halo = Color.Lerp(fill, Color.White, 0.3f) * 0.35f;
        DrawCapsule(sb, x - 2, y - 2, w + 4, h + 4, halo);
        DrawCapsule(sb, x, y, w, h, new Color(28, 24, 52));
        // Fractions at or below 0.004 draw only the track. This skips fills narrower than their
        // rounded caps.
        if (frac > 0.004f)
        {
            float fw = w * frac;
            DrawCapsule(sb, x, y, fw, h, fill);
            // The highlight strip is inset 4 px at each end and clamped to zero width on very
            // short fills.
            UiTextures.FillRect(sb, new Rectangle((int)x + 4, (int)y + 2, Math.Max(0, (int)fw - 8), 2), Color.Lerp(fill, Color.White, 0.25f));
        }
    }

    /// <summary>
    /// Builds a horizontal capsule from the 32 px disc texture. The left and right halves are each
    /// scaled to h/2 wide, with a filled rectangle of width w - h between them.
    /// </summary>
    private void DrawCapsule(SpriteBatch sb, float x, float y, float w, float h, Color c)
    {
        // When narrower than tall, the whole disc is squashed to w × h instead, so a short fill
        // never has overlapping caps.
        if (w < h)
        {
            sb.Draw(_disc, new Vector2(x, y), null, c, 0f, Vector2.Zero, new Vector2(w / 32f, h / 32f), SpriteEffects.None, 0f);
            return;
        }
        float half = h / 2f;
        if (w > h + 1) UiTextures.FillRect(sb, new Rectangle((int)(x + half), (int)y, (int)(w - h), (int)h), c);
        var scale = new Vector2(h / 32f, h / 32f);
        sb.Draw(_disc, new Vector2(x, y), new Rectangle(0, 0, 16, 32), c, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        sb.Draw(_disc, new Vector2(x + w - half, y), new Rectangle(16, 0, 16, 32), c, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Places the text's top-left corner at (x, y) without measuring it.
    /// </summary>
    private void DrawRightText(SpriteBatch sb, SpriteFont font, string text, float x, float y, Color color)
        => sb.DrawString(font, text, new Vector2(x, y), color);

    private void DrawCenterText(SpriteBatch sb, SpriteFont font, string text, float cx, float y, Color color)
    {
        sb.DrawString(font, text, new Vector2(cx - font.MeasureString(text).X / 2f, y), color);
    }

    private static void DrawLine(SpriteBatch sb, Vector2 a, Vector2 b, Color color)
    {
        Vector2 d = b - a;
        // Stretches the 1 px texture to the segment length along x and rotates it by the segment
        // angle from Atan2.
        sb.Draw(UiTextures.Pixel, a, null, color, MathF.Atan2(d.Y, d.X), Vector2.Zero, new Vector2(d.Length(), 1f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Greedy word wrap on single spaces. A word wider than maxWidth still becomes its own line,
    /// and empty text returns an empty array.
    /// </summary>
    private static string[] WrapText(SpriteFont font, string text, float maxWidth)
    {
        var lines = new List<string>();
        string line = "";
        foreach (string word in text.Split(' '))
        {
            string test = line.Length == 0 ? word : line + " " + word;
            // The line.Length check keeps the first word on the current line even when it alone
            // exceeds the width, so no empty line is emitted.
            if (line.Length > 0 && font.MeasureString(test).X > maxWidth) { lines.Add(line); line = word; }
            else line = test;
        }
        if (line.Length > 0) lines.Add(line);
        return lines.ToArray();
    }

    // ---------------- procedural textures ----------------

    public void Dispose()
    {
        // Releases the eight generated textures.
        _moon.Dispose(); _pill.Dispose(); _disc.Dispose(); _flame.Dispose(); _creature.Dispose(); _mapPanel.Dispose(); _nodeRect.Dispose(); _sparkle.Dispose();
    }

    /// <summary>
    /// Builds a 96 px crescent moon. body is the signed distance inside the main circle (radius 40)
    /// and outside a second circle (radius 34) shifted right and up, so it is positive only on the
    /// crescent.
    /// </summary>
    private static Texture2D BuildMoon(GraphicsDevice gd)
    {
        const int n = 96;
        var colors = new Color[n * n];
        // A fixed seed makes the grain and stars identical on every run.
        var rng = new Random(13);
        float radius = 40f, cx = 48, cy = 48;
        float crescentOffset = 15, crescentRadius = 34f;
        float crescentCx = cx + crescentOffset, crescentCy = cy - 6;

        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dist = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - radius;
                float cut = MathF.Sqrt((x - crescentCx) * (x - crescentCx) + (y - crescentCy) * (y - crescentCy)) - crescentRadius;
                float body = MathF.Min(-dist, cut);
                if (body < 0)
                {
                    // About 4.5% of pixels 1–8 px outside the main rim get a faint white star.
                    if (dist > 1f && dist < 8f && rng.NextDouble() > 0.955)
                        colors[y * n + x] = Color.White * (0.2f + (float)rng.NextDouble() * 0.5f);
                    continue;
                }
                // Adding 0.5 gives a one-pixel anti-aliased edge. Random grain then scales
                // coverage to 72–100%, and the top 6% of samples become dark pits at 35%.
                float coverage = Math.Clamp(body + 0.5f, 0f, 1f);
                float texture = (float)rng.NextDouble();
                coverage *= 0.72f + 0.28f * texture;
                if (texture > 0.94f) coverage *= 0.35f;
                colors[y * n + x] = Color.White * coverage;
            }
        }
        var t = new Texture2D(gd, n, n);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildPill(GraphicsDevice gd)
    {
        const int w = 64, h = 32;
        var colors = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float d;
                // Each 16 × 16 corner is a quarter circle of radius 15 centred on the corner's
                // inner pixel. The middle band (d = -1) is fully opaque.
                if (x < 16 && y < 16) d = MathF.Sqrt((x - 15) * (x - 15) + (y - 15) * (y - 15)) - 15;
                else if (x >= 48 && y < 16) d = MathF.Sqrt((x - 48) * (x - 48) + (y - 15) * (y - 15)) - 15;
                else if (x < 16 && y >= 16) d = MathF.Sqrt((x - 15) * (x - 15) + (y - 16) * (y - 16)) - 15;
                else if (x >= 48 && y >= 16) d = MathF.Sqrt((x - 48) * (x - 48) + (y - 16) * (y - 16)) - 15;
                else d = -1;
                float a = Math.Clamp(0.5f - d, 0f, 1f);
                colors[y * w + x] = Color.White * a;
            }
        }
        var t = new Texture2D(gd, w, h);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildDisc(GraphicsDevice gd)
    {
        const int n = 32;
        var colors = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Signed distance to a 15.5 radius circle at the texture centre; clamp(0.5 - d)
                // gives a one-pixel soft edge.
                float d = MathF.Sqrt((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f)) - 15.5f;
                float a = Math.Clamp(0.5f - d, 0f, 1f);
                colors[y * n + x] = Color.White * a;
            }
        var t = new Texture2D(gd, n, n);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildFlame(GraphicsDevice gd)
    {
        const int n = 24;
        var colors = new Color[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float best = 0f;
                // Flame glyph as the union of three shapes: an elliptical core of radius 7 at (12,
                // 15), scaled ×6 for a sharp edge, a tall tongue leaning with a sine wobble, and a
                // smaller tongue at x = 6.
                float core = 1f - MathF.Sqrt(((x - 12f) / 7f) * ((x - 12f) / 7f) + ((y - 15f) / 7f) * ((y - 15f) / 7f));
                core *= 6f;
                float lick = y >= 2 && y <= 16 ? (y - 2f) * 0.48f - MathF.Abs(x - (13f - MathF.Sin(y * 0.28f) * 2f)) : -1f;
                float wick = y >= 8 && y <= 17 ? (y - 8f) * 0.7f - MathF.Abs(x - 6f) : -1f;
                best = Math.Clamp(Math.Max(core, Math.Max(lick, wick)) + 0.5f, 0f, 1f);
                // An ellipse at (12, 17) is cut out of the core, leaving a hollow at the base.
                if (MathF.Pow((x - 12f) / 2.2f, 2) + MathF.Pow((y - 17f) / 3.8f, 2) < 1) best = 0f;
                colors[y * n + x] = Color.White * best;
            }
        }
        var t = new Texture2D(gd, n, n);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildCreature(GraphicsDevice gd)
    {
        const int n = 24;
        var colors = new Color[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float body = 0f;
                // Ghost-like figure with hard edges: a head circle of radius 7.5 at (12, 10), then
                // a body down to a wavy hem at y = 19 + sin(1.4x) between x = 5 and 19.
                if (MathF.Sqrt((x - 12) * (x - 12) + (y - 10) * (y - 10)) - 7.5f < 0) body = 1f;
                else if (y >= 10 && x >= 5 && x <= 19)
                {
                    float wave = 19f + MathF.Sin(x * 1.4f);
                    if (y < wave) body = 1f;
                }
                float d1 = MathF.Sqrt((x - 9) * (x - 9) + (y - 9.5f) * (y - 9.5f));
                float d2 = MathF.Sqrt((x - 15) * (x - 15) + (y - 9.5f) * (y - 9.5f));
                // Two eye holes of radius 2 are cleared after the body, so they cut through it.
                if (d1 < 2f || d2 < 2f) body = 0f;
                colors[y * n + x] = Color.White * body;
            }
        }
        var t = new Texture2D(gd, n, n);
        t.SetData(colors);
        return t;
    }

    /// <summary>
    /// Signed distance to a w × h rectangle spanning 0..w and 0..h with corner radius r: negative
    /// inside and zero on the edge. At the centre of a 32 × 18 box with r = 5: qx = -11, qy = -4,
    /// giving -4 - 5 = -9, which is -h/2.
    /// </summary>
    private static float SdfRoundedRect(float x, float y, int w, int h, float r)
    {
        float qx = MathF.Abs(x - w / 2f) - (w / 2f - r);
        float qy = MathF.Abs(y - h / 2f) - (h / 2f - r);
        float dx = MathF.Max(qx, 0f);
        float dy = MathF.Max(qy, 0f);
        return MathF.Sqrt(dx * dx + dy * dy) + MathF.Min(MathF.Max(qx, qy), 0f) - r;
    }

    private static Texture2D BuildMapPanel(GraphicsDevice gd)
    {
        const int w = 312, h = 168;
        var colors = new Color[w * h];
        var rng = new Random(7);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float d = SdfRoundedRect(x + 0.5f, y + 0.5f, w, h, 10f);
                // Pixels more than 2 px outside the shape are left transparent.
                if (d > 2f) continue;
                float body = Math.Clamp(0.5f - d, 0f, 1f);
                // innerLight peaks 1 px inside the edge and fades over 2.2 px, giving a lit rim.
                // Alpha is the larger of 84% body opacity and that rim, so the interior stays
                // slightly see-through.
                float innerLight = Math.Clamp(1f - MathF.Abs(d + 1f) / 2.2f, 0f, 1f) * body;
                Color fill = Color.Lerp(new Color(14, 12, 26), new Color(92, 84, 148), innerLight);
                byte a = (byte)(255f * Math.Max(body * 0.84f, innerLight));
                colors[y * w + x] = new Color(fill.R, fill.G, fill.B, a);
            }
        }

        // Ambient nebula hugging the corners and edges of the panel (sparse, soft, edge-faded).
        Color nebula = new(150, 130, 220);
        for (int c = 0; c < 4; c++)
        {
            // Loops over the four corners: c = 0 and 1 use the left side, c = 2 and 3 the right,
            // and even c the top. The direction signs point into the panel.
            int cx = c < 2 ? 0 : w - 1;
            int cy = c % 2 == 0 ? 0 : h - 1;
            float dirX = cx == 0 ? 1f : -1f, dirY = cy == 0 ? 1f : -1f;
            for (int i = 0; i < 90; i++)
            {
                // Raising the random sample to the power 1.6 biases the 90 samples per corner
                // toward the corner, within 38 px.
                int px = cx + (int)(dirX * MathF.Pow((float)rng.NextDouble(), 1.6f) * 38f);
                int py = cy + (int)(dirY * MathF.Pow((float)rng.NextDouble(), 1.6f) * 38f);
                if (px < 0 || py < 0 || px >= w || py >= h) continue;
                // Samples outside the rounded outline are dropped, so nothing appears in the
                // clipped corners.
                if (SdfRoundedRect(px + 0.5f, py + 0.5f, w, h, 10f) > 0f) continue;
                float dist = MathF.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                // Brightness falls off linearly to zero at 50 px from the corner and is scaled by
                // a random 0.35–1.2. Each sample overwrites its pixel rather than blending.
                float light = (1f - dist / 50f) * (0.35f + 0.85f * (float)rng.NextDouble());
                if (light <= 0.02f) continue;
                colors[py * w + px] = nebula * Math.Clamp(light, 0f, 1f);
            }
        }
        var t = new Texture2D(gd, w, h);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildNodeRect(GraphicsDevice gd)
    {
        const int w = 32, h = 18;
        var colors = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // A 32 × 18 rounded rectangle with 5 px corners, whose centre (16, 9) matches
                // NodeOrigin.
                float d = SdfRoundedRect(x + 0.5f, y + 0.5f, w, h, 5f);
                float body = Math.Clamp(0.5f - d, 0f, 1f);
                colors[y * w + x] = Color.White * body;
            }
        }
        var t = new Texture2D(gd, w, h);
        t.SetData(colors);
        return t;
    }

    private static Texture2D BuildSparkle(GraphicsDevice gd)
    {
        const int n = 16;
        var colors = new Color[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // Offsets from the texture centre (7.5), normalised by 6.5.
                float ax = MathF.Abs(x - (n - 1) / 2f) / 6.5f;
                float ay = MathF.Abs(y - (n - 1) / 2f) / 6.5f;
                // Summing the 0.6 powers gives a four-pointed star with concave sides, reaching 1
                // at 6.5 px along each axis.
                float rays = MathF.Pow(ax, 0.6f) + MathF.Pow(ay, 0.6f);
                // Multiplying by 4 sharpens the edge, and the +0.08 pushes it slightly outward.
                // Pixels where rays exceed about 1.02 are fully transparent.
                float a = Math.Clamp((1f - rays) * 4f + 0.08f, 0f, 1f);
                colors[y * n + x] = Color.White * a;
            }
        }
        var t = new Texture2D(gd, n, n);
        t.SetData(colors);
        return t;
    }
}
