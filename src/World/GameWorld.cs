/*
 * Runs one game run: it holds the player, the current room's structures, enemies, projectiles,
 * particles, liquids and pickups, and steps and draws them each frame. Update clamps the frame
 * time and handles the end-of-run, upgrade-menu and room-fade states first. Otherwise it advances
 * liquids, player, enemies, projectiles, structures, matter and pickups in a fixed order, using
 * time scaled by the camera. A room change is a fade-out followed by EnterRoom, which clears every
 * room-scoped list and rebuilds the room from the run graph, a creator stage callback or the fixed
 * prototype room. Structure damage goes through DamageStructure, which queues material reactions,
 * turns detached cells into falling chunks and keeps the liquid grid's solid map in step.
 * CaptureState and RestoreFromSave rebuild a run by replaying its seed, re-entering the saved
 * room, re-applying upgrades and then overwriting the saved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Aseprite;
using Melreren.Background;
using Melreren.Combat;
using Melreren.Core;
using Melreren.Ambience;
using Melreren.Enemies;
using Melreren.Particles;
using Melreren.Player;
using Melreren.Rendering;
using Melreren.Roguelike;
using Melreren.Liquids;
using Melreren.Structures;
using Melreren.World.Gen;

namespace Melreren.World;

/// <summary>
/// Projectiles.Update receives this object as an IProjectileField, which gives it access to the
/// live enemy list. Dispose frees the renderers and the white texture created in LoadContent.
/// </summary>
public class GameWorld : IProjectileField, IDisposable
{
    /// <summary>
    /// These light and halo factors are used by UpdateLights and DrawEmissive. For example, an
    /// enemy with GlowIntensity 1 adds a light of strength 1 × 0.48 and a halo whose alpha is 255 ×
    /// 1 × 0.42 ≈ 107.
    /// </summary>
    private const float PlayerLightIntensity = 0.32f;
    private const float EnemyLightScale = 0.48f;
    private const float ProjectileLightScale = 0.45f;
    private const float EmissiveHaloScale = 0.42f;
    private const float EmissiveRadiusScale = 0.72f;
    /// <summary>
    /// Side length in pixels of one structure cell and one liquid cell. Cell-range slicing of
    /// attack boxes, the liquid grid mapping and the light placement all rely on it, and
    /// BuildCreatorRoom uses the same 12 written out as a literal.
    /// </summary>
    private const int CellRect = 12;
    /// <summary>
    /// Portal outline: a semicircular cap of radius PortalHalfWidth over straight sides
    /// PortalHeight long. DrawPortal walks 2 × 42.75 + π × 29.25 ≈ 177.4 px of outline, so 1.6 px
    /// steps give 110 samples.
    /// </summary>
    private const float PortalHalfWidth = 29.25f;
    private const float PortalHeight = 42.75f;
    private const float PortalEdgeStep = 1.6f;

    private readonly GraphicsDevice _gd;
    private readonly ContentManager _content;
    private readonly SpriteSheet _reaperSheet;
    /// <summary>
    /// Reentrancy guard. While reactions are being resolved, a nested DamageStructure only enqueues
    /// new reactions, and the running drain loop resolves them.
    /// </summary>
    private bool _processingReactions;
    private Texture2D _white;
    private SpriteFont? _font;
    private LightingRenderer? _lighting;
    /// <summary>
    /// World clock. It advances only by scaled time on frames where the world actually steps.
    /// Contact cooldowns, sound throttles, shedding and HUD pulses all compare against it, so they
    /// pause during hit-stop, fades, menus and end screens.
    /// </summary>
    private float _time;

    public Particles.ParticleRenderer? ParticleRenderer { get; private set; }
    public Reaper Player { get; private set; } = null!;
    IReadOnlyList<IEnemy> IProjectileField.Enemies => Enemies;
    public Rectangle Room => _roomBounds;
    public Vector2 SpawnPoint => _spawnPoint;
    public bool ShowCollisionDebug { get; private set; }
    public RunManager Run => _run;
    /// <summary>
    /// Looked up from the run graph on every access, so it always reflects _nodeId after EnterRoom
    /// changes it.
    /// </summary>
    public RoomNode CurrentNode => _run.Node(_nodeId);
    public Biome CurrentBiome => _biome;
    public Audio.AudioManager? Audio { get; set; }
    public bool RunOver { get; private set; }
    public bool RunComplete { get; private set; }
    public float Time => _time;

    public bool IsUpgrading => _upgrading;
    /// <summary>
    /// True only in a Sanctum room whose altar has not yet been used this visit. ClearRoomContents
    /// resets _upgradeOffered on every room entry.
    /// </summary>
    public bool AltarAvailable => CurrentNode.Type == RoomType.Sanctum && !_upgradeOffered;
    public SoulUpgrade[]? UpgradeOffer => _offer;
    public int UpgradeOfferIndex => _offerIndex;
    /// <summary>
    /// Returns the live set, not a copy. ResetRunState clears it and EnterRoom adds to it.
    /// </summary>
    public HashSet<int> VisitedNodes => _visited;
    public bool UseGamepad { get; set; }

    // End-of-run summary
    public int RoomsVisited => _visited.Count;
    public int EnemiesKilled { get; private set; }
    public int OrbsCollected { get; private set; }
    public float DamageDealt { get; private set; }
    public int ParticlesDestroyed { get; private set; }


    public Core.Camera2D Camera { get; } = new();
    public InputController Input { get; set; } = new();
    public ParticleManager Particles { get; } = new();
    public MatterSystem MatterSystem { get; } = new();
    public MatterStore Matter { get; } = new();
    public LightManager Lights { get; } = new();
    public ProjectileManager Projectiles { get; } = new();
    public List<ParticleStructure> Structures { get; } = new();
    public List<IEnemy> Enemies { get; } = new();
    public RunUpgrades Upgrades { get; private set; } = new();
    public CollisionCategory CollisionCategories { get; private set; } = CollisionCategory.All;
    /// <summary>
    /// Scales the alpha of the hit flash in DrawScreenEffects. At 0 no flash is drawn, while the
    /// fade overlay is unaffected.
    /// </summary>
    public float FlashScale { get; set; } = 1f;

    /// <summary>
    /// Maps each material to the _time before which its instant touch effect may not fire again. It
    /// is shared across all structures and used only for the player's instant touches.
    /// </summary>
    private readonly Dictionary<Material, float> _contactCooldown = new();
    /// <summary>
    /// Built without a seed. Shedding, mutation, regeneration and upgrade offers therefore differ
    /// between runs even when the run seed is the same.
    /// </summary>
    private readonly Random _worldRng = new();
    /// <summary>
    /// Reactions collected from damaged structures. They are drained in FIFO order by
    /// ProcessReactionQueue.
    /// </summary>
    private readonly Queue<Reaction> _reactionQueue = new();
    private readonly HashSet<int> _visited = new();
    private ParallaxBackgroundRenderer _background = new();
    private AmbientEffectManager _ambient = new();
    private RunManager _run = new();
    /// <summary>
    /// Until the first EnterRoom these hold the prototype room's bounds and spawn. LoadContent
    /// reads Room before and after StartNewRun.
    /// </summary>
    private Rectangle _roomBounds = PrototypeRoom.Bounds;
    private Vector2 _spawnPoint = PrototypeRoom.Spawn;
    private Biome _biome = Biome.AshFields;
    private Color _flashColor = Color.White;

    // Last time the reforge matter was denied / spent — drives the HUD pulse.
    public float MatterDenyTime => _matterDenyAt;
    /// <summary>
    /// Both times start at -99 (see the fields near the end), so a HUD pulse keyed on the time
    /// since the last deny or spend is idle at the start of a run.
    /// </summary>
    public float MatterSpendTime => _matterSpendAt;
    public Material ImbuedMaterial => _imbuedMaterial;

    /// <summary>
    /// Costs in matter units. Reforge and platform growth consume ReforgeCost and GrowPlatformCost,
    /// and TryFireSoulBolt consumes the same 5 written as a literal.
    /// </summary>
    public const float SoulBoltCost = 5f;
    public const float ReforgeCost = 10f;
    public const float GrowPlatformCost = 8f;
    private bool _disposed;

    /// <summary>
    /// Only stores dependencies and wires the matter callbacks. SolidProbe lets matter motes
    /// collide with structures, and OnAbsorb credits a mote when it is collected. Player does not
    /// exist until LoadContent runs, so Update and Draw need LoadContent first.
    /// </summary>
    public GameWorld(GraphicsDevice gd, ContentManager content, SpriteSheet reaperSheet)
    {
        _gd = gd;
        _content = content;
        _reaperSheet = reaperSheet;
        MatterSystem.SolidProbe = RectIntersectsSolid;
        MatterSystem.OnAbsorb = OnMatterAbsorbed;
    }

    /// <summary>
    /// Order matters. The renderers and the white texture come first, then the Player is created
    /// and its events subscribed, and only then StartNewRun, because StartNewRun calls EnterRoom,
    /// Player.Teleport and Player.Respawn.
    /// </summary>
    public void LoadContent()
    {
        ParticleRenderer = new ParticleRenderer(_gd);
        _lighting = new LightingRenderer(_gd);
        _background.LoadTextures(_content);
        _font = _content.Load<SpriteFont>("Fonts/HUD");
        _white = new Texture2D(_gd, 4, 4);
        // A 4×4 opaque white texture that every flat rectangle, mote and debug shape is drawn
        // with. Because it is 4 px wide, draw scales elsewhere divide the wanted pixel size by 4.
        var d = new Color[16]; for (int i = 0; i < d.Length; i++) d[i] = Color.White; _white.SetData(d);
        Player = new Reaper(SpawnPoint, _reaperSheet);
        Player.HitResolved += OnPlayerHitResolved;
        Player.PickupProtectionTriggered += OnPickupProtection;
        // Run seeds come from the shared random source, so each launch starts a different run
        // graph.
        StartNewRun(System.Random.Shared.NextInt64());
        // Fixed seed 7, so the 70 ambient dust motes form the same pattern each launch. They are
        // spawned after StartNewRun has cleared particles, so they survive in the first room, and
        // the next EnterRoom clears them with every other particle.
        var rng = new Random(7);
        for (int i = 0; i < 70; i++)
        {
            Particles.Spawn(new Particle
            {
                Position = new Vector2((float)rng.NextDouble() * Room.Width, (float)rng.NextDouble() * Room.Height),
                Velocity = new Vector2((float)(rng.NextDouble() - 0.5) * 14, (float)(rng.NextDouble() - 0.5) * 10),
                Color = new Color(180, 190, 220, 36),
                Size = 2f + (float)rng.NextDouble() * 2f, Life = -1, MaxLife = -1, Kind = 0, Active = true
            });
        }
    }

    /// <summary>
    /// Steps the world by one frame. Early returns freeze the simulation in the end, upgrade and
    /// fade states, and the remaining steps run in a fixed dependency order.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Caps a frame at 0.1 s, so after a stall the physics takes a 0.1 s step instead of one
        // huge step.
        if (dt > 0.1f) dt = 0.1f;
        Input.Update();
        // Handled before any early return, so the debug overlay toggles in every state, including
        // menus and end screens.
        if (Input.DebugToggled) ShowCollisionDebug = !ShowCollisionDebug;

        // After death or victory, only the camera moves and the restart button is read. Nothing
        // else in the world updates.
        if (RunOver || RunComplete)
        {
            Camera.Update(dt);
            if (Input.RestartPressed) StartNewRun(System.Random.Shared.NextInt64());
            return;
        }
        // While an upgrade offer is shown, the world holds: _time, enemies and particles do not
        // advance.
        if (_upgrading)
        {
            Camera.Update(dt);
            HandleUpgradeInput();
            return;
        }

        // The camera target leads 70 px in the facing direction, at the player's mid-body height,
        // and is clamped to the room before the camera integrates.
        Camera.Follow(Player.Position + new Vector2(Player.Facing * 70f, -Reaper.BodyHeight / 2f), dt);
        Camera.ClampToRoom(Room);
        Camera.Update(dt);
        Audio?.SetListener(Camera.Position);

        // Room fade. Fading out at dt / 0.22 reaches full black in 0.22 s. EnterRoom then runs
        // while the screen is black, and the fade-in is 1.4 times faster (about 0.157 s). The
        // world is frozen during both halves.
        if (_transitionAlpha > 0f || _fadingOut)
        {
            float rate = dt / 0.22f;
            if (_fadingOut)
            {
                _transitionAlpha = Math.Min(1f, _transitionAlpha + rate);
                if (_transitionAlpha >= 1f)
                {
                    // Clearing _fadingOut after EnterRoom leaves _transitionAlpha at 1, so the
                    // next frames take the fade-in branch.
                    EnterRoom(_pendingRoom);
                    _fadingOut = false;
                }
            }
            else
            {
                _transitionAlpha = Math.Max(0f, _transitionAlpha - rate * 1.4f);
            }
            return;
        }

        // The camera's time scale turns hit-stop into a zero step and slow-motion into a smaller
        // one. Everything below uses sdt except the death timer and the flash decay.
        float sdt = dt * Camera.TimeScale;
        if (sdt <= 0f) return; // hit-stop
        _time += sdt;
        // The flash decays on real time, but only on frames that get past the hit-stop check, so a
        // flash holds at full strength through a hit-stop.
        _flashTimer = Math.Max(0f, _flashTimer - dt);

        // Liquids update and sample the player's surroundings before Player.Update, so the player
        // moves with the liquid state for this frame.
        UpdateLiquids(sdt);
        UpdateLiquidInteractions(sdt);
        UpdateLiquidVfx(sdt);

        Player.Update(sdt, Input, this);
        // The first frame of death plays the death cue, because the timer is still 0 then. After
        // 2.6 s of real time the run is marked over, and Update stops stepping the world.
        if (Player.IsDead)
        {
            if (_deathTimer <= 0f) Audio?.PlayerDied();
            _deathTimer += dt;
            if (_deathTimer > 2.6f) RunOver = true;
        }
        if (!Player.IsDead)
        {
            var node = CurrentNode;
            // Exits are checked only while alive. PickExit returns a node id when the player
            // stands in a portal, and StartTransition ignores repeated requests during a fade.
            if (node.Exits.Count > 0)
            {
                int idx = PickExit(node);
                if (idx >= 0) StartTransition(idx);
            }
        }

        // Iterates backwards so RemoveAt keeps the remaining indices valid. Split sludges appended
        // by OnEnemyKilled sit past i, so RemoveAt(i) still removes the dead enemy, and the new
        // ones first update next frame.
        for (int i = Enemies.Count - 1; i >= 0; i--)
        {
            var e = Enemies[i];
            e.Update(sdt, this);
            if (e.Dead)
            {
                OnEnemyKilled(e);
                Enemies.RemoveAt(i);
            }
        }
        Projectiles.Update(sdt, this);
        CheckMaterialContacts();

        // Regenerating biomes regrow cells, and the returned rectangles are fed to the liquid grid
        // so liquid stops flowing through them. Mutation changes cells without any liquid sync.
        if (_biome.Regenerating || _biome.Mutating)
        {
            foreach (var s in Structures)
            {
                if (_biome.Regenerating) LiquidTerrainChanged(s.RegenerateTick(sdt, _worldRng));
                if (_biome.Mutating) s.MutateTick(sdt, _worldRng);
            }
        }

        Particles.Update(sdt);
        UpdateMatter(sdt);
        UpdateSoulShot(sdt);
        if (Input.MatterReforgePressed)
            TryReforge();

        // Structures still clinging by their outermost cells slowly shed them.
        foreach (var s in Structures)
        {
            // A structure sheds only when it still has solid cells and its timer has passed. A
            // NextShedAt of -1 stays at or below _time, so the shed point is looked for again next
            // frame.
            if (!s.HasSolid || _time < s.NextShedAt) continue;
            if (!s.TryGetShedPoint(_worldRng, out var spot))
            {
                s.NextShedAt = -1f;
                continue;
            }
            s.NextShedAt = _time + s.ShedInterval(_worldRng);
            // The emissive factor brightens the falling flecks: Emissive 0 gives alpha 70 and
            // Emissive 1 gives alpha 130.
            byte alpha = (byte)(70 + 60 * Materials.Emissive(s.MainMaterial));
            Particles.Spawn(new Particle
            {
                Position = spot,
                Velocity = new Vector2((float)(_worldRng.NextDouble() - 0.5) * 14f, 18f + (float)_worldRng.NextDouble() * 26f),
                Color = new Color(Materials.SparkColor(s.MainMaterial).R, Materials.SparkColor(s.MainMaterial).G, Materials.SparkColor(s.MainMaterial).B, alpha),
                Size = 1.6f + (float)_worldRng.NextDouble() * 1.6f,
                Life = 1.4f, MaxLife = 1.4f, Kind = 0, Active = true
            });
        }

        UpdateChunks(sdt);
        UpdatePickups(sdt);
        _background.Update(sdt);
        _ambient.Update(sdt, Camera);

        if (!Player.IsDead)
        {
            var node = CurrentNode;
            // Clearing every enemy in a boss room ends the run as complete. Update then only waits
            // for restart.
            if (node.Type == RoomType.Boss && Enemies.Count == 0) RunComplete = true;
            // The altar needs a press within 100 px of it, and the prompt in DrawSanctumPrompt
            // uses the same distance. The altar is spent even when BuildOffer returns nothing,
            // because _upgradeOffered is set first.
            if (node.Type == RoomType.Sanctum && !_upgradeOffered && Input.InteractPressed
                && Vector2.Distance(Player.Position, RoomGenerator.SanctumAltar) < 100f)
            {
                _upgradeOffered = true;
                var offer = SoulUpgradeDatabase.BuildOffer(this, _worldRng);
                if (offer.Length > 0) { _offer = offer; _offerIndex = 0; _upgrading = true; }
            }
        }
    }

    /// <summary>
    /// Left and right cycle the offer with wraparound. For example, with 3 choices at index 0, Left
    /// gives (0 + 3 − 1) % 3 = 2. Interact closes without buying. Jump, attack or special tries to
    /// buy and closes the menu either way, so a choice that cannot be afforded still ends the
    /// offer.
    /// </summary>
    private void HandleUpgradeInput()
    {
        // An offer that is missing or empty closes the menu at once, so the world cannot stay
        // frozen with nothing to pick.
        if (_offer == null || _offer.Length == 0) { _upgrading = false; return; }
        int n = _offer.Length;
        if (Input.LeftPressed) _offerIndex = (_offerIndex + n - 1) % n;
        else if (Input.RightPressed) _offerIndex = (_offerIndex + 1) % n;

        if (Input.InteractPressed)
        {
            // Clears the buffered inputs so the press that closed the menu does not also jump or
            // attack when the world resumes.
            Player.ClearActionBuffers();
            _upgrading = false;
            _offer = null;
            return;
        }

        if (Input.JumpPressed || Input.AttackPressed || Input.SpecialPressed)
        {
            var upgrade = _offer[_offerIndex];
            // Essence is only checked and spent here. The upgrade's stack is recorded before
            // Apply, so Apply can read its own stack count.
            if (Player.Essence >= upgrade.Cost)
            {
                Player.Essence -= upgrade.Cost;
                Upgrades.Add(upgrade.Id);
                upgrade.Apply(this);
                Particles.SpawnBurst(Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f),
                    30, upgrade.Tint, 60f, 320f, 2f, 5f, 0.4f, 0.9f, 0);
            }
            Player.ClearActionBuffers();
            _upgrading = false;
            _offer = null;
        }
    }

    /// <summary>
    /// Passes the player's mid-body point, the room's right edge and the spawn height to the
    /// generator's portal layout. That layout returns an exit slot, which is mapped to the node id
    /// stored in that slot.
    /// </summary>
    private int PickExit(RoomNode node)
    {
        var pos = Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f);
        int idx = RoomGeneratorV2.PickExit(node.Exits.Count, _hasUpperRoute, pos, Room.Right, _spawnPoint.Y);
        return idx >= 0 ? node.Exits[idx] : -1;
    }

    /// <summary>
    /// Resets the run graph, drops any creator stage loader so rooms come from the generator,
    /// clears run counters, enters node 0 and then respawns the player there.
    /// </summary>
    public void StartNewRun(long seed)
    {
        _run.NewRun(seed);
        _creatorStageLoader = null;
        ResetRunState();
        EnterRoom(0);
        Player.Respawn(this);
    }

    /// <summary>
    /// Resets run-scoped counters, matter, upgrades and pickups. Player health and stats are left
    /// to the caller's Respawn or restore step.
    /// </summary>
    private void ResetRunState()
    {
        _nodeId = 0;
        _deathTimer = 0f;
        RunOver = false;
        RunComplete = false;
        EnemiesKilled = 0; OrbsCollected = 0; DamageDealt = 0f; ParticlesDestroyed = 0;
        Matter.Clear();
        _visited.Clear();
        Upgrades.Reset();
        ClearRoomPickups();
        _offer = null; _upgrading = false;
    }

    /// <summary>
    /// Starts an ordinary run to reset everything, removes node 0's exits so no portal is drawn or
    /// taken, then replaces the prototype room with the authored grid.
    /// </summary>
    public void StartCreatorPlaytest(int columns, int rows, Func<int, int, bool> cellEnabled,
        Func<int, int, Material> cellMaterial, Vector2 spawn, LiquidRoomSpec? liquid = null)
    {
        StartNewRun(RunManager.NewSeed());
        _run.Node(0).Exits.Clear();
        ClearRoomContents();
        BuildCreatorRoom(columns, rows, cellEnabled, cellMaterial, spawn, liquid);
    }

    /// <summary>
    /// Uses a linear run of stageCount nodes. The stage provider is set before EnterRoom, so every
    /// node, including 0, is built from it.
    /// </summary>
    public void StartCreatorRun(int stageCount, Func<int, CreatorStageSpec> stageProvider)
    {
        _run.NewLinearRun(stageCount);
        _creatorStageLoader = stageProvider;
        ResetRunState();
        EnterRoom(0);
        Player.Respawn(this);
    }

    private void BuildCreatorRoom(int columns, int rows, Func<int, int, bool> cellEnabled,
        Func<int, int, Material> cellMaterial, Vector2 spawn, LiquidRoomSpec? liquid = null)
    {
        // A shared handler for broken cells: an 8-particle debris burst at the cell's centre in
        // its colour.
        Action<Rectangle, Color> debris = (rect, color) =>
            Particles.SpawnBurst(new Vector2(rect.Center.X, rect.Center.Y), 8, color,
                50f, 220f, 2f, 4f, 0.3f, 0.7f, 1);

        var solid = new bool[columns, rows];
        for (int x = 0; x < columns; x++)
            for (int y = 0; y < rows; y++)
                solid[x, y] = cellEnabled(x, y);

        // Flood-fill connected active cells into one island per connected component.
        var islandOf = new int[columns * rows];
        Array.Fill(islandOf, -1);
        var islands = new List<(int minC, int minR, int maxC, int maxR)>();
        // Neighbours include diagonals, so cells touching only at a corner join one island. For
        // example, enabled cells (0,0) and (1,1) form one 2×2 structure whose other two cells are
        // disabled through cellEnabled.
        for (int x = 0; x < columns; x++)
        for (int y = 0; y < rows; y++)
        {
            // islandOf is indexed row-major (y × columns + x) and marks cells already claimed, so
            // each cell is queued at most once.
            if (!solid[x, y] || islandOf[y * columns + x] != -1) continue;
            int island = islands.Count;
            int minC = x, maxC = x, minR = y, maxR = y;
            var queue = new Queue<(int c, int r)>();
            queue.Enqueue((x, y));
            islandOf[y * columns + x] = island;
            while (queue.Count > 0)
            {
                var (cc, rr) = queue.Dequeue();
                minC = Math.Min(minC, cc); maxC = Math.Max(maxC, cc);
                minR = Math.Min(minR, rr); maxR = Math.Max(maxR, rr);
                for (int ox = -1; ox <= 1; ox++)
                for (int oy = -1; oy <= 1; oy++)
                {
                    if (ox == 0 && oy == 0) continue;
                    int nx = cc + ox, ny = rr + oy;
                    if (nx < 0 || ny < 0 || nx >= columns || ny >= rows) continue;
                    if (!solid[nx, ny] || islandOf[ny * columns + nx] != -1) continue;
                    islandOf[ny * columns + nx] = island;
                    queue.Enqueue((nx, ny));
                }
            }
            islands.Add((minC, minR, maxC, maxR));
        }

        // Each island becomes one structure placed at its bounding box's top-left cell. The
        // deconstructed minC and minR are fresh per iteration, so each closure maps its local (x,
        // y) back to grid cell (minC + x, minR + y).
        for (int i = 0; i < islands.Count; i++)
        {
            var (minC, minR, maxC, maxR) = islands[i];
            int w = maxC - minC + 1, h = maxR - minR + 1;
            Structures.Add(new ParticleStructure(new Vector2(minC * 12, minR * 12), w, h,
                Material.Stone, seed: 1,
                cellEnabled: (x, y) => solid[minC + x, minR + y],
                onCellBroken: debris,
                cellMaterial: (x, y) => cellMaterial(minC + x, minR + y)));
        }

        // The room is exactly the authored grid (columns × 12 by rows × 12 px). Upper-route
        // portals are turned off.
        _roomBounds = new Rectangle(0, 0, columns * 12, rows * 12);
        _spawnPoint = spawn;
        _hasUpperRoute = false;
        Player.Teleport(SpawnPoint);
        Camera.SnapTo(new Vector2(spawn.X + 70f, spawn.Y - Reaper.BodyHeight / 2f));
        // Fixed seed 1, so creator rooms always get the same backdrop composition.
        _background.NewComposition(new Random(1), Camera.Position, Room);
        // Both hooks attach to the structures just added. SetupLiquidsForRoom also hooks liquid
        // updates for broken cells.
        HookMatterEmission();
        SetupLiquidsForRoom(liquid);
    }

    /// <summary>
    /// Requests are ignored while any fade is running, so the first exit touched during a fade
    /// wins.
    /// </summary>
    private void StartTransition(int target)
    {
        if (_fadingOut || _transitionAlpha > 0f) return;
        _pendingRoom = target;
        _fadingOut = true;
    }

    /// <summary>
    /// Room entry order: set the node and biome, notify ambience and audio, mark the node visited,
    /// clear old contents, then build the new room from one of three sources.
    /// </summary>
    private void EnterRoom(int nodeId)
    {
        _nodeId = nodeId;
        _biome = Biome.ForId(CurrentNode.Biome);
        _ambient.SetBiome(_biome.Id);
        Audio?.EnterRoom(_biome.Id, CurrentNode.Type == RoomType.Boss);
        _visited.Add(nodeId);
        ClearRoomContents();
        // The run gives each node a fixed seed, so re-entering a node, including from a save,
        // rebuilds the same layout.
        int seed = _run.SeedForNode(nodeId);

        // The creator path returns early. BuildCreatorRoom already teleports the player and snaps
        // the camera, and no pickups are set up. OnLoaded runs after the room exists.
        if (_creatorStageLoader is { } stageProvider)
        {
            var stage = stageProvider(nodeId);
            BuildCreatorRoom(stage.Columns, stage.Rows, stage.CellEnabled, stage.CellMaterial, stage.Spawn, stage.Liquids);
            stage.OnLoaded?.Invoke(this);
            return;
        }

        // Node 0 is always the prototype room. Two exits there add the upper route and its portal.
        if (nodeId == 0) // opening chamber: always the same prototype room
        {
            PrototypeRoom.Build(this, CurrentNode.Exits.Count == 2);
            _roomBounds = PrototypeRoom.Bounds;
            _spawnPoint = PrototypeRoom.Spawn;
            _hasUpperRoute = CurrentNode.Exits.Count == 2;
            HookMatterEmission();
            SetupLiquidsForRoom(null);
        }
        else
        {
            LoadGeneratedRoom(nodeId, seed, 0);
        }

        // The prototype room is not built by RoomGenerator, so its reward zones are found from its
        // structures here. Generated rooms set up pickups in LoadGeneratedRoom.
        if (nodeId == 0)
        {
            var r = new RoomBuildResult { Bounds = Room, Spawn = SpawnPoint, Archetype = "Prototype" };
            r.RewardZones = RoomPickups.FindZones(r, Structures);
            SetupRoomPickups(r, seed);
        }
        Player.Teleport(SpawnPoint);
        Camera.SnapTo(new Vector2(SpawnPoint.X + 70f, SpawnPoint.Y - Reaper.BodyHeight / 2f));
        // The room seed is XORed with a fixed constant so the backdrop draws from a different
        // random stream than the room layout with the same seed.
        _background.NewComposition(new Random(seed ^ 0x5A1D5F42), Camera.Position, Room);
    }

    /// <summary>
    /// Disposes and drops every room-scoped object and re-arms the Sanctum altar. Particles,
    /// including chunks, are cleared here, so nothing carries over into the next room.
    /// </summary>
    private void ClearRoomContents()
    {
        Particles.Clear();
        MatterSystem.Clear();
        foreach (var s in Structures) s.Dispose();
        Structures.Clear();
        _liquidSim = null;
        _liquidRenderer = null;
        _liquidVfx = null;
        _liquidRegions = null;
        Enemies.Clear();
        Projectiles.Clear();
        ClearRoomPickups();
        _upgradeOffered = false; _offer = null; _upgrading = false;
    }

    private void LoadGeneratedRoom(int nodeId, int seed, int variant)
    {
        // RoomGenerator.Build fills Structures and Enemies through this world. Pickups are set up
        // afterwards, so the enemy count is known when deciding on an encounter reward.
        var result = RoomGenerator.Build(this, _biome, new Random(seed), CurrentNode);
        _roomBounds = result.Bounds;
        _spawnPoint = result.Spawn;
        _hasUpperRoute = result.HasUpperRoute;
        SetupRoomPickups(result, seed);
        HookMatterEmission();
        SetupLiquidsForRoom(result.Liquids);
    }

    /// <summary>
    /// Only grounded bodies pick up material effects from the cell under their feet.
    /// </summary>
    private void CheckMaterialContacts()
    {
        if (!Player.IsDead && Player.OnGround) TouchPlayer();
        foreach (var e in Enemies)
            if (!e.Dead && e.OnGround) TouchEnemy(e);
    }

    /// <summary>
    /// Samples the cell 6 px below the player's position in every structure containing that point.
    /// A lasting touch effect is applied only when absent, so standing still does not refresh its
    /// duration. Instant touches are limited by a per-material cooldown of 2.5 s.
    /// </summary>
    private void TouchPlayer()
    {
        var feet = new Vector2(Player.Position.X, Player.Position.Y + 6f);
        foreach (var s in Structures)
        {
            if (!s.Bounds.Contains((int)feet.X, (int)feet.Y)) continue;
            if (!s.TryGetCellMaterialAtWorld(feet.X, feet.Y, out var mat)) continue;
            if (Materials.TryGetPlayerTouch(mat, out var effect, out var dur, out var dps))
            {
                if (!Player.Effects.Has(effect)) Player.Effects.Apply(effect, dur, dps);
                continue;
            }
            if (!Materials.TryGetInstantTouch(mat, out var instant)) continue;
            // ContactReady starts the cooldown when it returns true, so it has to be the last
            // check before the effect fires.
            if (!ContactReady(mat, 2.5f)) continue;
            switch (instant)
            {
                case Material.Spirit:
                    Player.Heal(6f);
                    Particles.SpawnBurst(feet, 10, new Color(245, 248, 255), 40f, 160f, 2f, 4f, .3f, .7f, 0);
                    break;
                case Material.Void:
                    Player.Effects.Apply(StatusEffect.Corrupt, 1.5f, 4f);
                    Particles.SpawnBurst(feet, 12, new Color(150, 80, 220), 50f, 200f, 2f, 4f, .3f, .6f, 0);
                    break;
                case Material.Celestial:
                    Player.Effects.Apply(StatusEffect.Blessed, 8f, 0f);
                    Particles.SpawnBurst(feet, 14, new Color(255, 225, 130), 40f, 180f, 2f, 4f, .4f, .9f, 0);
                    break;
            }
        }
    }

    /// <summary>
    /// An enemy's feet are taken at 0.7 of its radius below its centre. Enemies have no cooldown,
    /// but an effect is not reapplied while still active.
    /// </summary>
    private void TouchEnemy(IEnemy e)
    {
        var feet = new Vector2(e.Position.X, e.Position.Y + e.Radius * 0.7f);
        foreach (var s in Structures)
        {
            if (!s.Bounds.Contains((int)feet.X, (int)feet.Y)) continue;
            if (!s.TryGetCellMaterialAtWorld(feet.X, feet.Y, out var mat)) continue;
            if (!Materials.TryGetEnemyTouch(mat, out var effect, out var dur, out var dps)) continue;
            if (e.Effects.Has(effect)) continue;
            e.Effects.Apply(effect, dur, dps);
        }
    }

    /// <summary>
    /// Example: at _time 10 a Spirit touch sets its cooldown until 12.5. At 11 this returns false
    /// and leaves the cooldown unchanged. At 12.5 it returns true and moves the cooldown to 15.
    /// </summary>
    private bool ContactReady(Material mat, float cooldown)
    {
        if (_contactCooldown.TryGetValue(mat, out float until) && _time < until) return false;
        _contactCooldown[mat] = _time + cooldown;
        return true;
    }

    private void OnEnemyKilled(IEnemy e)
    {
        EnemiesKilled++;
        var c = e is SludgeEnemy ? new Color(120, 210, 96) : e is Bomber ? new Color(255, 150, 60)
            : e is Mimic ? new Color(150, 155, 170) : new Color(255, 200, 110);
        // Feedback scales with size. Radius 50 or more gives 44 particles and 0.55 trauma, radius
        // 30 or more gives 26 particles, and smaller enemies give 15 particles. Big enemies also
        // drop 4 matter motes instead of 2.
        int burst = e.Radius >= 50f ? 44 : e.Radius >= 30f ? 26 : 15;
        Particles.SpawnBurst(e.Position, burst, c, 130f, 430f, 3f, 7f, .5f, 1.3f, 1);
        Camera.AddTrauma(e.Radius >= 50f ? 0.55f : 0.25f);
        SfxAt("enemy_death", e.Position);
        Audio?.MarkCombat();
        Material dropped = e is SludgeEnemy ? Material.Toxic : e is Bomber ? Material.Ember : Material.Spirit;
        for (int i = 0; i < (e.Radius >= 50f ? 4 : 2); i++) MatterSystem.Emit(e.Position, dropped);
        // Sludges split away from the player. A giant becomes two mediums and a medium becomes two
        // smalls, placed ±60 or ±40 px along the perpendicular and launched outward and up. Small
        // sludges do not split.
        if (e is SludgeEnemy s)
        {
            Vector2 dir = s.Position - Player.Position;
            // When the sludge sits on the player, the split direction falls back to straight up so
            // Normalize never sees a zero vector.
            dir = dir.LengthSquared() < 1f ? new Vector2(0, -1) : Vector2.Normalize(dir);
            Vector2 perp = new(-dir.Y, dir.X);
            if (s.Size == SludgeEnemy.SizeClass.Giant)
            {
                Vector2 launch = dir * 300f + new Vector2(0, -160f);
                Enemies.Add(new SludgeEnemy(s.Position + dir * 36f + perp * 60f + new Vector2(0, -14f), SludgeEnemy.SizeClass.Medium, launch));
                Enemies.Add(new SludgeEnemy(s.Position + dir * 36f - perp * 60f + new Vector2(0, -14f), SludgeEnemy.SizeClass.Medium, launch));
                SfxAt("enemy_split", s.Position);
            }
            else if (s.Size == SludgeEnemy.SizeClass.Medium)
            {
                Vector2 launch = dir * 280f + new Vector2(0, -140f);
                Enemies.Add(new SludgeEnemy(s.Position + dir * 26f + perp * 40f + new Vector2(0, -10f), SludgeEnemy.SizeClass.Small, launch));
                Enemies.Add(new SludgeEnemy(s.Position + dir * 26f - perp * 40f + new Vector2(0, -10f), SludgeEnemy.SizeClass.Small, launch));
                SfxAt("enemy_split", s.Position);
            }
        }
        DropEnemyReward(e);
        // The swarm upgrade damages other enemies within 85 px of the death by 15 + 5 × stacks (2
        // stacks deal 25) and knocks them outward. The loop runs over a snapshot, and the killed
        // enemy is skipped by its Dead flag.
        int swarm = Upgrades.StackCount("swarm");
        if (swarm > 0)
        {
            foreach (var other in Enemies.ToArray())
            {
                if (other.Dead || Vector2.Distance(other.Position, e.Position) > 85f) continue;
                var dir = other.Position - e.Position;
                dir = dir.LengthSquared() < 1f ? new Vector2(1f, 0f) : Vector2.Normalize(dir);
                float swarmDamage = 15f + 5f * swarm;
                other.TakeDamage(swarmDamage, dir * 320f, Particles);
                DamageDealt += swarmDamage;
            }
        }
    }

    /// <summary>
    /// Soul-touch upgrades add status effects on hit. Ember burns for 2.5 + 1.5 × stacks seconds
    /// (5.5 s at 2 stacks) at 4 per tick, and voidtouch corrupts for 2 s at 3 + stacks per tick.
    /// </summary>
    private void ApplySoulTouch(IEnemy e)
    {
        if (e.Dead) return;
        int ember = Upgrades.StackCount("ember");
        if (ember > 0) e.Effects.Apply(StatusEffect.Burn, 2.5f + 1.5f * ember, 4f);
        int voidTouch = Upgrades.StackCount("voidtouch");
        if (voidTouch > 0) e.Effects.Apply(StatusEffect.Corrupt, 2f, 3f + voidTouch);
    }
    public void ApplyScytheHit(AttackDefinition attack, BladeFrame blade, AttackHitTracker hits, Vector2 previousFeet)
    {
        // The count is captured first, so enemies added during damage are not tested in this
        // swing.
        int enemyCount = Enemies.Count;
        for (int index = 0; index < enemyCount; index++)
        {
            var enemy = Enemies[index];
            if (enemy.Dead || hits.HasHit(enemy)) continue;
            bool hit = false;
            // Each blade frame has three boxes, converted to world space. An enemy counts as hit
            // if any box meets any of its hurt regions.
            for (int segment = 0; segment < 3 && !hit; segment++)
            {
                var blockedBounds = Player.AttackBox(blade.Box(segment));
                for (int region = 0; region < enemy.HurtRegionCount && !hit; region++)
                {
                    var hurtRegion = enemy.HurtRegion(region);
                    hit = hurtRegion.Intersects(blockedBounds);
                    // For a dash, the box is also tested at earlier points along this frame's
                    // movement, so a fast dash cannot skip over an enemy. For a 9 px move there
                    // are 5 steps, offset back by 9, 7.2, 5.4, 3.6 and 1.8 px (truncated to 9, 7,
                    // 5, 3, 1).
                    if (!hit && attack == AttackLibrary.Dash && !hurtRegion.IsEmpty)
                    {
                        var movement = Player.Position - previousFeet;
                        int steps = Math.Max(1, (int)MathF.Ceiling(movement.Length() / 2f));
                        for (int step = 0; step < steps && !hit; step++)
                        {
                            var earlierBounds = blockedBounds;
                            earlierBounds.Offset((int)(-movement.X * (1f - step / (float)steps)),
                                                 (int)(-movement.Y * (1f - step / (float)steps)));
                            hit = hurtRegion.Intersects(earlierBounds);
                        }
                    }
                }
            }
            // TryHit records the enemy in this swing's tracker, so each enemy takes damage at most
            // once per swing.
            if (!hit || !hits.TryHit(enemy)) continue;
            var dir = enemy.Position - Player.Hurtbox.Center.ToVector2();
            dir = dir.LengthSquared() > 0.001f ? Vector2.Normalize(dir) : new Vector2(Player.Facing, 0f);
            float dmg = attack.Damage * Player.DamageMultiplier * Player.AttackPickupScale;
            enemy.TakeDamage(dmg, dir * attack.Knockback, Particles);
            DamageDealt += dmg;
            ApplySoulTouch(enemy);
            SfxAt("enemy_hit", enemy.Position);
            Audio?.MarkCombat();
            Camera.HitStop(attack.HitStop);
            Particles.SpawnBurst(enemy.Position, 10, new Color(210, 235, 255), 120f, 300f, 2f, 4f, 0.15f, 0.35f, 0);
        }
        // Terrain pass. For each blade box, the first overlapped row and column come from the
        // pixel offset divided by 12 (a box top 30 px below a structure's top starts at row 2).
        // The loops stop once a cell starts past the box. Each solid cell is damaged once per
        // swing at its centre.
        for (int segment = 0; segment < 3; segment++)
        {
            var blockedBounds = Player.AttackBox(blade.Box(segment));
            foreach (var s in Structures)
            {
                if (!s.Bounds.Intersects(blockedBounds)) continue;
                int firstRow = Math.Max(0, (blockedBounds.Top - s.Bounds.Top) / CellRect);
                for (int r = firstRow; r < s.Rows && s.CellRect(0, r).Top < blockedBounds.Bottom; r++)
                {
                    int firstColumn = Math.Max(0, (blockedBounds.Left - s.Bounds.Left) / CellRect);
                    for (int c = firstColumn; c < s.Columns && s.CellRect(c, r).Left < blockedBounds.Right; c++)
                    {
                        if (!s.IsSolidCell(c, r) || !hits.TryHit(s, c, r)) continue;
                        var pt = s.CellRect(c, r).Center.ToVector2();
                        DamageStructure(s, pt, 1f, 55f * Player.StructureDamageMultiplier);
                    }
                }
            }
        }
    }
    /// <summary>
    /// A ground slam hits every live enemy within radius + 30 px of the point for 40 × the damage
    /// multiplier, throwing it outward by 380 and upward by 460. Structures whose bounds touch the
    /// slam square take a 60 px damage burst at the point.
    /// </summary>
    public void ApplySlamImpact(Vector2 point, float radius)
    {
        SfxAt("player_heavy_slash", point);
        bool hitAny = false;
        foreach (var e in Enemies.ToArray())
        {
            if (e.Dead) continue;
            var d = e.Position - point;
            float dd = d.Length();
            if (dd > radius + 30f) continue;
            if (dd < 1f) d = new Vector2(0, -1); else d /= dd;
            float dmg = 40f * Player.DamageMultiplier;
            e.TakeDamage(dmg, new Vector2(d.X * 380f, -460f), Particles);
            DamageDealt += dmg;
            ApplySoulTouch(e);
            SfxAt("enemy_hit", e.Position);
            hitAny = true;
        }
        if (hitAny) Audio?.MarkCombat();

        float dmgScale = 55f * Player.StructureDamageMultiplier;
        foreach (var s in Structures)
        {
            var rect = new Rectangle((int)(point.X - radius), (int)(point.Y - radius),
                                     (int)(radius * 2), (int)(radius * 2));
            if (!s.Bounds.Intersects(rect)) continue;
            DamageStructure(s, point, 60f, dmgScale);
        }
        Particles.SpawnBurst(point, 28, new Color(235, 240, 255), 120f, 420f, 2f, 5f, 0.25f, 0.6f, 0);
        Camera.AddTrauma(0.4f);
    }

    public void ApplySpecialBlast(Vector2 center, float radius)
    {
        // Each gravity stack widens the blast by 35%. With 2 stacks a radius of 100 becomes 170,
        // and the debug overlay scales the attack circle the same way.
        radius *= 1f + 0.35f * Upgrades.StackCount("gravity");
        SfxAt("player_special", center);
        bool hitAny = false;
        foreach (var e in Enemies.ToArray())
        {
            if (e.Dead) continue;
            var d = e.Position - center;
            float dd = d.Length();
            // The hit test uses the enemy's hurt regions, not its centre, so large enemies are
            // caught by their edges.
            if (!EnemyInCircle(e, center, radius)) continue;
            if (dd < 1f) d = new Vector2(Player.Facing, 0); else d = Vector2.Normalize(d);
            var a = AttackLibrary.Special;
            float dmg = a.Damage * Player.DamageMultiplier * Player.AttackPickupScale;
            e.TakeDamage(dmg, d * a.Knockback, Particles);
            DamageDealt += dmg;
            ApplySoulTouch(e);
            SfxAt("enemy_hit", e.Position);
            hitAny = true;
        }
        if (hitAny)
        {
            Audio?.MarkCombat();
            Camera.HitStop(AttackLibrary.Special.HitStop);
        }

        // Structure destruction — destroys terrain blocks in the blast radius:
        // a core damage sweep and a ring of damage on the edge of the circle.
        float dmgScale = 60f * Player.StructureDamageMultiplier;
        // Structures inside the blast square take one central 54 px burst plus 16 bursts of 40 px
        // spaced around a ring at 78% of the radius, each at 85% strength.
        foreach (var s in Structures)
        {
            var bounds = new Rectangle((int)(center.X - radius), (int)(center.Y - radius),
                (int)(radius * 2), (int)(radius * 2));
            if (!s.Bounds.Intersects(bounds)) continue;
            DamageStructure(s, center, 54f, dmgScale);
            for (int ringIndex = 0; ringIndex < 16; ringIndex++)
            {
                float angle = ringIndex / 16f * MathF.Tau;
                Vector2 ring = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius * .78f;
                DamageStructure(s, ring, 40f, dmgScale * .85f);
            }
        }

        Particles.SpawnBurst(center, 46, new Color(198, 140, 255), 170f, 640f, 3f, 7f, 0.3f, 0.8f, 0);
        Particles.SpawnBurst(center, 24, new Color(245, 245, 255), 50f, 260f, 2f, 5f, 0.15f, 0.5f, 0);
        Camera.AddTrauma(0.7f);
    }

    /// <summary>
    /// Circle regions hit when the centre distance is within the two radii combined. Rectangle
    /// regions use the circle-versus-rectangle test. Empty regions are skipped, and one overlapping
    /// region is enough.
    /// </summary>
    private static bool EnemyInCircle(IEnemy enemy, Vector2 center, float radius)
    {
        for (int index = 0; index < enemy.HurtRegionCount; index++)
        {
            var region = enemy.HurtRegion(index);
            if (region.IsEmpty) continue;
            bool hit = region.IsCircle
                ? Vector2.DistanceSquared(center, region.Center) <= MathF.Pow(radius + region.Radius, 2)
                : CombatShape.CircleRect(center, radius, region.Bounds);
            if (hit) return true;
        }
        return false;
    }
    /// <summary>Damages structure cells around a point. Returns how many cells were destroyed.</summary>
    public int DamageStructure(ParticleStructure s, Vector2 point, float radius, float amount)
    {
        // ApplyDamage returns how many cells were destroyed. That count feeds the run's
        // destroyed-particles tally.
        int destroyed = s.ApplyDamage(point, radius, amount);
        ParticlesDestroyed += destroyed;
        // Reactions from this damage move into the world queue and are cleared on the structure,
        // so no reaction is resolved twice.
        for (int i = 0; i < s.Reactions.Count; i++) _reactionQueue.Enqueue(s.Reactions[i]);
        s.Reactions.Clear();
        // Destroyed cells may leave unsupported cells, which become chunks. A hit that destroys
        // nothing only plays a throttled hit sound, at most once every 0.15 s.
        if (destroyed > 0)
        {
            int detached = AfterStructureDamage(s);
            StructureSfx(s, point, destroyed, detached);
        }
        else if (_time - _lastStructureHitSfx >= 0.15f)
        {
            _lastStructureHitSfx = _time;
            SfxAt("structure_hit", point);
        }
        // Only the outermost call drains the queue. Damage dealt while resolving a reaction
        // enqueues more reactions, and the running loop picks them up.
        if (!_processingReactions) ProcessReactionQueue();
        return destroyed;
    }

    /// <summary>
    /// Throttled to one sound per 0.07 s. 40 or more destroyed cells, or 24 or more detached cells,
    /// plays the collapse sound. 8 or more plays the material's break sound. Anything less plays a
    /// crack.
    /// </summary>
    private void StructureSfx(ParticleStructure s, Vector2 point, int destroyed, int detached)
    {
        if (_time - _lastStructureSfx < 0.07f) return;
        _lastStructureSfx = _time;
        string sound = destroyed >= 40 || detached >= 24 ? "structure_collapse"
            : destroyed >= 8 ? StructureBreakEvent(s.MainMaterial) : "structure_crack";
        SfxAt(sound, point);
    }

    /// <summary>
    /// Maps a structure's main material to its break sound. Voltaic, Void and Spirit share one
    /// sound, and any other material uses the stone sound.
    /// </summary>
    private static string StructureBreakEvent(Material m) => m switch
    {
        Material.Frost => "structure_break_frost",
        Material.Ember => "structure_break_ember",
        Material.Toxic => "structure_break_toxic",
        Material.Voltaic or Material.Void or Material.Spirit => "structure_break_volt",
        _ => "structure_break_stone"
    };

    /// <summary>
    /// The finally clears the flag even if a reaction throws, so later damage can still drain the
    /// queue.
    /// </summary>
    private void ProcessReactionQueue()
    {
        _processingReactions = true;
        try
        {
            while (_reactionQueue.Count > 0)
                ResolveReaction(_reactionQueue.Dequeue());
        }
        finally { _processingReactions = false; }
    }

    /// <summary>
    /// Checks pairs in priority order. Any pair with Voltaic shocks enemies within 130 px. Spirit
    /// paired with Void (A Spirit, B Void) is visual only. Ember with Toxic explodes. Ember with
    /// Frost only puffs. Other pairs do nothing.
    /// </summary>
    private void ResolveReaction(Reaction r)
    {
        bool hasVolt = r.A == Material.Voltaic || r.B == Material.Voltaic;
        bool hasEmber = r.A == Material.Ember || r.B == Material.Ember;
        if (hasVolt)
        {
            foreach (var e in Enemies.ToArray())
            {
                if (e.Dead || Vector2.Distance(e.Position, r.Position) > 130f) continue;
                e.Effects.Apply(StatusEffect.Shock, 1.8f, 3f);
                DamageDealt += 8f;
                e.TakeDamage(8f, Vector2.Zero, Particles);
            }
            Particles.SpawnBurst(r.Position, 14, new Color(255, 240, 120), 120f, 420f, 2f, 4f, .15f, .35f, 0);
            Camera.AddTrauma(0.15f);
            return;
        }
        if (r.A == Material.Spirit && r.B == Material.Void)
        {
            Particles.SpawnBurst(r.Position, 26, new Color(240, 240, 255), 80f, 320f, 2f, 5f, .3f, .7f, 0);
            Particles.SpawnBurst(r.Position, 16, new Color(150, 80, 220), 60f, 240f, 2f, 5f, .3f, .7f, 0);
            Camera.AddTrauma(0.2f);
            return;
        }
        // The Ember and Toxic blast poisons and deals 25 to enemies within 100 px, poisons the
        // player if their body is within 100 px, and damages structures in a 180 px square. That
        // damage can queue further reactions.
        if (hasEmber && (r.A == Material.Toxic || r.B == Material.Toxic))
        {
            Particles.SpawnBurst(r.Position, 34, new Color(150, 235, 90), 100f, 460f, 2f, 6f, .3f, .8f, 0);
            Particles.SpawnBurst(r.Position, 12, new Color(255, 170, 60), 60f, 240f, 2f, 5f, .2f, .5f, 0);
            Camera.AddTrauma(0.35f);
            foreach (var e in Enemies.ToArray())
            {
                if (e.Dead || Vector2.Distance(e.Position, r.Position) > 100f) continue;
                e.Effects.Apply(StatusEffect.Poison, 4f, 4f);
                DamageDealt += 25f;
                e.TakeDamage(25f, Vector2.Zero, Particles);
            }
            if (!Player.IsDead && Vector2.Distance(
                    Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f), r.Position) < 100f)
                Player.Effects.Apply(StatusEffect.Poison, 4f, 3f);
            foreach (var s in Structures.ToArray())
                if (s.Bounds.Intersects(new Rectangle((int)(r.Position.X - 90), (int)(r.Position.Y - 90), 180, 180)))
                    DamageStructure(s, r.Position, 70f, 40f);
            return;
        }
        if (hasEmber && (r.A == Material.Frost || r.B == Material.Frost))
        {
            Particles.SpawnBurst(r.Position, 24, new Color(235, 240, 245), 60f, 260f, 3f, 7f, .4f, 1f, 0);
            Camera.AddTrauma(0.12f);
        }
    }

    /// <summary>
    /// Groups detached cell rectangles into clusters whose centres are within 13 px on both axes,
    /// so cells 12 px apart, including diagonals, join. Each cluster becomes one falling chunk the
    /// size of its bounding box. The grouping compares every pending cell, so its cost grows with
    /// the square of the detached count.
    /// </summary>
    private int AfterStructureDamage(ParticleStructure s)
    {
        var detached = s.DetachUnsupported();
        if (detached.Count == 0) return 0;
        // The liquid grid is updated before chunks spawn, so liquid can flow into the emptied
        // cells this frame.
        LiquidTerrainChanged(detached);
        var color = Materials.BaseColor(s.MainMaterial);
        bool[] seen = new bool[detached.Count];
        for (int i = 0; i < detached.Count; i++)
        {
            if (seen[i]) continue;
            var queue = new Queue<int>(); queue.Enqueue(i); seen[i] = true;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            int count = 0;
            while (queue.Count > 0)
            {
                int j = queue.Dequeue();
                var r = detached[j];
                minX = Math.Min(minX, r.Left); maxX = Math.Max(maxX, r.Right);
                minY = Math.Min(minY, r.Top); maxY = Math.Max(maxY, r.Bottom);
                count++;
                for (int k = 0; k < detached.Count; k++)
                {
                    if (seen[k]) continue;
                    var o = detached[k];
                    if (Math.Abs(r.Center.X - o.Center.X) > 13 || Math.Abs(r.Center.Y - o.Center.Y) > 13) continue;
                    seen[k] = true; queue.Enqueue(k);
                }
            }
            var formationCenter = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            Particles.SpawnChunk(formationCenter, maxX - minX, maxY - minY, color, s.MainMaterial);
            Particles.SpawnBurst(formationCenter, Math.Min(24, count), color,
                60f, 240f, 2f, 5f, 0.3f, 0.8f, 1);
        }
        // Shake grows with the detached count (18 cells give 0.5) and is capped at 0.9. 24 or more
        // cells also trigger slow-motion.
        Camera.AddTrauma(Math.Min(0.9f, detached.Count / 36f));
        if (detached.Count >= 24) Camera.TriggerSlowMo();
        return detached.Count;
    }

    // ---- matter + chunks ----

    private const float BasePullRadius = 260f;
    /// <summary>
    /// Remembers whether the pull was held last frame, so the pull sound plays once when the hold
    /// begins.
    /// </summary>
    private bool _soulPullActive;

    /// <summary>
    /// Matter is pulled toward the player's mid-body only while alive and holding the pull input.
    /// The radius is 260 px times the run's pull-radius scale.
    /// </summary>
    private void UpdateMatter(float dt)
    {
        var center = Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f);
        bool pull = !Player.IsDead && Input.SoulPullHeld;
        if (pull && !_soulPullActive)
        {
            _soulPullActive = true;
            SfxAt("matter_pull", center);
        }
        else if (!pull)
        {
            _soulPullActive = false;
        }
        MatterSystem.Update(dt, center, pull,
            BasePullRadius * Matter.PullRadiusScale, Matter.PullSpeedScale);
    }

    // Spirit bolt: paid for with gathered matter; the shot takes on the
    // material most recently absorbed.
    private const float SoulShotCooldown = 0.22f;

    /// <summary>
    /// The cooldown counts down on scaled time, so hit-stop and slow-motion also delay the next
    /// shot.
    /// </summary>
    private void UpdateSoulShot(float dt)
    {
        if (_soulShotCooldown > 0f) _soulShotCooldown -= dt;
        if (Input.SoulShotPressed) TryFireSoulBolt();
    }

    private float _soulShotCooldown;

    /// <summary>
    /// Checks run in order: alive, cooldown, then payment. Only a failed payment records a deny
    /// time and plays the deny sound. A cooldown rejection stays silent.
    /// </summary>
    public bool TryFireSoulBolt()
    {
        if (Player == null || Player.IsDead) return false;
        if (_soulShotCooldown > 0f) return false;
        var center = Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f);
        if (!Matter.Consume(5f))
        {
            _matterDenyAt = _time;
            SfxAt("matter_deny", center);
            return false;
        }
        _soulShotCooldown = SoulShotCooldown;
        _matterSpendAt = _time;
        // The bolt leaves 18 px ahead of the body centre and flies horizontally at its
        // definition's speed.
        var origin = center + new Vector2(Player.Facing * 18f, 0f);
        var def = ProjectileLibrary.SoulBolt;
        def.Color = Materials.EdgeColor(_imbuedMaterial);
        // The bolt copies the on-hit status of the most recently absorbed material, if that
        // material defines one.
        if (Materials.TryGetBoltEffect(_imbuedMaterial, out var boltEffect, out var boltDuration, out var boltDps))
        {
            def.HitEffect = boltEffect;
            def.HitEffectDuration = boltDuration;
            def.HitEffectDamagePerTick = boltDps;
        }
        // Material quirks on the shot: some hit a touch harder, some shove back.
        switch (_imbuedMaterial)
        {
            // Stone and Death bolts knock back 1.6 times as hard, and Celestial bolts deal 1.5
            // times the damage.
            case Material.Stone: case Material.Death: def.KnockbackStrength *= 1.6f; break;
            case Material.Celestial: def.Damage *= 1.5f; break;
        }
        Projectiles.Spawn(def, origin, new Vector2(Player.Facing * def.Speed, 0f));
        Particles.SpawnBurst(origin, 5, def.Color, 40f, 180f, 1.5f, 3f, .15f, .4f, 0);
        SfxAt("projectile_fire", origin);
        return true;
    }

    private const float ReforgeRadius = 96f;
    private const int ReforgeMaxCells = 8;
    /// <summary>
    /// Reforge rebuilds up to 8 broken cells within 96 px of the player for 10 matter, in the
    /// imbued material. Structures are visited in list order, each receiving the budget still left.
    /// </summary>
    public bool TryReforge()
    {
        if (Player == null || Player.IsDead) return false;
        var pp = Player.Position;
        int broken = 0;
        foreach (var s in Structures) broken += s.CountBrokenInRadius(pp, ReforgeRadius);

        // Nothing broken nearby while airborne: raise a new platform from the
        // same matter instead.
        if (broken == 0 && !Player.OnGround) return TryGrowPlatform();

        // A failed payment leaves matter unchanged, because Consume runs only after a broken cell
        // is found.
        if (broken == 0 || !Matter.Consume(ReforgeCost))
        {
            _matterDenyAt = _time;
            SfxAt("matter_deny", pp);
            return false;
        }
        _matterSpendAt = _time;
        var edge = Materials.EdgeColor(_imbuedMaterial);
        int budget = ReforgeMaxCells;
        var refound = new List<Rectangle>();
        foreach (var s in Structures)
        {
            if (budget <= 0) break;
            var cells = s.ReforgeCells(pp, ReforgeRadius, budget, _imbuedMaterial);
            foreach (var cell in cells)
            {
                Particles.SpawnBurst(new Vector2(cell.Center.X, cell.Center.Y), 6, edge,
                    30f, 150f, 1.5f, 3f, 0.2f, .5f, 0);
                budget--;
            }
            refound.AddRange(cells);
        }
        // Refilled cells are pushed to the liquid grid so liquid in them is displaced or blocked.
        LiquidTerrainChanged(refound);
        SfxAt("matter_reforge", pp);
        return true;
    }

    private const int GrowPlatformCells = 4;

    // Forge a small platform under the player out of the imbued matter. Each
    // grown platform gets its own pattern seed so they are not all stamped
    // identically.
    private bool TryGrowPlatform()
    {
        // The platform is 4 cells (48 px) wide and one cell tall, centred on the player and
        // starting 12 px below the player's position.
        var pp = Player.Position;
        int width = GrowPlatformCells * CellRect;
        var spot = new Rectangle((int)(pp.X - width / 2f), (int)(pp.Y + 12f), width, CellRect);
        // The overlap check runs first, so a blocked spot is rejected without consuming matter.
        if (RectIntersectsSolid(spot) || !Matter.Consume(GrowPlatformCost))
        {
            _matterDenyAt = _time;
            SfxAt("matter_deny", pp);
            return false;
        }
        _matterSpendAt = _time;
        // Each grown platform takes the next pattern seed. It is hooked for matter by hand,
        // because HookMatterEmission already ran when the room was entered.
        var s = new ParticleStructure(new Vector2(spot.X, spot.Y), GrowPlatformCells, 1,
            _imbuedMaterial, seed: _grownPlatformSeed++, onCellBroken: null);
        s.CellBroken += OnCellBrokenMatter;
        Structures.Add(s);
        LiquidTerrainChanged(s.Bounds);
        var edge = Materials.EdgeColor(_imbuedMaterial);
        Particles.SpawnBurst(new Vector2(spot.Center.X, spot.Center.Y), 14, edge,
            40f, 180f, 1.5f, 3f, 0.2f, .6f, 0);
        SfxAt("matter_reforge", new Vector2(spot.Center.X, spot.Center.Y));
        return true;
    }

    /// <summary>
    /// Each broken cell releases one matter mote of its own material at the cell's centre.
    /// </summary>
    private void OnCellBrokenMatter(Rectangle rect, Color color, Material material)
        => MatterSystem.Emit(new Vector2(rect.Center.X, rect.Center.Y), material);

    /// <summary>
    /// Matter.Add returns the amount actually gained. At the cap this is zero, and the imbued
    /// material, burst and sound are all skipped. The imbued material is therefore the last one
    /// absorbed below the cap.
    /// </summary>
    private void OnMatterAbsorbed(Vector2 position, Material material)
    {
        float gained = Matter.Add(1f);
        if (gained <= 0f) return; // at the cap: no feedback
        _imbuedMaterial = material;
        Particles.SpawnBurst(position, 4, Materials.BaseColor(material), 30f, 140f, 1.5f, 3f, 0.2f, 0.5f, 0);
        // Absorb sounds are limited to one per 0.06 s so a cloud of motes does not stack up
        // sounds.
        if (_time - _lastMatterAbsorbSfx > 0.06f)
        {
            _lastMatterAbsorbSfx = _time;
            SfxAt("matter_absorb", position);
        }
    }

    /// <summary>
    /// Call once per room after its structures exist. Subscribing twice would make each broken cell
    /// emit twice.
    /// </summary>
    private void HookMatterEmission()
    {
        foreach (var s in Structures) s.CellBroken += OnCellBrokenMatter;
    }

    /// <summary>
    /// Chunks fall under a gravity of 2150 px/s². Each frame the bottom midpoint is swept from its
    /// previous position against terrain and enemy hurt regions. An enemy entered earlier than the
    /// terrain takes the hit instead.
    /// </summary>
    private void UpdateChunks(float dt)
    {
        var chunks = Particles.Chunks;
        for (int i = 0; i < chunks.Length; i++)
        {
            ref var c = ref chunks[i];
            if (!c.Active) continue;
            var prev = c.Position + new Vector2(0, c.SizeY / 2f);
            c.Velocity.Y += 2150f * dt;
            c.Position += c.Velocity * dt;
            c.Rotation += c.AngularVel * dt;
            var bottom = new Vector2(c.Position.X, c.Position.Y + c.SizeY / 2f);
            bool hit = SweepSolid(prev, bottom, 5f, out float when);
            IEnemy? enemy = null;
            foreach (var e in Enemies)
            { if (!e.Dead)
                for (int region = 0; region < e.HurtRegionCount; region++)
                    if (e.HurtRegion(region).Sweep(prev, bottom, 5f, out float entered) && entered < when)
                    { when = entered; enemy = e; hit = false; } }

            // When is infinite if nothing was met. Otherwise the impact point is pulled back to
            // the moment of contact.
            if (float.IsFinite(when)) bottom = Vector2.Lerp(prev, bottom, when);
            if (hit || enemy != null)
            {
                c.Active = false;
                c.Pattern?.Dispose();
                c.Pattern = null;
                // Damage scales with mass and impact speed (downward velocity).
                float impact = MathHelper.Clamp(c.Velocity.Y / 900f, 0.3f, 2f);
                // Impact speed is Vy / 900, clamped to 0.3–2. A mass 10 chunk at 1800 px/s deals
                // 18 + 10 × 1.7 × 2 = 52. An enemy takes 1.5 times that (78), and structures
                // containing the point take half (26) over a radius of 0.6 × SizeX.
                float dmg = 18f + c.Mass * 1.7f * impact;
                Particles.SpawnBurst(bottom, 16, c.Color, 70f, 280f, 2f, 5f, .3f, .9f, 0);
                Camera.AddTrauma(Math.Min(0.6f, c.Mass * 0.05f));
                MatterSystem.Emit(bottom, c.Material);
                MatterSystem.Emit(bottom, c.Material);
                if (enemy != null)
                {
                    DamageDealt += dmg * 1.5f;
                    enemy.TakeDamage(dmg * 1.5f, new Vector2((float)(Math.Sin(c.Rotation) * 0.3), 320f), Particles);
                }
                foreach (var s in Structures)
                    if (s.Bounds.Contains((int)bottom.X, (int)bottom.Y))
                        DamageStructure(s, bottom, c.SizeX * 0.6f, dmg * 0.5f);
            }
            // keep falling until well below the level
            if (c.Position.Y > Room.Bottom + 320) { c.Active = false; c.Pattern?.Dispose(); c.Pattern = null; }
        }
    }

    /// <summary>
    /// Used by the matter motes through SolidProbe and by platform growth.
    /// </summary>
    public bool RectIntersectsSolid(Rectangle r)
    {
        foreach (var s in Structures) if (s.IntersectsSolid(r)) return true;
        return false;
    }

    // Gathers every structure's collision runs that fall inside `area`.
    // Both players and enemies use the same collision field, so anything that
    // can walk on structures is constrained by the same terrain collider.
    public void CollectSolids(Rectangle area, List<Rectangle> result)
    {
        // The result list is cleared first, so callers can reuse one buffer.
        result.Clear();
        foreach (var s in Structures) s.CollectSolids(area, result);
    }

    /// <summary>Earliest time a circle sweep enters any exact procedural structure run.</summary>
    public bool SweepSolid(Vector2 from, Vector2 to, float radius, out float time)
    {
        // The query box is the swept circle's bounding box plus 2 px. For a sweep from (0,0) to
        // (10,0) with radius 5 it is (-5, -5, 22, 12). Only runs inside it are tested, and the
        // earliest entry time among them is kept.
        float left = MathF.Min(from.X, to.X) - radius, top = MathF.Min(from.Y, to.Y) - radius;
        var area = new Rectangle((int)MathF.Floor(left), (int)MathF.Floor(top),
                                 (int)MathF.Ceiling(Math.Abs(to.X - from.X) + radius * 2) + 2,
                                 (int)MathF.Ceiling(Math.Abs(to.Y - from.Y) + radius * 2) + 2);
        CollectSolids(area, MovementSolids); time = float.PositiveInfinity;
        for (int i = 0; i < MovementSolids.Count; i++)
            if (new CombatShape(MovementSolids[i]).Sweep(from, to, radius, out float entered))
                time = Math.Min(time, entered);
        return float.IsFinite(time);
    }

    /// <summary>
    /// Scratch buffer refilled by every SweepSolid call. Its contents are valid only until the next
    /// sweep.
    /// </summary>
    internal readonly List<Rectangle> MovementSolids = new();

    // ---- player-reaction feedback ----

    private void OnPlayerHitResolved(PlayerHitResult result, DamageRequest req)
    {
        // Effects centre on the contact point when one is given, otherwise on the target's
        // position.
        var impact = req.ContactPosition ?? req.TargetPosition;
        // A perfect guard sets a 0.18 s flash outright. A block and a plain hit keep any longer
        // flash already running but replace its colour. An applied hit that breaks no guard and
        // deals no damage gives no feedback.
        switch (result.Outcome)
        {
            case PlayerHitOutcome.Perfect:
                SfxAt("perfect_guard", impact);
                Audio?.MarkCombat();
                Particles.SpawnBurst(impact, 26, new Color(255, 240, 190), 160f, 430f, 2f, 5f, .2f, .5f, 0);
                Particles.SpawnBurst(impact, 10, new Color(180, 220, 255), 60f, 200f, 2f, 4f, .15f, .35f, 0);
                Camera.AddTrauma(0.3f);
                Camera.HitStop(0.07f);
                _flashTimer = 0.18f; _flashColor = new Color(255, 244, 214);
                break;
            case PlayerHitOutcome.Blocked:
                SfxAt("guard_block", impact);
                Audio?.MarkCombat();
                Particles.SpawnBurst(impact, 9, new Color(160, 200, 255), 90f, 260f, 2f, 4f, .15f, .35f, 0);
                Camera.AddTrauma(0.12f);
                _flashTimer = Math.Max(_flashTimer, 0.08f);
                _flashColor = new Color(170, 205, 255);
                break;
            case PlayerHitOutcome.Applied:
                if (result.GuardBroken)
                {
                    SfxAt("guard_break", impact);
                    Audio?.MarkCombat();
                    Particles.SpawnBurst(impact, 30, new Color(255, 90, 70), 140f, 420f, 2f, 6f, .25f, .6f, 0);
                    Camera.AddTrauma(0.45f);
                    _flashTimer = 0.25f; _flashColor = new Color(255, 70, 50);
                }
                else if (result.DamageDealt > 0f)
                {
                    SfxAt("player_hit", impact);
                    Audio?.MarkCombat();
                    Camera.AddTrauma(0.22f);
                    _flashTimer = Math.Max(_flashTimer, 0.15f);
                    _flashColor = new Color(255, 80, 60);
                }
                break;
        }
    }

    private void Sfx(string name) => Audio?.PlaySfx(name);
    /// <summary>
    /// Quietly does nothing when no audio manager is attached.
    /// </summary>
    private void SfxAt(string name, Vector2 position) => Audio?.PlaySfxAt(name, position);

    // ---- drawing ----

    public void Draw(SpriteBatch sb)
    {
        // Lights are rebuilt and the darkness map is rendered before any sprite batch draws. The
        // gameplay layer is then drawn in order: structures, chunks, enemies, projectiles,
        // portals, player, particles, liquids. After that the lighting is composited and the near
        // ambience drawn.
        UpdateLights();
        var ambient = AmbientProfile.For(CurrentBiome.Id);
        _lighting!.RenderDarknessMap(sb, Camera, Lights, ambient);
        _background.DrawBack(sb, Camera);
        _ambient.DrawFar(sb, _white!, Camera, _lighting.Alpha);

        sb.Begin(SpriteSortMode.Deferred, _lighting.Alpha, SamplerState.PointClamp,
            transformMatrix: Camera.ViewTransform());
        DrawSanctumPrompt(sb);
        foreach (var s in Structures) s.Draw(sb, _white!);
        var chunks = Particles.Chunks;
        for (int i = 0; i < chunks.Length; i++)
        {
            ref var c = ref chunks[i];
            if (!c.Active) continue;
            // Chunk textures are baked the first time a chunk is drawn. UpdateChunks disposes them
            // when the chunk lands or falls out of the room.
            if (c.Pattern == null)
                c.Pattern = ParticleBake.BakeChunkPattern(sb.GraphicsDevice, c.SizeX, c.SizeY, c.Color, c.Seed);
            sb.Draw(c.Pattern, c.Position, null, Color.White, c.Rotation,
                    new Vector2(c.Pattern.Width / 2f, c.Pattern.Height / 2f), Vector2.One, SpriteEffects.None, 0f);
        }
        foreach (var e in Enemies) e.Draw(sb, _white!);
        Projectiles.Draw(sb, _white!);
        DrawDoors(sb);
        Player.Draw(sb);
        ParticleRenderer!.Draw(sb, Particles);
        _liquidRenderer?.Draw(sb, _white!, _time);
        _lighting.Composite(sb, Camera);
        _ambient.DrawNear(sb, _white!, _lighting.GlowTexture, Camera, _lighting.Alpha);

        // ---- emissive world over the gameplay light ----
        sb.Begin(SpriteSortMode.Deferred, _lighting.AdditiveGlow, null, null, null, null,
                 Camera.ViewTransform());
        // The emissive pass is drawn additively after the lit composite, so glows are not darkened
        // by the darkness map.
        DrawEmissive(sb);
        sb.End();

        sb.Begin(SpriteSortMode.Deferred, _lighting.Alpha, SamplerState.PointClamp,
            transformMatrix: Camera.ViewTransform());
        // Guard motes and collision debug are drawn in their own batch after the emissive pass.
        if (Player.IsGuarding) DrawProtectParticles(sb);
        if (ShowCollisionDebug) DrawCollisionDebug(sb);
        sb.End();

        _background.DrawFront(sb, Camera);
    }

    public void DrawScreenEffects(SpriteBatch sb)
    {
        // Drawn in a fixed 1920×1080 screen space. The fade overlay alpha is 255 ×
        // _transitionAlpha. The flash alpha is min(1, timer / 0.18) × FlashScale, so a 0.09 s
        // timer gives 50% (alpha 127), and a 0.25 s guard-break flash stays fully opaque for its
        // first 0.07 s.
        if (_transitionAlpha <= 0f && _flashTimer <= 0f) return;
        var full = new Rectangle(0, 0, 1920, 1080);
        if (_transitionAlpha > 0f)
            sb.Draw(_white!, full, new Color((byte)6, (byte)4, (byte)12, (byte)(255 * _transitionAlpha)));
        if (_flashTimer > 0f && FlashScale > 0f)
        {
            float a = MathF.Min(1f, _flashTimer / 0.18f);
            sb.Draw(_white!, full, new Color(_flashColor.R, _flashColor.G, _flashColor.B,
                (byte)Math.Min(255, (int)(255 * a * FlashScale))));
        }
    }

    /// <summary>
    /// The pull ring is drawn with radius 0 once the player is dead or missing. Enemy halos use a
    /// radius of min((2.5 × radius + 20) × 0.72, 130), so a radius-20 enemy gets 50.4.
    /// </summary>
    private void DrawEmissive(SpriteBatch sb)
    {
        DrawPickups(sb);
        foreach (var s in Structures) s.DrawGlow(sb, _white!, _time);
        var pullCenter = Player != null ? Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f) : Vector2.Zero;
        float pullRadius = Player != null && !Player.IsDead ? BasePullRadius * Matter.PullRadiusScale : 0f;
        MatterSystem.Draw(sb, _lighting!.GlowTexture, _white!, pullCenter, pullRadius);
        var tex = _lighting.GlowTexture;
        foreach (var e in Enemies)
        {
            if (e.Dead || e.GlowIntensity <= 0.01f) continue;
            float r = Math.Min((e.Radius * 2.5f + 20f) * EmissiveRadiusScale, 130f);
            var c = new Color(e.GlowColor.R, e.GlowColor.G, e.GlowColor.B,
                              (byte)Math.Clamp((int)(255 * e.GlowIntensity * EmissiveHaloScale), 0, 255));
            sb.Draw(tex, e.GlowPosition, null, c, 0f, new Vector2(32, 32),
                    new Vector2(r / 32f, r / 32f), SpriteEffects.None, 0f);
        }
        for (int i = 0; i < Projectiles.Count; i++)
        {
            var p = Projectiles[i];
            if (p.Def.GlowIntensity <= 0.01f) continue;
            float r = p.Def.GlowRadius * EmissiveRadiusScale;
            var c = new Color(p.Def.Color.R, p.Def.Color.G, p.Def.Color.B,
                              (byte)Math.Clamp((int)(255 * p.Def.GlowIntensity * EmissiveHaloScale), 0, 255));
            sb.Draw(tex, p.Position, null, c, 0f, new Vector2(32, 32),
                    new Vector2(r / 32f, r / 32f), SpriteEffects.None, 0f);
        }
        float spawnY = _spawnPoint.Y;
        var exits = CurrentNode.Exits;
        // Two exits draw both portals only when the room has an upper route. Two exits without one
        // draw only the lower portal. UpdateLights and DrawDoors use the same three branches and
        // must stay in step with this one.
        bool threeExit = exits.Count == 2 && _hasUpperRoute;
        if (exits.Count == 1)
            DrawPortalGlow(sb, RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.SinglePortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), new Color(110, 60, 190));
        else if (threeExit)
        {
            DrawPortalGlow(sb, RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.UpperPortalSpring(Room.Right), PortalHalfWidth, PortalHeight), new Color(110, 60, 190));
            DrawPortalGlow(sb, RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), new Color(80, 170, 190));
        }
        else if (exits.Count == 2)
            DrawPortalGlow(sb, RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), new Color(80, 170, 190));
    }

    private void DrawPortalGlow(SpriteBatch sb, Vector2 center, Color tint)
    {
        sb.Draw(_lighting!.GlowTexture, center, null, new Color(tint.R, tint.G, tint.B, (byte)100), 0f, new Vector2(32, 32), new Vector2(1.7f, 2.0f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Lights are rebuilt from scratch every frame. The player's light has radius 125 and an
    /// intensity flickering 0.32 ± 0.035. Portal lights pulse between 0.24 and 0.34. The altar
    /// light stays until the offer is taken.
    /// </summary>
    private void UpdateLights()
    {
        Lights.Clear();
        if (!Player.IsDead)
        {
            var body = Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f);
            float flicker = PlayerLightIntensity + 0.035f * MathF.Sin(_time * 3.1f);
            Lights.AddLight(body, 125f, new Color(228, 218, 236), flicker);
        }
        float spawnY = _spawnPoint.Y;
        float pulse = 0.24f + 0.10f * Math.Abs(MathF.Sin(_time * 2.5f));
        var exits = CurrentNode.Exits;
        bool threeExit = exits.Count == 2 && _hasUpperRoute;
        if (exits.Count == 1)
            Lights.AddLight(RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.SinglePortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), 90f, new Color(110, 60, 190), pulse);
        else if (threeExit)
        {
            Lights.AddLight(RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.UpperPortalSpring(Room.Right), PortalHalfWidth, PortalHeight), 80f, new Color(110, 60, 190), pulse);
            Lights.AddLight(RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), 80f, new Color(80, 170, 190), pulse);
        }
        else if (exits.Count == 2)
            Lights.AddLight(RoomGeneratorV2.PortalLightCenter(RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight), 90f, new Color(80, 170, 190), pulse);
        if (CurrentNode.Type == RoomType.Sanctum && !_upgradeOffered)
            Lights.AddLight(RoomGenerator.SanctumAltar, 130f, new Color(240, 214, 120), 0.26f + 0.10f * MathF.Abs(MathF.Sin(_time * 3f)));
        foreach (var e in Enemies)
        {
            if (e.Dead || e.GlowIntensity <= 0.01f) continue;
            // Enemy light radius is min((3 × radius + 40) × 0.72, 190), and its strength is 0.48
            // of the enemy's glow intensity.
            Lights.AddLight(e.GlowPosition, Math.Min((e.Radius * 3f + 40f) * EmissiveRadiusScale, 190f), e.GlowColor,
                            e.GlowIntensity * EnemyLightScale);
        }
        for (int i = 0; i < Projectiles.Count; i++)
        {
            var p = Projectiles[i];
            if (p.Def.GlowIntensity <= 0.01f) continue;
            Lights.AddLight(p.Position, p.Def.GlowRadius * EmissiveRadiusScale, p.Def.Color,
                            p.Def.GlowIntensity * ProjectileLightScale);
        }
        foreach (var s in Structures)
        {
            if (!s.HasSolid) continue;
            // Larger structures get more lights: over 300 px gets 3 and over 160 px gets 2. A 20×5
            // cell structure is 240 px long, so it gets 2 lights of radius 124.8 at 1/3 and 2/3 of
            // its width, 40% down. Strength scales with the solid fraction, so crumbling
            // structures dim.
            float longSide = Math.Max(s.Columns, s.Rows) * CellRect;
            int n = longSide > 300f ? 3 : longSide > 160f ? 2 : 1;
            float radius = Math.Clamp(longSide * 0.52f, 60f, 125f);
            var tint = Materials.GlowColor(s.MainMaterial);
            float strength = (0.055f + 0.105f * Materials.Emissive(s.MainMaterial)) * s.SolidFraction;
            var b = s.Bounds;
            for (int i = 0; i < n; i++)
                Lights.AddLight(new Vector2(
                        b.Left + b.Width * (i + 1) / (n + 1),
                        b.Top + b.Height * 0.4f),
                    radius, tint, strength);
        }
        if (_liquidRegions != null && _liquidSim != null)
        {
            var grid = _liquidSim.Grid;
            foreach (var r in _liquidRegions)
            {
                float totalFill = 0f;
                for (int y = r.Y; y < r.Y + r.Height; y++)
                    for (int x = r.X; x < r.X + r.Width; x++)
                        totalFill += grid.FillAt(x, y);
                // A liquid region glows only when its summed fill reaches half its width in cells.
                // A region 10 cells wide needs a total of 5. Region coordinates are in cells and
                // are multiplied by 12 to place the light.
                if (totalFill < r.Width * 0.5f) continue;
                var centre = new Vector2((r.X + r.Width / 2f) * CellRect, (r.Y + r.Height / 2f) * CellRect);
                Lights.AddLight(centre, MathHelper.Clamp(r.Width * CellRect * 0.6f, 70f, 140f),
                    LiquidCatalog.Require(r.LiquidId).Visual.Body, 0.18f);
            }
        }
        // Lights outside the camera's world-space view rectangle are culled.
        float cullW = Camera.ViewportWidth / Camera.Zoom, cullH = Camera.ViewportHeight / Camera.Zoom;
        Lights.Cull(new Rectangle((int)(Camera.Position.X - cullW / 2f), (int)(Camera.Position.Y - cullH / 2f), (int)cullW, (int)cullH));
    }

    private void DrawDoors(SpriteBatch sb)
    {
        float spawnY = _spawnPoint.Y;
        var exits = CurrentNode.Exits;
        bool threeExit = exits.Count == 2 && _hasUpperRoute;
        if (exits.Count == 1)
        {
            DrawPortal(sb, RoomGeneratorV2.SinglePortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight, new Color(110, 60, 190));
        }
        else if (threeExit)
        {
            DrawPortal(sb, RoomGeneratorV2.UpperPortalSpring(Room.Right), PortalHalfWidth, PortalHeight, new Color(110, 60, 190));
            DrawPortal(sb, RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight, new Color(80, 170, 190));
        }
        else if (exits.Count == 2)
        {
            DrawPortal(sb, RoomGeneratorV2.LowerPortalSpring(Room.Right, spawnY), PortalHalfWidth, PortalHeight, new Color(80, 170, 190));
        }
    }

    private void DrawPortal(SpriteBatch sb, Vector2 spring, float halfW, float height, Color tint)
    {
        float active = 0.5f + 0.5f * MathF.Abs(MathF.Sin(_time * 2.5f));
        // The spring point is the centre of the arch's cap. The straight sides run height pixels
        // below it, so the glow centre sits (height − halfW) / 2 lower.
        var center = new Vector2(spring.X, spring.Y + (height - halfW) / 2f);
        sb.Draw(_lighting!.GlowTexture, center, null,
            new Color(tint.R, tint.G, tint.B, (byte)(30 + 26 * active)), 0f, new Vector2(16, 16),
            new Vector2(halfW * 3.4f / 32f, (height + halfW) * 1.25f / 32f), SpriteEffects.None, 0f);

        // Sample the outline: left side, semicircular cap, right side.
        float arcLen = 3.14159f * halfW;
        // The outline path runs up the left side, over the cap, and down the right side. Dividing
        // by ringSteps − 1 puts the first and last samples exactly on the two bottom ends.
        float totalPath = height * 2f + arcLen;
        int ringSteps = (int)(totalPath / PortalEdgeStep);
        for (int step = 0; step < ringSteps; step++)
        {
            float dist = totalPath * step / (ringSteps - 1);
            Vector2 basePt;
            if (dist <= height) basePt = new Vector2(spring.X - halfW, spring.Y + height - dist);
            else if (dist <= height + arcLen)
            {
                // t runs from π to 0, walking the cap from left to right. The sine is subtracted
                // because screen y grows downward.
                float t = 3.14159f * (1f - (dist - height) / arcLen);
                basePt = new Vector2(spring.X + MathF.Cos(t) * halfW, spring.Y - MathF.Sin(t) * halfW);
            }
            else basePt = new Vector2(spring.X + halfW, spring.Y + (dist - height - arcLen));

            float n1 = 0.5f + 0.5f * MathF.Sin(_time * (2.2f + 0.8f * (step % 4)) + step * 1.9f);
            // Sub-pixel jitter (float offset) so the outline cannot lock to the 12px cell grid.
            Vector2 pt = basePt + new Vector2(MathF.Sin(step * 12.9898f) * 2.6f, MathF.Cos(step * 78.233f) * 2.6f);
            // Each sample pulses at one of four rates with its own phase, so the outline shimmers
            // unevenly rather than blinking as one.
            var ringTint = Color.Lerp(tint, Color.White, 0.10f + 0.35f * n1);
            // The size is divided by 4 because the white texture is 4 px wide. A sample is 1.4–3
            // px across, and subtracting sz × 2 centres it on its point.
            float sz = (1.4f + 1.6f * n1) / 4f;
            sb.Draw(_white!, pt - new Vector2(sz * 2f, sz * 2f), null,
                new Color(ringTint.R, ringTint.G, ringTint.B, (byte)(85 + 115 * n1)),
                0f, Vector2.Zero, new Vector2(sz, sz), SpriteEffects.None, 0f);

            // Secondary independent drift (different phase rate + per-step offset) so neither
            // glow nor core moves as one rigid shape in the same direction.
            float n2 = 0.5f + 0.5f * MathF.Sin(_time * (1.8f + 0.7f * ((step + 2) % 4)) + step * 3.7f);
            Vector2 pt2 = basePt + new Vector2(MathF.Cos(step * 39.425f) * 3.4f, MathF.Sin(step * 87.13f) * 3.4f);
            float sz2 = (1.2f + 1.2f * n2) / 4f;
            sb.Draw(_white!, pt2 - new Vector2(sz2 * 2f, sz2 * 2f), null,
                new Color(tint.R, tint.G, tint.B, (byte)(50 + 80 * n2)), 0f, Vector2.Zero,
                new Vector2(sz2, sz2), SpriteEffects.None, 0f);
        }

        // Dark interior speckle, kept inside the portal shape.
        float innerLeft = spring.X - halfW * 0.95f, innerRight = spring.X + halfW * 0.95f;
        // The interior is split into 2 px cells, each jittered by the fractional part of a scaled
        // sine of its index. The jitter is fixed per cell, and only cells inside a slightly
        // narrower portal shape are drawn.
        float innerTop = spring.Y - halfW * 0.90f, innerBottom = spring.Y + height * 0.98f;
        int colsN = (int)MathF.Ceiling((innerRight - innerLeft) / 2f);
        int rowsN = (int)MathF.Ceiling((innerBottom - innerTop) / 2f);
        for (int r = 0; r < rowsN; r++)
        {
            for (int c = 0; c < colsN; c++)
            {
                int seed = r * colsN + c;
                float jx = MathF.Abs(MathF.Sin(seed * 12.9898f + 3.1f) * 43758.547f);
                float jy = MathF.Abs(MathF.Sin(seed * 78.233f + 1.7f) * 43758.547f);
                var cell = new Vector2(innerLeft + (c + (jx - MathF.Floor(jx))) * 2f, innerTop + (r + (jy - MathF.Floor(jy))) * 2f);
                if (!RoomGeneratorV2.InPortal(cell, spring, halfW * 0.88f, height)) continue;
                float tw = MathF.Abs(MathF.Sin(_time * (1.2f + 0.3f * seed) + seed));
                var sdrift = cell + new Vector2(MathF.Sin(_time * 0.4f + seed) * 1.6f, MathF.Cos(_time * 0.33f + seed * 2f) * 1.6f);
                float dsz = (2.4f + 0.8f * tw) / 4f;
                sb.Draw(_white!, sdrift - new Vector2(dsz * 2f, dsz * 2f), null,
                    new Color((byte)0, (byte)0, (byte)0, (byte)(80 + 75 * tw)), 0f, Vector2.Zero, new Vector2(dsz, dsz), SpriteEffects.None, 0f);
            }
        }

        // Rare wandering motes inside the opening.
        for (int s = 0; s < 6; s++)
        {
            // Six faint motes circle the glow centre on an ellipse, each at its own speed and
            // twinkle.
            float phase = _time * (0.2f + 0.08f * s) + s * 2.399f;
            var pt = center + new Vector2(MathF.Cos(phase) * halfW * 1.5f, MathF.Sin(phase) * (height + halfW) * 0.62f);
            float tw = MathF.Abs(MathF.Sin(_time * (1.4f + 0.3f * s) + s));
            sb.Draw(_white!, pt - new Vector2(1, 1), null,
                new Color(tint.R, tint.G, tint.B, (byte)(15 + 90 * tw)), 0f, Vector2.Zero, new Vector2(0.5f, 0.5f), SpriteEffects.None, 0f);
        }
    }

    private void DrawSanctumPrompt(SpriteBatch sb)
    {
        // The glow shows only while the altar can still be used. The prompt appears within the
        // same 100 px that Update checks for the interact press, centred 52 px above the altar.
        if (CurrentNode.Type != RoomType.Sanctum || _upgradeOffered) return;
        var at = RoomGenerator.SanctumAltar;
        float glow = 0.5f + 0.5f * MathF.Abs(MathF.Sin(_time * 3f));
        var c = new Color((byte)240, (byte)214, (byte)120, (byte)(50f + 80f * glow));
        sb.Draw(_lighting!.GlowTexture, at, null, c, 0f, new Vector2(32, 32), new Vector2(2.5f, 2.5f), SpriteEffects.None, 0f);
        if (Vector2.Distance(Player.Position, at) < 100f)
        {
            string ask = UseGamepad ? "Y commune" : "E commune";
            sb.DrawString(_font!, ask, new Vector2(at.X - _font!.MeasureString(ask).X / 2f, at.Y - 52f),
                          new Color(255, 235, 170));
        }
    }

    private void DrawProtectParticles(SpriteBatch sb)
    {
        // Dark motes seeping out along the blade — enough to register as guard
        // feedback without reading as an energy bar.
        float extent = MathHelper.Clamp(Player.GuardMeter / 100f, 0f, 1f) * ReforgeRadius;
        // Shows the guard meter as motes: the meter over 100 times 96 gives the mote count. A
        // meter of 50 gives 48 full motes. At 50.5 the extent is 48.48, giving 48 full motes plus
        // one at 48% alpha before the loop breaks.
        for (int i = 0; i < 96; i++)
        {
            float reached = MathHelper.Clamp(extent - i, 0f, 1f);
            if (reached <= 0f) break;
            float seed = (i * 0.618034f % 1f - 0.5f) * 2.6f;
            float angle = _time * 2.3f + i * 2.39996f;
            float drift = MathF.Sin(i * 7.13f) * 3f;
            var anchor = Player.FootAnchor;
            var pos = anchor + new Vector2(
                Player.Facing * (8f + MathF.Cos(seed) * 16f + drift + MathF.Sin(angle) * 1.2f),
                -18f + MathF.Sin(seed) * 17f + MathF.Cos(angle) * 1.5f);
            int size = i % 3 == 0 ? 3 : 2;
            var color = i % 4 == 0 ? new Color(47, 35, 61, 210) : new Color(17, 13, 24, 235);
            sb.Draw(_white!, new Rectangle((int)MathF.Round(pos.X) - size / 2, (int)MathF.Round(pos.Y) - size / 2, size, size), color * reached);
        }
    }

    private void DrawCollisionDebug(SpriteBatch sb)
    {
        // Each overlay is drawn only when its flag is set in CollisionCategories. Blade boxes turn
        // bright red on the animation frame they belong to, and enemy hurt regions turn white once
        // the current swing has hit them.
        bool Visible(CollisionCategory category) => (CollisionCategories & category) != 0;
        var p = Player;
        if (Visible(CollisionCategory.PlayerBody))
            CollisionDebug.DrawRect(sb, _white!, p.ColliderWorld, Color.Lime, 1);
        if (Visible(CollisionCategory.PlayerHurtbox)) CollisionDebug.DrawRect(sb, _white!, p.Hurtbox, Color.Yellow, 1);
        if (Visible(CollisionCategory.FootProbes))
            for (int i = 0; i < 3; i++)
                CollisionDebug.DrawRect(sb, _white!, p.FootProbe(i), Color.White, 1);
        if (Visible(CollisionCategory.Guard)) CollisionDebug.DrawRect(sb, _white!, p.GuardRegion, Color.CornflowerBlue, 1);
        if (Visible(CollisionCategory.OpaqueBounds)) CollisionDebug.DrawRect(sb, _white!, p.OpaqueBoundsWorld, Color.Magenta, 1);
        if (Visible(CollisionCategory.PlayerAttack) && p.CurrentAttack?.AreaRadius > 0f)
            CollisionDebug.DrawCircle(sb, _white!, p.Position + new Vector2(0f, -48f),
                p.CurrentAttack.AreaRadius * (1f + 0.35f * Upgrades.StackCount("gravity")), p.AttackPhase == AttackPhase.Active ? Color.Red : Color.DarkRed, 28);
        if (Visible(CollisionCategory.PlayerAttack) && p.CurrentAttack != null)
            for (int blade = 0; blade < p.CurrentAttack.Blades.Count; blade++)
            {
                var authored = p.CurrentAttack.Blades[blade];
                for (int segment = 0; segment < 3; segment++)
                    CollisionDebug.DrawRect(sb, _white!, p.AttackBox(authored.Box(segment)),
                        authored.Frame == p.AnimationFrame ? Color.Red : new Color(150, 80, 80, 100), 1);
            }
        foreach (var enemy in Enemies)
        {
            if (enemy.Dead) continue;
            if (Visible(CollisionCategory.EnemyBody)) CollisionDebug.DrawRect(sb, _white!, enemy.BodyCollider, Color.Teal, 1);
            if (Visible(CollisionCategory.EnemyHurtbox))
                for (int region = 0; region < enemy.HurtRegionCount; region++)
                    CollisionDebug.DrawShape(sb, _white!, enemy.HurtRegion(region), p.SwingHits.HasHit(enemy) ? Color.White : Color.Orange);
            if (Visible(CollisionCategory.EnemyAttack))
            {
                CollisionDebug.DrawShape(sb, _white!, enemy.AttackRegion, Color.OrangeRed);
                CollisionDebug.DrawShape(sb, _white!, enemy.ContactRegion, Color.Pink);
            }
        }
        if (Visible(CollisionCategory.Projectile))
            for (int i = 0; i < Projectiles.Count; i++)
                CollisionDebug.DrawCircle(sb, _white!, Projectiles[i].Position, Projectiles[i].Def.Radius, Color.Cyan, 28);
        foreach (var s in Structures)
        {
            if (Visible(CollisionCategory.Terrain))
                foreach (var rect in s.CollisionRuns)
                    CollisionDebug.DrawRect(sb, _white!, rect, new Color(130, 170, 200, 180), 1);
            if (Visible(CollisionCategory.Surfaces))
                foreach (var surface in s.WalkableSurfaces)
                    CollisionDebug.DrawRect(sb, _white!, new Rectangle(surface.X0, surface.Y, surface.X1 - surface.X0, 1), Color.Aquamarine, 1);
        }
    }

    public void Dispose()
    {
        // Running Dispose more than once does nothing. Player events are unsubscribed first, and
        // ClearRoomContents disposes every structure before the renderers and white texture are
        // released.
        if (_disposed) return;
        _disposed = true;
        if (Player != null)
        {
            Player.HitResolved -= OnPlayerHitResolved;
            Player.PickupProtectionTriggered -= OnPickupProtection;
        }
        ClearRoomContents();
        ParticleRenderer?.Dispose();
        _lighting?.Dispose();
        _background.Dispose();
        _white?.Dispose();
    }

    // ---- liquids ----

    private LiquidSimulator? _liquidSim;
    private LiquidRenderer? _liquidRenderer;
    private LiquidVfxSystem? _liquidVfx;
    private List<LiquidRegionData>? _liquidRegions;
    private const float LiquidDipDuration = 1.2f;

    public LiquidSimulator? Liquids => _liquidSim;

    /// <summary>
    /// With no spec, an empty grid covering the room is made, rounding up: a 1000×600 room becomes
    /// 84×50 cells. Solids are taken from the current structures, each region is filled with its
    /// liquid, and broken cells are then hooked to liquid updates.
    /// </summary>
    public void SetupLiquidsForRoom(LiquidRoomSpec? spec)
    {
        var roomSpec = spec ?? new LiquidRoomSpec
        {
            Columns = Math.Max(1, (int)Math.Ceiling(Room.Width / (float)CellRect)),
            Rows = Math.Max(1, (int)Math.Ceiling(Room.Height / (float)CellRect))
        };
        var grid = new LiquidGrid(Math.Max(1, roomSpec.Columns), Math.Max(1, roomSpec.Rows));
        grid.InitializeSolids(SolidAtCell);
        foreach (var region in roomSpec.Regions)
            grid.ApplyRegion(region, LiquidCatalog.Require(region.LiquidId).Kind);
        _liquidSim = new LiquidSimulator(grid, roomSpec);
        _liquidRenderer = new LiquidRenderer(grid);
        _liquidVfx = new LiquidVfxSystem(_liquidSim, Particles);
        _liquidRegions = new List<LiquidRegionData>(roomSpec.Regions);
        HookLiquidTerrain();
    }

    private void UpdateLiquids(float dt)
    {
        _liquidSim?.Update(dt);
    }

    private void UpdateLiquidVfx(float dt)
    {
        _liquidVfx?.Update(dt);
    }

    /// <summary>
    /// With no simulation, the player's liquid state is reset. In harmful liquid the player gets a
    /// 1.2 s poison at 80% of the liquid's damage, reapplied every frame while inside. Water
    /// removes burning. Enemies affected by currents are pushed by the sampled force times their
    /// own per-liquid scale.
    /// </summary>
    private void UpdateLiquidInteractions(float dt)
    {
        if (_liquidSim == null)
        {
            Player.Liquid = LiquidEnvironment.None;
            return;
        }
        var penv = _liquidSim.SampleBody(Player.ColliderWorld, true);
        Player.Liquid = penv;
        if (!Player.IsDead && penv.InLiquid)
        {
            if (penv.DamagePerSecond > 0f)
                Player.Effects.Apply(StatusEffect.Poison, LiquidDipDuration, penv.DamagePerSecond * 0.8f);
            else if (penv.Kind == (int)LiquidKind.Water)
                Player.Effects.Remove(StatusEffect.Burn);
        }
        for (int i = 0; i < Enemies.Count; i++)
        {
            var e = Enemies[i];
            if (e.Dead || !e.AffectedByLiquidCurrents()) continue;
            var env = _liquidSim.SampleBody(e.Hitbox, false);
            if (env.CurrentForce == Vector2.Zero) continue;
            e.ApplyLiquidForce(env.CurrentForce * e.LiquidCurrentScale((LiquidKind)env.Kind), dt);
        }
    }

    private void HookLiquidTerrain()
    {
        // Only needed while a simulation exists. SetupLiquidsForRoom calls it after creating one.
        if (_liquidSim == null) return;
        foreach (var s in Structures)
            s.CellBroken += OnCellBrokenLiquid;
    }

    private void OnCellBrokenLiquid(Rectangle rect, Color color, Material material)
    {
        LiquidTerrainChanged(rect);
    }

    /// <summary>
    /// Finds the cells whose centres (c × 12 + 6) lie inside each rectangle. For Left 24 and Right
    /// 48, c0 = ceil(18 / 12) = 2 and c1 = ceil(42 / 12) − 1 = 3, giving cells 2 and 3. Only cells
    /// whose solidity now differs from the grid are opened or closed.
    /// </summary>
    private void LiquidTerrainChanged(IReadOnlyList<Rectangle> rects)
    {
        if (_liquidSim == null || rects.Count == 0) return;
        var grid = _liquidSim.Grid;
        foreach (var rect in rects)
        {
            int c0 = Math.Max(0, (int)Math.Ceiling((rect.Left - 6f) / CellRect));
            int c1 = Math.Min(grid.Columns - 1, (int)Math.Ceiling((rect.Right - 6f) / CellRect) - 1);
            int r0 = Math.Max(0, (int)Math.Ceiling((rect.Top - 6f) / CellRect));
            int r1 = Math.Min(grid.Rows - 1, (int)Math.Ceiling((rect.Bottom - 6f) / CellRect) - 1);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    bool solidNow = SolidAtCell(c, r);
                    bool wasSolid = grid.IsSolid(c, r);
                    if (solidNow == wasSolid) continue;
                    if (solidNow) _liquidSim.OnTerrainClosed(c, r, c, r);
                    else _liquidSim.OnTerrainOpened(c, r, c, r);
                }
        }
    }

    private void LiquidTerrainChanged(Rectangle rect) => LiquidTerrainChanged(new[] { rect });

    private bool SolidAtCell(int c, int r)
        => IsCellSolidIn(Structures, c, r);

    /// <summary>
    /// A cell counts as solid if any structure is solid at the cell's centre pixel.
    /// </summary>
    public static bool IsCellSolidIn(IReadOnlyList<ParticleStructure> structures, int c, int r)
    {
        float wx = c * CellRect + CellRect * 0.5f;
        float wy = r * CellRect + CellRect * 0.5f;
        foreach (var s in structures)
        {
            if (s.Bounds.Contains((int)wx, (int)wy) && s.IsSolidAtWorld(wx, wy))
                return true;
        }
        return false;
    }

    // ---- Pickups & rewards ----

    public List<Pickup> Pickups { get; } = new List<Pickup>(64);
    /// <summary>
    /// The same list object as Pickups, not a copy.
    /// </summary>
    public List<Pickup> Orbs => Pickups; // compatibility for the few systems that still speak in orbs
    private List<RewardZone> _pickupZones = new();
    public IReadOnlyList<RewardZone> PickupZones => _pickupZones;
    /// <summary>
    /// Collected, expired and cleared pickups are recycled here, up to 128 kept for reuse.
    /// </summary>
    private readonly Stack<Pickup> _pickupPool = new(64);
    /// <summary>
    /// Reseeded from the room seed on each room setup, so drops and reward rolls repeat for a given
    /// room seed.
    /// </summary>
    private System.Random _pickupRng = new(0);
    private bool _encounterRewardPending;
    /// <summary>
    /// A small destructible structure under an optional-branch zone. When it drops below 65% solid,
    /// UpdatePickups spawns a secret material fragment once.
    /// </summary>
    private ParticleStructure? _resourceCache;
    private Vector2 _cachePosition;
    private float _pickupAudioCooldown;

    private void SetupRoomPickups(RoomBuildResult room, int seed)
    {
        _pickupZones = room.RewardZones;
        _pickupRng = new System.Random(RoomPickups.Seed(seed) ^ 0x193ACE);
        // A post-combat reward is armed only for rooms that start with enemies, are not boss
        // rooms, and are arenas or Combat or Challenge nodes.
        bool combatReward = Enemies.Count > 0 && CurrentNode.Type != RoomType.Boss && (room.Archetype == "Arena"
            || CurrentNode.Type == RoomType.Combat || CurrentNode.Type == RoomType.Challenge);
        _encounterRewardPending = combatReward;
        foreach (var spawn in RoomPickups.Generate(room, CurrentNode, seed))
            AddPickup(spawn.Type, spawn.Position, spawn.Value, spawn.Zone, spawn.Material);
        // 18% of non-Sanctum rooms get a cache: the first optional-branch zone with a destructible
        // structure of at most 4 rows and 16 columns solid 25 px below it.
        if (_pickupRng.NextDouble() < .18 && CurrentNode.Type != RoomType.Sanctum)
            foreach (var zone in _pickupZones)
            {
                if (zone.Kind != RewardZoneKind.OptionalBranchReward) continue;
                for (int i = 0; i < Structures.Count; ++i)
                {
                    var s = Structures[i];
                    if (!s.Indestructible && s.Rows <= 4 && s.Columns <= 16 &&
                        s.IsSolidAtWorld(zone.Position.X, zone.Position.Y + 25f))
                    { _resourceCache = s; _cachePosition = zone.Position; break; }
                }
                if (_resourceCache != null) break;
            }
    }

    private void AddPickup(PickupType type, Vector2 position, int value = 0,
                           RewardZoneKind zone = RewardZoneKind.MainPathReward,
                           MaterialFragmentKind material = MaterialFragmentKind.Spirit)
    {
        // Reset reinitialises every field, so a pooled pickup carries nothing over from its last
        // use.
        var p = _pickupPool.Count > 0 ? _pickupPool.Pop() : new Pickup(type, position, default, 0);
        p.Reset(type, position, default, value, zone, -1f, material);
        Pickups.Add(p);
    }

    public bool SpawnReward(PickupType type, Vector2 near, int value = 0,
        RewardZoneKind kind = RewardZoneKind.PostCombatReward,
        MaterialFragmentKind material = MaterialFragmentKind.Spirit)
    {
        // Picks the reward zone nearest to near that is a safe landing and has no pickup within 28
        // px (784 = 28²). It returns false without spawning when no zone qualifies.
        Vector2 best = default; float bestSq = float.MaxValue;
        foreach (var zone in _pickupZones)
        {
            float q = Vector2.DistanceSquared(near, zone.Position);
            if (q >= bestSq || !RoomPickups.SafeLanding(zone.Position, Room, Structures)) continue;
            bool duplicate = false;
            foreach (var pickup in Pickups)
                if (Vector2.DistanceSquared(pickup.Position, zone.Position) < 784f)
                { duplicate = true; break; }
            if (!duplicate) { best = zone.Position; bestSq = q; }
        }
        if (bestSq == float.MaxValue) return false;
        AddPickup(type, best, value, kind, material);
        return true;
    }

    private void ClearRoomPickups()
    {
        // Pickups are recycled into the pool up to its 128 cap. Clearing _pickupZones empties the
        // list taken from the last room result.
        foreach (var p in Pickups) if (_pickupPool.Count < 128) _pickupPool.Push(p);
        Pickups.Clear();
        _pickupZones.Clear();
        _resourceCache = null;
        _encounterRewardPending = false;
        _pickupAudioCooldown = 0f;
    }

    private void UpdatePickups(float dt)
    {
        if (Player.IsDead) return;
        _pickupAudioCooldown = Math.Max(0f, _pickupAudioCooldown - dt);
        // The cache pays out once, with a random one of six fragment kinds, then is forgotten.
        if (_resourceCache != null && _resourceCache.SolidFraction < 0.65f)
        {
            SpawnReward(PickupType.MaterialFragment, _cachePosition, material: (MaterialFragmentKind)_pickupRng.Next(6), kind: RewardZoneKind.SecretReward);
            _resourceCache = null;
        }
        // When the room's enemies are all gone, the reward spawns near a point 220 px from the
        // right edge: a soul shard of value 2, a recovery pickup 90 px further left, and an 8%
        // chance of a soul core 160 px left. Each lands in its nearest free zone.
        if (_encounterRewardPending && Enemies.Count == 0)
        {
            _encounterRewardPending = false;
            var endZone = new Vector2(Room.Right - 220f, SpawnPoint.Y - 24f);
            SpawnReward(PickupType.SoulShard, endZone, 2);
            SpawnReward(RecoveryReward(), endZone - new Vector2(90f, 0f));
            if (_pickupRng.NextDouble() < 0.08) SpawnReward(PickupType.SoulCore, endZone - new Vector2(160f, 0f));
        }
        var playerPos = Player.Position + new Vector2(0, -Reaper.BodyHeight / 2f);
        // Iterates backwards because entries are removed. Collected pickups apply their effect and
        // count toward orbs if they are essence types. Expired ones are removed silently.
        for (int i = Pickups.Count - 1; i >= 0; i--)
        {
            var pickup = Pickups[i];
            pickup.Update(dt, playerPos, Player.Buffs.MagnetScale, Structures, Room);
            if (!pickup.Collected && !pickup.Expired) continue;
            if (pickup.Collected)
            {
                pickup.Apply(Player, Run.Resources);
                if (pickup.Type is PickupType.EssenceWisp or PickupType.SoulShard or PickupType.SoulCore)
                    OrbsCollected += pickup.Value;
                bool major = pickup.Rarity >= PickupRarity.Rare;
                // Pickup sounds are limited to one per 0.075 s, except rare or better pickups,
                // which always sound.
                if (_pickupAudioCooldown <= 0f || major)
                {
                    SfxAt(pickup.Zone == RewardZoneKind.SecretReward ? "secret_reward_pickup" : pickup.Definition.AudioEvent, pickup.Position);
                    _pickupAudioCooldown = 0.075f;
                }
                Particles.SpawnBurst(playerPos, major ? 16 : pickup.Type == PickupType.EssenceWisp ? 3 : 6,
                    pickup.Tint, 25f, major ? 180 : 100, 1f, major ? 4 : 2, 0.12f, 0.4f, 0);
            }
            Pickups.RemoveAt(i);
            if (_pickupPool.Count < 128) _pickupPool.Push(pickup);
        }
    }

    private PickupType RecoveryReward()
    {
        // Below a quarter of max health the life-fragment chance rises from 8% to 16%. Otherwise,
        // with 3 or more essence there is a 35% shard chance, and that roll is drawn only when
        // essence is at least 3.
        double health = Player.Hp < Player.MaxHp * 0.25f ? 0.16 : 0.08;
        if (_pickupRng.NextDouble() < health) return PickupType.LifeFragment;
        return Player.Essence >= 3 && _pickupRng.NextDouble() >= 0.65
            ? PickupType.SoulShard : PickupType.EssenceWisp;
    }

    private void DropEnemyReward(IEnemy enemy)
    {
        // Essence drops grow 50% per harvest stack. A 10-essence enemy with 2 stacks drops
        // round(10 × 2) = 20.
        int value = (int)MathF.Round(enemy.EssenceValue * (1 + 0.5f * Upgrades.StackCount("harvest")));
        bool boss = Run.NodeCount > 0 && CurrentNode.Type == RoomType.Boss &&
                    enemy is Colossus or HollowChoir or Wraith;
        // A boss killed in a boss room credits its essence plus a soul core's value straight to
        // the player, with no pickup.
        if (boss) { Player.Essence += value + PickupDefinitions.Get(PickupType.SoulCore).Value; OrbsCollected += value + PickupDefinitions.Get(PickupType.SoulCore).Value; SfxAt("soul_core_pickup", enemy.Position); return; }
        // Otherwise there is a 40% chance of a shard, or else a wisp. Major enemies have a 45%
        // chance of a bonus (65% surge, 35% death ward), and other enemies a 7% chance of a
        // recovery pickup.
        SpawnReward(_pickupRng.NextDouble() < 0.4 ? PickupType.SoulShard : PickupType.EssenceWisp,
                    enemy.Position, value);
        bool major = enemy is Colossus or HollowChoir or Wraith || enemy is SludgeEnemy { Size: SludgeEnemy.SizeClass.Giant };
        if (major && _pickupRng.NextDouble() < 0.45)
            SpawnReward(_pickupRng.NextDouble() < 0.65 ? PickupType.SoulSurge : PickupType.DeathWard, enemy.Position);
        else if (_pickupRng.NextDouble() < 0.07) SpawnReward(RecoveryReward(), enemy.Position);
    }

    private void OnPickupProtection(bool ward, float absorbed)
    {
        // Ward is true when a death ward broke, and false for a shield hit. Each case gets its own
        // sound, burst size and colour.
        var at = Player.Hurtbox.Center.ToVector2(); SfxAt(ward ? "death_ward_break" : "spirit_shield_hit", at);
        Particles.SpawnBurst(at, ward ? 20 : 7, ward ? new Color(240, 215, 170) : new Color(110, 235, 215), 60, 240, 2, 4, .15f, .4f, 0);
    }

    private void DrawPickups(SpriteBatch sb)
    {
        // Pickups are drawn only within the view's half-extent plus 40 px of the camera. Rings
        // mark the cache and the player's active ward and shield.
        float hw = Camera.ViewportWidth / (2 * Camera.Zoom) + 40, hh = Camera.ViewportHeight / (2 * Camera.Zoom) + 40;
        foreach (var pickup in Pickups)
            if (MathF.Abs(pickup.Position.X - Camera.Position.X) < hw && MathF.Abs(pickup.Position.Y - Camera.Position.Y) < hh)
                pickup.Draw(sb, _white!, _lighting!.GlowTexture);
        if (_resourceCache != null)
            CollisionDebug.DrawCircle(sb, _white!, _cachePosition, 8f, new Color(130, 235, 210) * .65f, 28);
        if (!Player.IsDead && Player.Buffs.Has(BuffType.DeathWard))
            CollisionDebug.DrawCircle(sb, _white!, Player.Hurtbox.Center.ToVector2(), 27f, new Color(240, 215, 170) * .65f, 28);
        if (!Player.IsDead && Player.Buffs.Shield > 0f)
            CollisionDebug.DrawCircle(sb, _white!, Player.Hurtbox.Center.ToVector2(), 23f, new Color(110, 235, 215) * .55f, 28);
    }

    // ---- deliberate save points ----

    private Func<int, CreatorStageSpec>? _creatorStageLoader;
    /// <summary>
    /// Room and menu state that CaptureState and RestoreFromSave read and write. The transition
    /// fields drive the fade in Update.
    /// </summary>
    private bool _upgradeOffered;
    private SoulUpgrade[]? _offer;
    private int _offerIndex;
    private bool _upgrading; // an upgrade offer is on screen — the world holds
    private int _nodeId;
    private bool _hasUpperRoute;
    private float _transitionAlpha;
    private bool _fadingOut;
    private int _pendingRoom;
    private float _deathTimer;
    private float _flashTimer;
    private float _lastStructureSfx;
    private float _lastStructureHitSfx;
    private float _lastMatterAbsorbSfx;
    /// <summary>
    /// Starting at -99 keeps HUD pulses keyed on these times idle until the first spend or deny.
    /// </summary>
    private float _matterDenyAt = -99f;
    private float _matterSpendAt = -99f;
    private Material _imbuedMaterial = Material.Spirit;
    private int _grownPlatformSeed = 1;

    /// <summary>
    /// Structures are saved by list index and restored by index, so this relies on EnterRoom
    /// rebuilding the same room in the same order from the node seed. Only live, known enemies and
    /// uncollected, unexpired pickups are kept.
    /// </summary>
    public Saves.RunSaveData CaptureState()
    {
        var data = new Saves.RunSaveData
        {
            SavedAtUtc = DateTime.UtcNow,
            Seed = _run.Seed,
            NodeId = _nodeId,
            VisitedNodes = new List<int>(_visited),
            MatterAmount = Matter.Amount,
            OfferIndex = _offerIndex,
            Upgrading = _upgrading,
            UpgradeOffered = _upgradeOffered,
            Stats = Saves.RunStatsData.From(_run.Stats),
            Resources = new Saves.RunResourcesData
            {
                DeathMarks = _run.Resources.DeathMarks,
                ReaperSigils = _run.Resources.ReaperSigils,
                MemoryFragments = _run.Resources.MemoryFragments,
                Materials = new[]
                {
                    _run.Resources.MaterialCount(MaterialFragmentKind.Ember),
                    _run.Resources.MaterialCount(MaterialFragmentKind.Frost),
                    _run.Resources.MaterialCount(MaterialFragmentKind.Toxic),
                    _run.Resources.MaterialCount(MaterialFragmentKind.Electric),
                    _run.Resources.MaterialCount(MaterialFragmentKind.Spirit),
                    _run.Resources.MaterialCount(MaterialFragmentKind.Void),
                },
            },
            Upgrades = Upgrades.Capture().Select(kv => new Saves.UpgradeStackData { Id = kv.Key, Count = kv.Value }).ToList(),
        };
        var p = Player;
        data.Player = new Saves.PlayerSaveData
        {
            X = p.Position.X,
            Y = p.Position.Y,
            Facing = p.Facing,
            Hp = p.Hp,
            MaxHp = p.MaxHp,
            Essence = p.Essence,
            BaseDamage = p.BaseDamage,
            StructureDamageMultiplier = p.StructureDamageMultiplier,
            DashCooldownScale = p.DashCooldownScale,
            ContactDamageScale = p.ContactDamageScale,
            Shield = p.Buffs.Shield,
            Buffs = p.Buffs.Capture(),
            Effects = p.Effects.Capture(),
        };
        data.Room = new Saves.RoomSaveData
        {
            Structures = Structures.Select(x => x.CaptureCells()).ToList(),
            Enemies = Enemies.Where(e => !e.Dead).Select(CaptureEnemy).Where(e => e != null).ToList()!,
            Pickups = Pickups.Where(x => !x.Collected && !x.Expired).Select(x => new Saves.PickupSaveData
            { Type = (byte)x.Type, X = x.Position.X, Y = x.Position.Y, Value = x.Value,
              Zone = (byte)x.Zone, Material = (byte)x.Material }).ToList(),
        };
        // Persist an offer still on screen so a quit mid-choice doesn't reshuffle
        // it — the player picks the same pair back up.
        if (_offer != null)
            data.OfferIds = _offer.Select(u => u.Id).ToList();
        return data;
    }

    /// <summary>
    /// Type codes 0–7 must match the switch in SpawnEnemy. Colossus saves per-part health instead
    /// of a single value, and unknown types return null and are filtered out.
    /// </summary>
    private static Saves.EnemySaveData? CaptureEnemy(IEnemy e)
    {
        var data = new Saves.EnemySaveData { X = e.Position.X, Y = e.Position.Y, Effects = e.Effects.Capture() };
        switch (e)
        {
            case SludgeEnemy sludge: data.Type = 0; data.Hp = sludge.Hp; data.SizeClass = (byte)sludge.Size; break;
            case Shooter shooter: data.Type = 1; data.Hp = shooter.Hp; break;
            case Spreader spreader: data.Type = 2; data.Hp = spreader.Hp; break;
            case Bomber bomber: data.Type = 3; data.Hp = bomber.Hp; break;
            case Mimic mimic: data.Type = 4; data.Hp = mimic.Hp; break;
            case Wraith wraith: data.Type = 5; data.Hp = wraith.Health; data.Scale = wraith.Scale; break;
            case HollowChoir choir: data.Type = 6; data.Hp = choir.Health; data.Scale = choir.Scale; break;
            case Colossus colossus: data.Type = 7; data.Scale = colossus.Scale; data.Parts = colossus.CapturePartHealth(); break;
            default: return null;
        }
        return data;
    }
    public void RestoreFromSave(Saves.RunSaveData data)
    {
        // Rebuilds from the seed: regenerate the run graph, reset run state, restore visited
        // nodes, then re-enter the saved room, which rebuilds its structures, enemies and pickups
        // before the saved data overwrites them.
        _run.NewRun(data.Seed);
        _creatorStageLoader = null;
        ResetRunState();
        _visited.Clear();
        foreach (int node in data.VisitedNodes) _visited.Add(node);
        if (!_visited.Contains(data.NodeId)) _visited.Add(data.NodeId);
        EnterRoom(data.NodeId);
        // The saved cell states are applied by index. Extra structures on either side are left as
        // generated.
        for (int i = 0; i < Structures.Count && i < data.Room.Structures.Count; i++)
            Structures[i].ApplyCells(data.Room.Structures[i]);

        Enemies.Clear();
        foreach (var saved in data.Room.Enemies)
        {
            var enemy = SpawnEnemy(saved);
            if (enemy != null) Enemies.Add(enemy);
        }
        // With no saved enemies the encounter is treated as done, so no post-combat reward is
        // granted again.
        if (Enemies.Count == 0) _encounterRewardPending = false;
        foreach (var old in Pickups) if (_pickupPool.Count < 128) _pickupPool.Push(old);
        Pickups.Clear();
        foreach (var pickup in data.Room.Pickups)
            AddPickup((PickupType)pickup.Type, new Vector2(pickup.X, pickup.Y), pickup.Value,
                      (RewardZoneKind)pickup.Zone, (MaterialFragmentKind)pickup.Material);

        // Upgrades are re-applied one stack at a time before the player's saved stats are written.
        // Stats that upgrades change then end up with the saved values.
        Upgrades.Reset();
        foreach (var upgrade in data.Upgrades)
            for (int i = 0; i < upgrade.Count; i++) ApplyUpgradeById(upgrade.Id);

        var p = Player;
        p.RestorePose(new Vector2(data.Player.X, data.Player.Y), data.Player.Facing);
        p.BaseDamage = data.Player.BaseDamage;
        p.StructureDamageMultiplier = data.Player.StructureDamageMultiplier;
        p.DashCooldownScale = data.Player.DashCooldownScale;
        p.ContactDamageScale = data.Player.ContactDamageScale;
        p.RestoreVitals(data.Player.Hp, data.Player.MaxHp);
        p.Essence = data.Player.Essence;
        p.Buffs.Restore(data.Player.Shield, data.Player.Buffs);
        p.Effects.Restore(data.Player.Effects);
        Matter.SetAmount(data.MatterAmount);
        _run.Resources.Restore(data.Resources.DeathMarks, data.Resources.ReaperSigils,
                               data.Resources.MemoryFragments, data.Resources.Materials);
        data.Stats.ApplyTo(_run.Stats);
        EnemiesKilled = data.Stats.EnemiesKilled;
        OrbsCollected = data.Stats.OrbsCollected;
        DamageDealt = data.Stats.DamageDealt;
        ParticlesDestroyed = data.Stats.ParticlesDestroyed;
        _upgradeOffered = data.UpgradeOffered;
        _offerIndex = 0;
        _upgrading = false;
        _offer = null;
        // An offer is restored only if the save was taken mid-choice. Ids not found in the
        // database are dropped, and the index is clamped to the surviving entries.
        if (data.Upgrading && data.OfferIds.Count > 0)
        {
            var restored = new List<SoulUpgrade>(data.OfferIds.Count);
            foreach (var id in data.OfferIds)
                foreach (var u in SoulUpgradeDatabase.All)
                    if (u.Id == id) { restored.Add(u); break; }
            if (restored.Count > 0)
            {
                _offer = restored.ToArray();
                _offerIndex = Math.Clamp(data.OfferIndex, 0, _offer.Length - 1);
                _upgrading = true;
            }
        }
    }
    /// <summary>
    /// Unknown ids are ignored. A known id records one stack and applies its effect once.
    /// </summary>
    private void ApplyUpgradeById(string id)
    {
        foreach (var upgrade in SoulUpgradeDatabase.All)
            if (upgrade.Id == id) { Upgrades.Add(id); upgrade.Apply(this); return; }
    }
    private IEnemy? SpawnEnemy(Saves.EnemySaveData e)
    {
        var position = new Vector2(e.X, e.Y);
        // Unknown type codes yield null, which RestoreFromSave skips. The three boss types also
        // receive this world.
        IEnemy? enemy = e.Type switch
        {
            0 => new SludgeEnemy(position, (SludgeEnemy.SizeClass)e.SizeClass),
            1 => new Shooter(position),
            2 => new Spreader(position),
            3 => new Bomber(position),
            4 => new Mimic(position),
            5 => new Wraith(position, e.Scale, this),
            6 => new HollowChoir(position, e.Scale, this),
            7 => new Colossus(position, e.Scale, this),
            _ => null
        };
        if (enemy == null) return null;
        // Health is restored per type. Colossus restores each part, and every enemy then gets its
        // saved status effects back.
        switch (enemy)
        {
            case SludgeEnemy sludge: sludge.RestoreHealth(e.Hp); break;
            case RangedEnemy ranged: ranged.RestoreHealth(e.Hp); break;
            case Bomber bomber: bomber.RestoreHealth(e.Hp); break;
            case Mimic mimic: mimic.RestoreHealth(e.Hp); break;
            case Wraith wraith: wraith.RestoreHealth(e.Hp); break;
            case HollowChoir choir: choir.RestoreHealth(e.Hp); break;
            case Colossus colossus: colossus.RestorePartHealth(e.Parts); break;
        }
        enemy.Effects.Restore(e.Effects);
        return enemy;
    }
}
