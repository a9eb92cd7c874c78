/*
 * Edits an encounter, which is a set of enemy placements plus timed liquid actions laid over one
 * room draft, and moves between three modes: a card browser, a room picker menu, and the editor
 * itself. In the editor the room's cells become a texture behind a canvas. Left clicks stamp or
 * drag enemies onto cell centers, right clicks remove them, and a bottom timeline strip holds
 * action chips that can be retimed or edited in the right panel. Each edit gesture snapshots the
 * affected list when it opens and commits one command when the mouse is released, so undo and redo
 * work on whole gestures. Update and Draw both branch on the current mode and share the working
 * copies in _doc and _roomDoc. Saving, publishing as a task polled each frame, playtesting and
 * leaving the editor all go through these same copies.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Creator.Domain;
using Melreren.Creator.Editor;
using Melreren.Creator.Mapping;
using Melreren.Creator.Materials;
using Melreren.Creator.Persistence;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Enemies;
using Melreren.Input;
using Melreren.Liquids;
using Melreren.Structures;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Encounter Forge: pick a room draft, stamp enemies and scripted actions onto its grid, save,
/// publish, and playtest. Mirrors <see cref="RoomForgeScreen"/>'s undo, browse, and unsaved-changes
/// flow, but the backdrop is a live snapshot of the room rather than an editable one.
/// </summary>
public class EncounterForgeScreen : Screen, IDisposable
{
    /// <summary>
    /// Cap on the inline name draft. Typed text is cut to the room that is left, so a 30-character
    /// draft that receives "abc" only gains "ab".
    /// </summary>
    private const int MaxNameLength = 32;

    /// <summary>How close, in reference pixels, the cursor must be to a placement to grab it.</summary>
    private const float PlacementHitRadius = 14f;

    /// <summary>
    /// Serves both as the canvas fill and as the texel color for empty room cells, so empty cells
    /// in the grid texture blend into the fill behind them.
    /// </summary>
    private static readonly Color EmptyCell = new Color(13, 14, 20);

    /// <summary>
    /// Marker colors keyed by archetype id. An id missing from this table is drawn in UiTheme.Text,
    /// both on the canvas and in the palette swatch.
    /// </summary>
    private static readonly Dictionary<string, Color> ArchetypeColors = new Dictionary<string, Color>
    {
        ["sludge"] = new Color(110, 190, 110),
        ["shooter"] = new Color(230, 90, 80),
        ["spreader"] = new Color(170, 110, 220),
        ["bomber"] = new Color(240, 170, 60),
        ["mimic"] = new Color(90, 160, 230),
    };

    /// <summary>
    /// Browse shows the draft cards, PickRoom shows _menu with one entry per room draft, and Edit
    /// is the editor; Update and Draw both switch on this value.
    /// </summary>
    private enum Mode { Browse, PickRoom, Edit }

    /// <summary>
    /// Full-width shell used only while browsing; the editor uses _editShell with its side panels
    /// and bottom strip.
    /// </summary>
    private readonly CreatorShell _shell;
    /// <summary>
    /// Index into _cards for keyboard and hover selection. It is reset to 0 whenever the cards are
    /// rebuilt.
    /// </summary>
    private int _cardSelected;
    private readonly CreatorShell _editShell;
    /// <summary>
    /// Canvas placement and world-to-screen scale are fixed in the constructor and never
    /// recomputed, so every mapping helper depends on these two values.
    /// </summary>
    private Rectangle _canvasRect;
    private Vector2 _canvasScale;

    private Mode _mode = Mode.Browse;
    private readonly MenuList _menu = new MenuList();
    private readonly MenuBackdrop _backdrop = new MenuBackdrop();
    private readonly ConfirmationDialog _backDialog = new ConfirmationDialog();
    /// <summary>
    /// Browse cards in display order. Id is Guid.Empty for the "New Encounter" card and for
    /// downloaded entries; Select is the action that runs when the card is confirmed or clicked.
    /// </summary>
    private readonly List<(string Label, Guid Id, bool IsNew, bool IsDownloaded, Action Select)> _cards =
        new List<(string, Guid, bool, bool, Action)>();
    private readonly CreatorScroller _browseScroll = new CreatorScroller();

    /// <summary>
    /// Working copy of the encounter being edited, cloned on entry. Edits change it in place, and
    /// it is null outside Edit mode.
    /// </summary>
    private EncounterDocument? _doc;
    private RoomDocument? _roomDoc;   // the room the encounter stamps onto
    /// <summary>
    /// Set by any executed command, by an undo or redo hotkey and by a changed name; cleared by
    /// saving and by starting a new editing session. It drives the unsaved-changes prompt and the
    /// status bar.
    /// </summary>
    private bool _dirty;
    private Texture2D? _gridTex;      // lazy snapshot of the room's grid, behind everything
    private bool _nameEditing;
    /// <summary>
    /// Tab chosen in the edit shell while leaving. It is held until ConfirmExit, so the prompt can
    /// be answered before the tab change is forwarded.
    /// </summary>
    private int? _pendingNav;
    private readonly CommandStack _commands = new CommandStack();
    /// <summary>
    /// The palette starts on the first archetype in EnemyArchetypes.All.
    /// </summary>
    private string _archetypeId = EnemyArchetypes.All[0].Id;
    private List<EnemyPlacement>? _gestureBefore; // non-null while a place/drag/erase gesture is open
    /// <summary>
    /// Index into Placements of the marker being dragged, or -1. CommitGesture resets it.
    /// </summary>
    private int _dragIndex = -1;
    /// <summary>
    /// Both hover values are recomputed at the top of each editor frame, before any click handling
    /// reads them.
    /// </summary>
    private (int Column, int Row)? _hoverCell;
    private int _hoverPlacement = -1;
    private string _nameDraft = "";
    /// <summary>
    /// Seconds left on screen for _toast. Update counts it down and Draw shows the toast only while
    /// it is positive.
    /// </summary>
    private float _toastTimer;
    private string _toast = "";
    private float _time;
    /// <summary>
    /// Non-null while a publish is in flight. Publish refuses to start another, and UpdateEdit
    /// collects the result once the task completes.
    /// </summary>
    private Task<PublishResult>? _publishTask;
    private string _publishStatus = "";

    // Action timeline (bottom strip).
    private const int ActionStripHeight = 96;
    /// <summary>
    /// The timeline never shows less than this span, even with no actions.
    /// </summary>
    private const float TimelineMinSeconds = 15f;
    /// <summary>
    /// Action-timeline counterparts of the placement drag and hover state: the chip being dragged,
    /// the chip under the cursor, the chip open in the right panel, and the snapshot of the action
    /// list taken when an action gesture opens.
    /// </summary>
    private int _dragActionIndex = -1;
    private int _hoverAction = -1;
    private int _selectedAction = -1;
    private List<EncounterActionData>? _actionGestureBefore;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    /// <summary>Screen to show when backing out of a browse or list view. Usually the Editor.</summary>
    public Screen? ReturnTo { get; set; }
    /// <summary>
    /// Called when Back is pressed in Browse mode, with ReturnTo, or this screen itself when
    /// ReturnTo is null.
    /// </summary>
    public Action<Screen>? OnBackNavigate { get; set; }

    /// <summary>Lets an unsaved edit leave to another tab after confirmation.</summary>
    public Action<int>? OnTabNavigate { get; set; }

    /// <summary>
    /// Encounters load their room separately at playtest time, so the room has to travel along
    /// rather than standing on its own.
    /// </summary>
    public Action<RoomDocument, List<EnemyPlacement>, IReadOnlyList<EncounterActionData>>? OnPlaytest { get; set; }

    /// <summary>
    /// Builds both shells and the fixed canvas geometry, and wires the status-bar buttons and the
    /// dialog callbacks once for the whole life of the screen.
    /// </summary>
    public EncounterForgeScreen(Core.GameContext ctx) : base(ctx)
    {
        _backdrop.Init();

        _shell = new CreatorShell(ctx, CreatorLayout.BuildFullWidth(1920, 1080, 48, 44));
        // In Browse nothing can be unsaved, so any tab choice is forwarded straight to
        // OnTabNavigate.
        _shell.Setup(3, tab =>
        {
            OnTabNavigate?.Invoke(tab);
        });
        _menu.Bounds = new Rectangle(580, 300, 760, 640);
        _menu.OnSelectionChanged = _ => Ctx.Audio.PlaySfx("ui_navigate");
        _menu.OnActivate = _ => Ctx.Audio.PlaySfx("ui_confirm");

        _editShell = new CreatorShell(ctx, CreatorLayout.BuildEditor(1920, 1080, 0.16f, 0.19f, 40));
        // In the editor a tab other than 3 is parked in _pendingNav and routed through
        // RequestBack, so a dirty document gets the prompt first; choosing tab 3 does nothing.
        _editShell.Setup(3, tab =>
        {
            if (tab != 3)
            {
                _pendingNav = tab;
                RequestBack();
            }
        });

        // The canvas sits inside the workspace that remains above the action strip.
        CreatorLayout layout = _editShell.Layout;
        Rectangle raw = layout.WorkspaceWithBottomStrip(ActionStripHeight);
        // Canvas is inset 8 px on every side of the workspace left above the action strip.
        _canvasRect = new Rectangle(raw.X + 8, raw.Y + 8, raw.Width - 16, raw.Height - 16);
        // Scale per world unit, so one 12-unit cell is 12 × scale pixels. For example a canvas
        // 1206 px wide gives a scale of 0.75, and each cell is 9 px wide.
        _canvasScale = new Vector2(_canvasRect.Width / 1608f,
                                   _canvasRect.Height / 720f);

        // Status-bar buttons call the same operations as the hotkeys, but the Undo and Redo
        // buttons go straight to the command stack without the CanUndo check, the explicit dirty
        // flag or the toast that the Ctrl shortcuts add.
        _editShell.Status.AddAction("Undo", () => _commands.Undo(), "Undo last change (Ctrl+Z)");
        _editShell.Status.AddAction("Redo", () => _commands.Redo(), "Redo (Ctrl+Y)");
        _editShell.Status.AddAction("Save", () => SaveEncounter(), "Save encounter (Ctrl+S)");
        _editShell.Status.AddAction("Publish", () => Publish(), "Publish to community");
        _editShell.Status.AddAction("Playtest", () => Playtest(), "Launch playtest with this encounter");

        // Answering Leave exits through ConfirmExit, which also forwards any parked tab; answering
        // Stay only plays a sound.
        _backDialog.OnYes = () => ConfirmExit();
        _backDialog.OnNo = () => Ctx.Audio.PlaySfx("ui_back");
        // Every change the command stack reports marks the encounter unsaved.
        _commands.Changed += () => _dirty = true;
    }

    /// <summary>
    /// Refreshes the lists on re-entry so drafts saved or deleted elsewhere show up. Edit mode is
    /// left untouched so an in-progress document survives.
    /// </summary>
    public override void OnEnter()
    {
        if (_mode == Mode.Browse)
        {
            RebuildBrowseCards();
        }
        else if (_mode == Mode.PickRoom)
        {
            RebuildRoomMenu();
        }
    }

    // ---- browse ----------------------------------------------------------------------------------

    private void RebuildBrowseCards()
    {
        // The "New Encounter" card always comes first, then the local drafts, then downloaded
        // encounters.
        _cards.Clear();
        _cards.Add(("New Encounter", Guid.Empty, true, false, () => StartPickRoom()));
        foreach (ContentSummary draft in Ctx.CreatorRepository.List(CreatorContentType.Encounter))
        {
            ContentSummary captured = draft;
            _cards.Add((string.IsNullOrWhiteSpace(captured.Name) ? "Unnamed encounter" : captured.Name,
                        captured.Id, false, false, () => OpenDraft(captured.Id)));
        }
        // A downloaded encounter is listed only if its room is in the download cache. Selecting it
        // launches a playtest straight away, with cloned placements and an empty action list,
        // rather than opening it for editing.
        foreach (EncounterDocument enc in Ctx.CreatorDownload.ListDownloadedEncounters())
        {
            RoomDocument? room = Ctx.CreatorDownload.LoadCachedRoom(enc.RoomId);
            if (room == null)
            {
                continue;
            }
            _cards.Add((enc.Name + " (downloaded)", Guid.Empty, false, true,
                () => OnPlaytest?.Invoke(room, CloneList(enc.Placements), Array.Empty<EncounterActionData>())));
        }
        _cardSelected = 0;
    }

    private void StartPickRoom()
    {
        // An encounter has to be stamped onto an existing room draft, so with no rooms the picker
        // is never shown.
        if (Ctx.CreatorRepository.List(CreatorContentType.Room).Count == 0)
        {
            Toast("Create a room in the Room Forge first.");
            return;
        }
        _mode = Mode.PickRoom;
        RebuildRoomMenu();
    }

    private void RebuildRoomMenu()
    {
        // Update also reassigns OnBack every PickRoom frame with the same effect.
        _menu.OnBack = () => GoToBrowse();
        _menu.Items.Clear();
        foreach (ContentSummary draft in Ctx.CreatorRepository.List(CreatorContentType.Room))
        {
            ContentSummary captured = draft;
            // Each entry starts a fresh default encounter bound to that room's id. isNew gives it
            // an automatic name and the controls hint.
            _menu.Add(string.IsNullOrWhiteSpace(captured.Name) ? "Unnamed room" : captured.Name,
                      () => StartEditing(EncounterDocument.CreateDefault(captured.Id), isNew: true));
        }
        _menu.Add("Back", () => GoToBrowse());
        _menu.SelectFirst();
    }

    // ---- lifecycle --------------------------------------------------------------------------------

    public void OpenDraft(Guid id)
    {
        // On a failed load the screen stays in its current mode and only shows a toast.
        EncounterDocument? draft = Ctx.CreatorRepository.Load<EncounterDocument>(CreatorContentType.Encounter, id);
        if (draft == null)
        {
            Toast("Could not load that encounter.");
            return;
        }
        StartEditing(draft, isNew: false);
    }

    private void StartEditing(EncounterDocument doc, bool isNew)
    {
        // Cloned so that edits never touch the document passed in; the stored draft changes only
        // when SaveEncounter runs.
        _doc = doc.Clone();
        // A brand-new encounter gets an auto name ("Encounter N") so it is saveable immediately.
        if (isNew && string.IsNullOrWhiteSpace(_doc.Name))
        {
            _doc.Name = NextEncounterName();
        }
        // Load the room up front so we can snapshot its grid and stamp against its columns. A missing
        // room (deleted, or never saved) leaves the backdrop empty and playtest disabled rather than
        // blocking the editor - the encounter is still salvageable.
        _roomDoc = Ctx.CreatorRepository.Load<RoomDocument>(CreatorContentType.Room, _doc.RoomId);
        // Every piece of per-session edit state is reset here, so a gesture, selection or drag
        // index left from the previous document can never apply to this one.
        _commands.Clear();
        _dirty = false;
        _gestureBefore = null;
        _dragIndex = -1;
        _actionGestureBefore = null;
        _dragActionIndex = -1;
        _hoverAction = -1;
        _selectedAction = -1;
        _nameEditing = false;
        _publishTask = null;
        // Computed after _dirty is cleared, so the status compares the freshly loaded copy with
        // the last publish.
        _publishStatus = RefreshPublishStatus();
        _mode = Mode.Edit;
        // The old texture belongs to the previous room. It is disposed and rebuilt lazily by
        // EnsureGridTexture on the next draw.
        _gridTex?.Dispose();
        _gridTex = null; // built on first draw
        Ctx.Audio.PlaySfx("ui_confirm");
        if (isNew)
        {
            Toast("LMB places or drags, RMB removes, 1-5 picks an enemy.");
        }
    }

    /// <summary>Encounter counterpart of the Room Forge's naming convention.</summary>
    private string NextEncounterName()
    {
        // Based only on the draft count, so three saved encounters give "Encounter 4".
        return "Encounter " + (Ctx.CreatorRepository.List(CreatorContentType.Encounter).Count + 1);
    }

    /// <summary>Inline name editing, mirroring <see cref="RoomForgeScreen.CommitName"/>.</summary>
    private void CommitName()
    {
        // The name is trimmed, and the document is marked dirty only if the trimmed name differs.
        // This change goes around the command stack, so it cannot be undone; an empty result is
        // stored and displayed as "unnamed encounter".
        if (_doc is { } doc)
        {
            string name = _nameDraft.Trim();
            if (name != doc.Name)
            {
                _dirty = true;
            }
            doc.Name = name;
        }
        _nameEditing = false;
        Ctx.Audio.PlaySfx("ui_confirm");
    }

    private void GoToBrowse()
    {
        // Drops both working copies without saving; callers reach this only after the dirty check
        // or the dialog.
        _doc = null;
        _roomDoc = null;
        _mode = Mode.Browse;
        RebuildBrowseCards();
    }

    // ---- grid <-> screen mapping -----------------------------------------------------------------

    private Rectangle CellRect(int column, int row)
    {
        // Maps a grid cell to a screen rectangle. Sizes are rounded up so that fractional scales
        // make neighboring cells overlap instead of leaving gaps. At scale 0.75, column 10 starts
        // 90 px in and is 9 px wide.
        int x = _canvasRect.X + (int)(column * 12 * _canvasScale.X);
        int y = _canvasRect.Y + (int)(row * 12 * _canvasScale.Y);
        int width = (int)MathF.Ceiling(12f * _canvasScale.X);
        int height = (int)MathF.Ceiling(12f * _canvasScale.Y);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>Nearest grid cell under a reference-space point, or null outside the room canvas.</summary>
    private (int Column, int Row)? CellAt(Vector2 refPos)
    {
        RoomDocument? room = _roomDoc;
        // Without a room there is no grid, so nothing is hoverable and no new enemy can be
        // stamped.
        if (room == null || !_canvasRect.Contains(refPos))
        {
            return null;
        }
        // Inverse of CellRect. An offset of 95 px at scale 0.75 gives 95 / 0.75 / 12 ≈ 10.6, which
        // truncates to column 10. The room bounds are checked afterwards because a small room may
        // not fill the canvas.
        int column = (int)((refPos.X - _canvasRect.X) / _canvasScale.X / 12f);
        int row = (int)((refPos.Y - _canvasRect.Y) / _canvasScale.Y / 12f);
        if (column < 0 || row < 0 || column >= room.Columns || row >= room.Rows)
        {
            return null;
        }
        return (column, row);
    }

    /// <summary>World-space center of a grid cell. Enemies are stamped on cell centers, not corners.</summary>
    private static Vector2 CellCenter(int column, int row) =>
        new Vector2((column + 0.5f) * 12f, (row + 0.5f) * 12f);

    /// <summary>
    /// Linear world-to-screen map that matches the scale used by CellRect.
    /// </summary>
    private Vector2 WorldToCanvas(Vector2 world) =>
        new Vector2(_canvasRect.X + world.X * _canvasScale.X, _canvasRect.Y + world.Y * _canvasScale.Y);

    /// <summary>Index of the placement under the cursor, or -1. Nearest center within the hit radius wins.</summary>
    private int PlacementAt(Vector2 refPos)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || !_canvasRect.Contains(refPos))
        {
            return -1;
        }
        // Seeding the best distance with the squared radius (196) means only markers within 14 px
        // count. With <=, ties go to the later index, which is also the marker drawn on top.
        float bestDistSq = PlacementHitRadius * PlacementHitRadius;
        int best = -1;
        for (int i = 0; i < doc.Placements.Count; i++)
        {
            Vector2 center = WorldToCanvas(new Vector2(doc.Placements[i].X, doc.Placements[i].Y));
            float dx = refPos.X - center.X;
            float dy = refPos.Y - center.Y;
            float distSq = dx * dx + dy * dy;
            if (distSq <= bestDistSq)
            {
                bestDistSq = distSq;
                best = i;
            }
        }
        return best;
    }

    private void SelectArchetype(string id)
    {
        // Choosing the already selected archetype stays silent.
        if (_archetypeId == id)
        {
            return;
        }
        _archetypeId = id;
        Ctx.Audio.PlaySfx("ui_navigate");
    }

    // ---- placement edits (undoable) ---------------------------------------------------------------
    //
    // A gesture snapshots the whole placement list before it starts and gets a single undo entry
    // when the whole drag/hold ends.

    private static List<EnemyPlacement> CloneList(List<EnemyPlacement> source)
    {
        // Builds a new list of per-item Clone results, so adding or removing items in the live
        // list cannot change a snapshot.
        var copy = new List<EnemyPlacement>(source.Count);
        foreach (EnemyPlacement placement in source)
        {
            copy.Add(placement.Clone());
        }
        return copy;
    }

    private void BeginGesture()
    {
        // Only the first call in a gesture snapshots; later calls during the same hold keep the
        // original "before" list.
        if (_doc != null && _gestureBefore == null)
        {
            _gestureBefore = CloneList(_doc.Placements);
        }
    }

    /// <summary>LMB on an empty cell: stamp a new enemy of the selected archetype.</summary>
    private void PlaceNew(int column, int row)
    {
        EncounterDocument? doc = _doc;
        if (doc == null)
        {
            return;
        }
        // Only opens the gesture; the undo entry is created by CommitGesture when the button is
        // released.
        BeginGesture();
        EnemyArchetype archetype = EnemyArchetypes.Require(_archetypeId);
        Vector2 center = CellCenter(column, row);
        // New enemies get medium size, unit HP and speed scales, the archetype's default essence
        // and the center of the clicked cell.
        doc.Placements.Add(new EnemyPlacement
        {
            ArchetypeId = archetype.Id,
            SizeClass = SludgeEnemy.SizeClass.Medium,
            HpScale = 1f,
            SpeedScale = 1f,
            EssenceValue = archetype.DefaultEssence,
            X = center.X,
            Y = center.Y,
        });
        Ctx.Audio.PlaySfx("ui_confirm");
    }

    private void DragTo(int column, int row)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || _dragIndex < 0 || _dragIndex >= doc.Placements.Count)
        {
            return;
        }
        Vector2 center = CellCenter(column, row);
        EnemyPlacement placement = doc.Placements[_dragIndex];
        // Snaps to cell centers and skips the write while the cursor stays in the same cell.
        // Nothing is recorded here; the gesture snapshot covers the whole drag.
        if (placement.X == center.X && placement.Y == center.Y)
        {
            return;
        }
        placement.X = center.X;
        placement.Y = center.Y;
    }

    private void CommitGesture()
    {
        EncounterDocument? doc = _doc;
        // With no open gesture it still clears the drag index, so a stray release cannot leave a
        // drag armed.
        if (doc == null || _gestureBefore == null)
        {
            _gestureBefore = null;
            _dragIndex = -1;
            return;
        }
        // One command per gesture with before and after snapshots. Clicking a marker without
        // moving it still commits an entry whose two lists match.
        _commands.Execute(new PlacementEditCommand(doc, _gestureBefore, CloneList(doc.Placements)));
        _gestureBefore = null;
        _dragIndex = -1;
    }

    private void RemovePlacement(int index)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Placements.Count)
        {
            return;
        }
        // Removal is a single-click edit, so it records its own before and after pair immediately
        // instead of using a gesture.
        List<EnemyPlacement> before = CloneList(doc.Placements);
        doc.Placements.RemoveAt(index);
        _commands.Execute(new PlacementEditCommand(doc, before, CloneList(doc.Placements)));
        Ctx.Audio.PlaySfx("ui_confirm");
    }

    // ---- save / publish / playtest ------------------------------------------------------------------

    private void SaveEncounter()
    {
        if (_doc == null)
        {
            return;
        }
        // Saves the working copy; the publish status is recomputed afterwards because its "up to
        // date" check depends on _dirty.
        Ctx.CreatorRepository.Save(_doc);
        _dirty = false;
        _publishStatus = RefreshPublishStatus();
        Toast("Saved.");
    }

    /// <summary>
    /// Describes the published state against the working copy: "up to date" means nothing is
    /// unsaved and the saved copy hashes the same as the last publish.
    /// </summary>
    private string RefreshPublishStatus()
    {
        if (_doc == null)
        {
            return "";
        }
        ContentSyncMeta? meta = Ctx.CreatorSync.Load(CreatorContentType.Encounter, _doc.Id);
        if (meta == null)
        {
            return "not published yet";
        }
        // The hash covers the canonical body with the room's remote id, or Guid.Empty if the room
        // was never published, so publishing the room can change this result.
        Guid remoteRoomId = Ctx.CreatorSync.Load(CreatorContentType.Room, _doc.RoomId)?.RemoteContentId ?? Guid.Empty;
        // Any unsaved edit short-circuits to "has local changes". Otherwise the working copy
        // equals the saved copy and is hashed against the last published hash.
        if (!_dirty && EncounterApiMapper.CanonicalBodyJson(_doc, remoteRoomId).GetSha256Hex() == meta.LastPublishedHash)
        {
            return $"published v{meta.LastRemoteVersionNumber} - up to date";
        }
        return $"published v{meta.LastRemoteVersionNumber} - has local changes";
    }

    private void Publish()
    {
        // Ignored while a publish is already running, so repeated clicks start only one task.
        if (_doc == null || _publishTask != null)
        {
            return;
        }
        Ctx.Audio.PlaySfx("ui_confirm");
        Toast("Publishing...");
        _publishTask = Ctx.PublishCheckedAsync(CreatorContentType.Encounter, _doc.Id, () => Ctx.CreatorPublish.PublishEncounterAsync(_doc.Id));
    }

    /// <summary>
    /// Ships the placements and actions being edited rather than whatever was last saved on disk -
    /// unsaved edits are exactly what someone wants to test.
    /// </summary>
    private void Playtest()
    {
        EncounterDocument? doc = _doc;
        if (doc == null)
        {
            return;
        }
        // The room is reloaded from the repository rather than taken from _roomDoc, so a room
        // saved after editing began is the one tested.
        RoomDocument? room = Ctx.CreatorRepository.Load<RoomDocument>(CreatorContentType.Room, doc.RoomId);
        if (room == null)
        {
            Toast("The room this encounter uses is missing.");
            return;
        }
        // Actions and placements are cloned so the playtest cannot change the editor's lists.
        var actions = new List<EncounterActionData>(doc.Actions.Count);
        foreach (EncounterActionData action in doc.Actions)
        {
            actions.Add(action.Clone());
        }
        OnPlaytest?.Invoke(room, CloneList(doc.Placements), actions);
    }

    // ---- back navigation (unsaved-changes prompt) -------------------------------------------------

    private void RequestBack()
    {
        // A clean document exits at once; a dirty one opens the dialog, whose Leave answer calls
        // ConfirmExit.
        if (_dirty)
        {
            _backDialog.Show("UNSAVED CHANGES?", "Leave the builder without saving this encounter?", "Leave", "Stay");
            return;
        }
        ConfirmExit();
    }

    private void ConfirmExit()
    {
        // The parked tab is read and cleared before GoToBrowse, so the forwarded navigation starts
        // from a clean state.
        int? pending = _pendingNav;
        _pendingNav = null;

        GoToBrowse();

        if (pending.HasValue)
        {
            OnTabNavigate?.Invoke(pending.Value);
        }
    }

    private void Toast(string message)
    {
        _toast = message;
        // Toasts last 2.5 seconds; a new toast replaces the current one and restarts the timer.
        _toastTimer = 2.5f;
    }

    private Rectangle PaletteRect(int index)
    {
        Rectangle panel = _editShell.Layout.LeftPanel;
        // Palette rows sit 52 px apart, start 56 px below the panel top and are 46 px tall, so row
        // 2 starts 160 px down. The draw code and the click test both use this.
        return new Rectangle(panel.X + 12, panel.Y + 56 + index * 52, panel.Width - 24, 46);
    }

    // ---- editor update ----------------------------------------------------------------------------

    /// <summary>
    /// Keyboard shortcuts return early - like the room editor, a single keypress must not fall
    /// through to other edit handling on the same frame.
    /// </summary>
    private void UpdateEdit(UiTransform tf, float dt)
    {
        if (_doc == null)
        {
            return;
        }
        InputManager input = Ctx.Input;

        // Pick up a finished publish.
        Task<PublishResult>? publish = _publishTask;
        // IsCompleted is also true for faulted or canceled tasks. In those cases Result throws,
        // and the catch turns the exception into a failure toast.
        if (publish != null && publish.IsCompleted)
        {
            _publishTask = null;
            string status;
            try
            {
                status = publish.Result.Message;
            }
            catch (Exception e)
            {
                status = "Publish failed: " + e.Message;
            }
            Toast(status);
            _publishStatus = RefreshPublishStatus();
        }

        // While the dialog is open it takes all input for the frame.
        if (_backDialog.Open)
        {
            _backDialog.Update(dt, input, tf);
            return;
        }
        _editShell.Update(tf, dt);
        Vector2 refPos = tf.WindowToRef(input.MousePosition);

        // Modifier state is read directly from the keyboard, while edge-triggered presses come
        // from InputManager.
        KeyboardState keyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
        bool ctrlHeld = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        if (ctrlHeld && input.WasKeyPressed(Keys.S))
        {
            SaveEncounter();
            return;
        }
        // Only Left Shift turns Ctrl+Z into redo; Ctrl+Right Shift+Z still undoes.
        if (ctrlHeld && input.WasKeyPressed(Keys.Z) && keyboard.IsKeyUp(Keys.LeftShift))
        {
            if (_commands.CanUndo)
            {
                _commands.Undo();
                // Marked dirty explicitly, so any undo or redo counts as unsaved even when it
                // returns to the saved state.
                _dirty = true;
                Toast("Undo.");
            }
            return;
        }
        if (ctrlHeld && input.WasKeyPressed(Keys.Y)
            || (ctrlHeld && input.WasKeyPressed(Keys.Z) && keyboard.IsKeyDown(Keys.LeftShift)))
        {
            if (_commands.CanRedo)
            {
                _commands.Redo();
                _dirty = true;
                Toast("Redo.");
            }
            return;
        }

        // Inline name editing consumes key presses before the hotkeys below, matching RoomForgeScreen.
        if (_nameEditing)
        {
            string typed = input.ConsumeText();
            if (typed.Length > 0)
            {
                // Keeps only printable ASCII from space to tilde, so control characters that
                // arrive as text are dropped.
                var filtered = new System.Text.StringBuilder(typed.Length);
                foreach (char c in typed)
                {
                    if (c >= ' ' && c <= '~')
                    {
                        filtered.Append(c);
                    }
                }
                typed = filtered.ToString();
            }
            // Appends only as much as fits; a full draft ignores new text.
            if (typed.Length > 0 && _nameDraft.Length < MaxNameLength)
            {
                _nameDraft += typed.Substring(0, Math.Min(typed.Length, MaxNameLength - _nameDraft.Length));
            }
            if (input.WasKeyPressed(Keys.Back) && _nameDraft.Length > 0)
            {
                // Removes the last character with a range index.
                _nameDraft = _nameDraft[..^1];
            }
            // Escape commits the draft just as Enter does; it does not cancel. A click anywhere
            // outside the name field also commits.
            if (input.WasKeyPressed(Keys.Enter) || input.WasKeyPressed(Keys.Escape)
                || (input.MouseLeftPressed && !_editShell.NameFieldRect.Contains(refPos)))
            {
                CommitName();
            }
            return;
        }

        // Archetype hotkeys 1-5, in the same order as the palette.
        for (int i = 0; i < EnemyArchetypes.All.Count; i++)
        {
            if (input.WasKeyPressed(Keys.D1 + i))
            {
                SelectArchetype(EnemyArchetypes.All[i].Id);
            }
        }

        // Hover is refreshed before the click handling below so that presses act on this frame's
        // cursor position.
        _hoverCell = CellAt(refPos);
        _hoverPlacement = PlacementAt(refPos);

        if (input.MouseLeftPressed)
        {
            if (_editShell.NameFieldRect.Contains(refPos))
            {
                _nameEditing = true;
                // Editing starts from the current name.
                _nameDraft = _doc!.Name;
                Ctx.Audio.PlaySfx("ui_navigate");
            }
            else
            {
                bool paletteHit = false;
                for (int i = 0; i < EnemyArchetypes.All.Count; i++)
                {
                    if (PaletteRect(i).Contains(refPos))
                    {
                        SelectArchetype(EnemyArchetypes.All[i].Id);
                        paletteHit = true;
                        break;
                    }
                }
                // A click outside the room grid does nothing. A marker under the cursor starts a
                // drag, which opens the gesture without changing anything yet; otherwise a new
                // enemy is stamped.
                if (!paletteHit && _hoverCell is { } cell)
                {
                    if (_hoverPlacement >= 0)
                    {
                        _dragIndex = _hoverPlacement;
                        BeginGesture();
                    }
                    else
                    {
                        PlaceNew(cell.Column, cell.Row);
                    }
                }
            }
        }
        // The drag follows the hovered cell and pauses while the cursor is off the grid.
        if (input.MouseLeftHeld && _dragIndex >= 0 && _hoverCell is { } cell2)
        {
            DragTo(cell2.Column, cell2.Row);
        }
        // The first frame with the button up closes the gesture, whether it was a stamp or a drag.
        if (!input.MouseLeftHeld && _gestureBefore != null)
        {
            CommitGesture();
        }
        if (input.MouseRightPressed && _hoverPlacement >= 0)
        {
            RemovePlacement(_hoverPlacement);
        }

        // Action timeline (bottom strip): LMB on empty strip adds a new action at that moment,
        // chips drag along the x-axis to retime, RMB removes.
        Rectangle timeline = TimelineLane();
        // Hover is tracked only inside the lane; outside it the hover index resets so right clicks
        // elsewhere cannot delete a chip.
        if (timeline.Contains(refPos))
        {
            _hoverAction = ActionChipAt(refPos);
            if (input.MouseLeftPressed)
            {
                if (_hoverAction >= 0)
                {
                    _selectedAction = _hoverAction;
                    _dragActionIndex = _hoverAction;
                    BeginActionGesture();
                }
                else
                {
                    // A click on empty lane adds an action at the clicked time, rounded to whole
                    // seconds.
                    AddActionAtTime(XToTime(refPos.X));
                }
            }
        }
        else
        {
            _hoverAction = -1;
        }
        // Dragging retimes the chip to whole seconds, only while the cursor stays in the lane.
        // XToTime clamps to TimelineMax, which grows as the chip moves later.
        if (input.MouseLeftHeld && _dragActionIndex >= 0 && timeline.Contains(refPos) && _doc is { } doc
            && _dragActionIndex < doc.Actions.Count)
        {
            doc.Actions[_dragActionIndex].Time = MathF.Round(XToTime(refPos.X));
        }
        // Like placement gestures, action edits commit on release as a single undo entry.
        if (!input.MouseLeftHeld && _actionGestureBefore != null)
        {
            CommitActionGesture();
        }
        if (input.MouseRightPressed && _hoverAction >= 0)
        {
            RemoveAction(_hoverAction);
        }

        // Panel controls: selected action's step buttons, kind cycle, target cycle, delete.
        if (_selectedAction >= 0 && _doc is { } docRef && _selectedAction < docRef.Actions.Count
            && input.MouseLeftPressed)
        {
            Rectangle timeRow = ActionRowRect(0);
            if (StepperMinusRect(timeRow).Contains(refPos))
            {
                AdjustActionTime(_selectedAction, -1f);
            }
            else if (StepperPlusRect(timeRow).Contains(refPos))
            {
                AdjustActionTime(_selectedAction, +1f);
            }
            else if (ActionRowRect(1).Contains(refPos))
            {
                CycleActionKind(_selectedAction);
            }
            else if (ActionRowRect(2).Contains(refPos))
            {
                CycleActionTarget(_selectedAction);
            }
            else if (docRef.Actions[_selectedAction].ActionId == "set_current_strength"
                && StepperMinusRect(ActionRowRect(3)).Contains(refPos))
            {
                AdjustActionValue(_selectedAction, -10f);
            }
            else if (docRef.Actions[_selectedAction].ActionId == "set_current_strength"
                && StepperPlusRect(ActionRowRect(3)).Contains(refPos))
            {
                AdjustActionValue(_selectedAction, +10f);
            }
            else if (ActionRowRect(4).Contains(refPos))
            {
                RemoveAction(_selectedAction);
            }
        }

        if (input.WasPressed(InputAction.Back))
        {
            RequestBack();
        }
    }

    public override void Update(float dt)
    {
        Viewport vp = Ctx.Graphics.Viewport;
        // The UI transform is rebuilt every frame from the viewport and the UI scale setting, so
        // window resizes take effect immediately.
        UiTransform tf = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float density = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, density);
        _time += dt;
        if (_toastTimer > 0)
        {
            _toastTimer -= dt;
        }

        if (_mode == Mode.Edit)
        {
            // The backdrop particles are drawn toward the hovered cell, or released when the
            // cursor leaves the grid.
            _backdrop.AttractTo(_hoverCell is { } attractCell ? CellRect(attractCell.Column, attractCell.Row) : null);
            UpdateEdit(tf, dt);
            return;
        }

        if (_mode == Mode.Browse)
        {
            _shell.Update(tf, dt);
            _shell.Status.StateText = "Ready";
            _shell.Status.StateColor = UiTheme.Ok;
            _shell.Status.StatsText = $"{_cards.Count} encounters";
            InputManager input = Ctx.Input;
            Vector2 p = tf.WindowToRef(input.MousePosition);
            if (input.WasPressed(InputAction.Back))
            {
                OnBackNavigate?.Invoke(ReturnTo ?? (Screen)this);
                return;
            }
            int cols = BrowseCols();
            Rectangle area = BrowseArea();
            // The scroll range is the card grid height minus the visible area; it is zero when the
            // grid fits.
            _browseScroll.MaxOffset = Math.Max(0,
                CreatorGrid.RequiredHeight(_cards.Count, cols, 140, 16) - area.Height);
            _browseScroll.Update(input);
            // Arrow keys clamp to the card range. Confirm activates the selected card only when at
            // least one exists.
            if (input.WasKeyPressed(Keys.Right) || input.WasKeyPressed(Keys.Down))
            {
                _cardSelected = Math.Min(_cards.Count - 1, _cardSelected + 1);
            }
            else if (input.WasKeyPressed(Keys.Left) || input.WasKeyPressed(Keys.Up))
            {
                _cardSelected = Math.Max(0, _cardSelected - 1);
            }
            else if (input.WasPressed(InputAction.Confirm) && _cards.Count > 0)
            {
                Ctx.Audio.PlaySfx("ui_confirm");
                _cards[_cardSelected].Select();
                return;
            }
            // Hovering a card selects it, and a click also activates it.
            for (int i = 0; i < _cards.Count; i++)
            {
                if (CardRect(i).Contains(p))
                {
                    _cardSelected = i;
                    if (input.MouseLeftPressed)
                    {
                        Ctx.Audio.PlaySfx("ui_confirm");
                        _cards[i].Select();
                        return;
                    }
                }
            }
            // The header "+ New" button goes straight to the room picker, the same as the first
            // card.
            if (NewBtnRect().Contains(p) && input.MouseLeftPressed)
            {
                Ctx.Audio.PlaySfx("ui_confirm");
                StartPickRoom();
                return;
            }
            _backdrop.AttractTo(CardRect(_cardSelected));
            return;
        }

        // In PickRoom mode, Back from the menu returns to Browse and rebuilds the cards.
        _menu.OnBack = () =>
        {
            _mode = Mode.Browse;
            RebuildBrowseCards();
        };
        _backdrop.AttractTo(_menu.ActiveRowRect());
        _menu.Update(dt, Ctx.Input, tf);
    }

    // ---- drawing ---------------------------------------------------------------------------------------

    public override void Draw(SpriteBatch sb)
    {
        Viewport vp = Ctx.Graphics.Viewport;
        float uiScale = Ctx.Settings.Current.UiScale;
        float density = Ctx.Settings.Current.ParticleEffectsIntensity;

        // Backdrop is its own SpriteBatch pass, so it must land before the next Begin.
        Ctx.Canvas.Begin(clear: true);
        _backdrop.Draw(Ctx.Canvas.Sb, density);

        // In Edit mode the grid is drawn in its own point-sampled batch before the UI batch, so
        // the stretched cell texture stays crisp under the markers.
        if (_mode == Mode.Edit)
        {
            DrawGridPass(sb);

            sb.Begin(SpriteSortMode.Deferred, null, null, null, null);
            DrawEdit(sb);
            sb.End();
            Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
            return;
        }

        sb.Begin(SpriteSortMode.Deferred, null, null, null, null);
        if (_mode == Mode.Browse)
        {
            DrawBrowseCards(sb);
        }
        else
        {
            DrawListMode(sb, "pick the room this encounter plays in");
        }
        sb.End();

        Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
    }

    private Rectangle BrowseArea() => CreatorGrid.BrowseArea(_shell.Layout.Workspace);

    /// <summary>
    /// Cards are 300 px wide with 16 px gaps; the same numbers appear in CardRect and the scroll
    /// height.
    /// </summary>
    private int BrowseCols() => CreatorGrid.Columns(BrowseArea().Width, 300, 16);

    private Rectangle CardRect(int index) =>
        CreatorGrid.Cell(index, BrowseCols(), 300, 140, 16, BrowseArea(), _browseScroll.Offset);

    private Rectangle NewBtnRect() =>
        CreatorGrid.NewBtnRect(_shell.Layout.Workspace, (int)Ctx.Theme.Body.MeasureString("+ New").X);

    /// <summary>Browse view: pick a draft or start a new one, or back to Editor.</summary>
    private void DrawBrowseCards(SpriteBatch sb)
    {
        UiTheme theme = Ctx.Theme;
        _shell.DrawBackground(sb);
        Rectangle workspace = _shell.Layout.Workspace;
        CreatorShell.DrawBrowseHeader(sb, theme, workspace, "ENCOUNTER FORGE",
            "pick an encounter draft or start a new one", NewBtnRect(), "+ New");

        for (int i = 0; i < _cards.Count; i++)
        {
            Rectangle r = CardRect(i);
            bool selected = i == _cardSelected;
            Color bg = selected ? new Color(32, 34, 46) : UiTheme.Panel;
            Color brd = selected ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, r, bg);
            UiTextures.OutlineRect(sb, r, selected ? 2 : 1, brd);
            (string label, _, bool isNew, bool downloaded, _) = _cards[i];
            Color textColor = isNew ? UiTheme.Accent : (downloaded ? new Color(180, 160, 220) : UiTheme.Text);
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, label, r.Width - 28),
                new Vector2(r.X + 14, r.Y + 14), textColor);
            string subtitle = isNew ? "Create a new encounter" : (downloaded ? "Community - playtest" : "Local draft");
            sb.DrawString(theme.Small, subtitle, new Vector2(r.X + 14, r.Y + 44), UiTheme.TextDim);
            if (selected)
            {
                UiTextures.FillRect(sb, new Rectangle(r.X, r.Y, 3, r.Height), UiTheme.Accent);
            }
        }
        // A count of one means only the "New Encounter" card exists.
        if (_cards.Count <= 1)
        {
            sb.DrawString(theme.Body, "No encounters yet. Create one with the button above.",
                new Vector2(workspace.X + 40, workspace.Y + 160), UiTheme.TextDim);
        }
        CreatorShell.DrawScrollbar(sb, theme, BrowseArea(), _browseScroll);
        _shell.DrawOverlay(sb);
    }

    private void DrawListMode(SpriteBatch sb, string subtitle)
    {
        UiTheme theme = Ctx.Theme;
        string header = "ENCOUNTER FORGE";
        Vector2 hs = theme.Heading.MeasureString(header);
        sb.DrawString(theme.Heading, header, new Vector2(960 - hs.X / 2f, 140), UiTheme.Text);
        Vector2 ss = theme.Small.MeasureString(subtitle);
        sb.DrawString(theme.Small, subtitle, new Vector2(960 - ss.X / 2f, 236), UiTheme.TextDim);
        _menu.Draw(sb, theme);
    }

    /// <summary>
    /// The backdrop is the room's own cells in their material base colors over a flat empty-cell
    /// fill, so placements read clearly on top.
    /// </summary>
    private void DrawGridPass(SpriteBatch sb)
    {
        if (_doc == null)
        {
            return;
        }

        // Builds the texture on the first draw after a room loads.
        EnsureGridTexture();

        // PointClamp keeps each stretched texel a hard-edged cell instead of a blurred gradient.
        sb.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
        UiTextures.FillRect(sb, _canvasRect, EmptyCell);
        if (_gridTex != null)
        {
            // The drawn size comes from the room's own dimensions × 12 × scale, so a room smaller
            // than the canvas covers only part of it and the EmptyCell fill shows around it.
            sb.Draw(_gridTex, new Rectangle(_canvasRect.X, _canvasRect.Y,
                (int)(_gridTex.Width * 12 * _canvasScale.X), (int)(_gridTex.Height * 12 * _canvasScale.Y)), Color.White);
        }
        sb.End();
    }

    /// <summary>One texel per cell, stretched by PointClamp - same material table as the room editor.</summary>
    private void EnsureGridTexture()
    {
        RoomDocument? room = _roomDoc;
        if (room == null || _gridTex != null)
        {
            return;
        }
        // One texel per cell. SetData reads the array row by row, so cell i lands at column i %
        // Columns and row i / Columns.
        var tex = new Texture2D(Ctx.Graphics, room.Columns, room.Rows);
        var data = new Color[room.CellCount];
        for (int i = 0; i < data.Length; i++)
        {
            string? id = room.Cells[i];
            // Creator material ids are mapped to runtime materials to get their base color; a null
            // cell uses the empty-cell color.
            data[i] = id != null ? Materials.BaseColor(CreatorMaterials.ToRuntime(id)) : EmptyCell;
        }
        tex.SetData(data);
        _gridTex = tex;
    }

    private void DrawEdit(SpriteBatch sb)
    {
        UiTheme theme = Ctx.Theme;
        EncounterDocument? doc = _doc;
        if (doc == null)
        {
            return;
        }
        _editShell.DrawBackground(sb);
        Rectangle nameField = _editShell.NameFieldRect;
        // While editing, the draft is shown instead of the committed name.
        string nameText = _nameEditing ? _nameDraft : doc.Name;
        bool hasName = nameText.Length > 0;
        string display = hasName ? nameText : "unnamed encounter";
        if (_nameEditing)
        {
            UiTextures.OutlineRect(sb, nameField, 2, UiTheme.SoulGlow);
        }
        sb.DrawString(theme.Body, display, new Vector2(nameField.X + 8, nameField.Y + 5),
            hasName || _nameEditing ? UiTheme.Text : UiTheme.TextDim);
        // The caret blinks by hiding while |sin(5t)| is at or below 0.25, so it is visible most of
        // each cycle.
        if (_nameEditing && MathF.Abs(MathF.Sin(_time * 5f)) > 0.25f)
        {
            float caretX = nameField.X + 8 + theme.Body.MeasureString(nameText).X + 3;
            UiTextures.FillRect(sb, new Rectangle((int)caretX, nameField.Y + 6, 2, 20), UiTheme.Text);
        }

        UiTextures.OutlineRect(sb, _canvasRect, 2, UiTheme.PanelBorder);
        if (_hoverCell is { } hover)
        {
            UiTextures.OutlineRect(sb, CellRect(hover.Column, hover.Row), 2, UiTheme.SoulGlow);
        }

        // Existing placements.
        for (int i = 0; i < doc.Placements.Count; i++)
        {
            Vector2 center = WorldToCanvas(new Vector2(doc.Placements[i].X, doc.Placements[i].Y));
            // Markers are 18 × 18 squares centered on the placement's canvas position; they are
            // drawn in index order, so later ones sit on top.
            Rectangle marker = new Rectangle((int)center.X - 9, (int)center.Y - 9, 18, 18);
            Color color = ArchetypeColors.TryGetValue(doc.Placements[i].ArchetypeId, out Color found) ? found : UiTheme.Text;
            UiTextures.FillRect(sb, marker, color);
            // The hovered marker, the one PlacementAt would grab, gets a thicker glow outline.
            UiTextures.OutlineRect(sb, marker, i == _hoverPlacement ? 2 : 1,
                i == _hoverPlacement ? UiTheme.SoulGlow : new Color(10, 10, 14));
        }

        // Archetype palette (left panel).
        CreatorShell.DrawPanelHeading(sb, theme, "ENEMIES", _editShell.Layout.LeftPanel);
        for (int i = 0; i < EnemyArchetypes.All.Count; i++)
        {
            EnemyArchetype archetype = EnemyArchetypes.All[i];
            Rectangle row = PaletteRect(i);
            bool selected = archetype.Id == _archetypeId;
            Color markerColor = ArchetypeColors.TryGetValue(archetype.Id, out Color markerFound) ? markerFound : UiTheme.Text;
            if (selected)
            {
                UiTextures.FillRect(sb, row, new Color(32, 40, 48));
            }
            UiTextures.OutlineRect(sb, row, selected ? 2 : 1, selected ? UiTheme.SoulGlow : UiTheme.PanelBorder);
            UiTextures.FillRect(sb, new Rectangle(row.X + 10, row.Y + 13, 20, 20), markerColor);
            sb.DrawString(theme.Body, $"{i + 1}. {archetype.Label}", new Vector2(row.X + 40, row.Y + 12),
                selected ? UiTheme.Text : UiTheme.TextDim);
        }

        Rectangle rightPanel = _editShell.Layout.RightPanel;
        CreatorShell.DrawPanelHeading(sb, theme, "ROOM", rightPanel);
        RoomDocument? room = _roomDoc;
        if (room != null)
        {
            sb.DrawString(theme.Small, string.IsNullOrWhiteSpace(room.Name) ? "unnamed room" : room.Name,
                          new Vector2(rightPanel.X + 16, rightPanel.Y + 50), UiTheme.TextDim);
        }
        else
        {
            sb.DrawString(theme.Small, "(room missing - playtest disabled)",
                          new Vector2(rightPanel.X + 16, rightPanel.Y + 50), UiTheme.Accent);
        }
        CreatorShell.DrawSectionHeading(sb, theme, "PLACEMENTS", rightPanel.X + 16, rightPanel.Y + 90);
        sb.DrawString(theme.Body, $"{doc.Placements.Count} enemies placed",
                      new Vector2(rightPanel.X + 16, rightPanel.Y + 118), UiTheme.Text);

        // Right panel: ACTIONS summary + selected action editor.
        CreatorShell.DrawSectionHeading(sb, theme, "ACTIONS", rightPanel.X + 16, rightPanel.Y + 164);
        sb.DrawString(theme.Body, $"{doc.Actions.Count} actions on the timeline",
            new Vector2(rightPanel.X + 16, rightPanel.Y + 192), UiTheme.Text);
        // The index is range-checked because an undo can shrink the action list under the
        // selection.
        if (_selectedAction >= 0 && _selectedAction < doc.Actions.Count)
        {
            EncounterActionData sel = doc.Actions[_selectedAction];
            DrawRowButton(sb, theme, ActionRowRect(0), $"time {sel.Time:0}s");
            DrawStepper(sb, theme, ActionRowRect(0));
            DrawRowButton(sb, theme, ActionRowRect(1), ActionLabel(sel.ActionId));
            string target = string.IsNullOrEmpty(sel.TargetId) ? "(no target)" : sel.TargetId;
            DrawRowButton(sb, theme, ActionRowRect(2), UiTheme.Ellipsize(theme.Small, target, ActionRowRect(2).Width - 16));
            if (sel.ActionId == "set_current_strength")
            {
                DrawRowButton(sb, theme, ActionRowRect(3), $"strength {sel.Value:0}");
                DrawStepper(sb, theme, ActionRowRect(3));
            }
            Rectangle deleteRow = ActionRowRect(4);
            UiTextures.FillRect(sb, deleteRow, new Color(46, 28, 30));
            UiTextures.OutlineRect(sb, deleteRow, 1, UiTheme.Danger);
            sb.DrawString(theme.Small, "delete action", new Vector2(deleteRow.X + 8, deleteRow.Y + 6), UiTheme.Danger);
        }
        // Problems are listed from 402 px below the panel top (the action rows start at 232, plus
        // 170), 22 px per line, and stop 40 px above the panel bottom.
        int problemsY = rightPanel.Y + 232 + 170;
        foreach (string problem in ActionProblems())
        {
            if (problemsY > rightPanel.Bottom - 40)
            {
                break;
            }
            sb.DrawString(theme.Small, "• " + problem, new Vector2(rightPanel.X + 16, problemsY),
                new Color(230, 190, 80));
            problemsY += 22;
        }

        // Right panel: PUBLISH status strip.
        CreatorShell.DrawSectionHeading(sb, theme, "PUBLISH", rightPanel.X + 16, rightPanel.Y + 580);
        if (_publishStatus.Length > 0)
        {
            // While a publish runs, the stored status is replaced by "publishing..."; with no
            // status text the strip is left blank.
            string status = _publishTask == null ? _publishStatus : "publishing...";
            sb.DrawString(theme.Small, status, new Vector2(rightPanel.X + 16, rightPanel.Y + 608),
                UiTheme.TextDim);
        }

        Rectangle actionStrip = StripRect();
        UiTextures.FillRect(sb, actionStrip, UiTheme.Panel);
        UiTextures.FillRect(sb, new Rectangle(actionStrip.X, actionStrip.Y, actionStrip.Width, 1), UiTheme.PanelBorder);

        // Timeline lane across the bottom strip.
        Rectangle timeline = TimelineLane();
        float visibleMax = TimelineMax();
        // A tick every 5 seconds up to the visible maximum; the 0.01 margin keeps the last tick
        // despite float accumulation.
        for (float t = 0f; t <= visibleMax + 0.01f; t += 5f)
        {
            int x = (int)TimeToX(t);
            UiTextures.FillRect(sb, new Rectangle(x, timeline.Bottom - 8, 1, 8), UiTheme.PanelBorder);
            sb.DrawString(theme.Small, $"{(int)t}s", new Vector2(x + 3, timeline.Bottom - 14), UiTheme.TextDim);
        }
        for (int i = 0; i < doc.Actions.Count; i++)
        {
            Rectangle chip = ActionChipRect(i);
            bool selected = i == _selectedAction;
            Color chipColor = selected ? new Color(48, 42, 66) : new Color(30, 32, 44);
            UiTextures.FillRect(sb, chip, chipColor);
            UiTextures.OutlineRect(sb, chip, selected ? 2 : 1, selected ? UiTheme.Accent : (i == _hoverAction ? UiTheme.SoulGlow : UiTheme.PanelBorder));
            string chipLabel = ActionChipLabel(doc.Actions[i]);
            Vector2 chipSize = theme.Small.MeasureString(chipLabel);
            sb.DrawString(theme.Small, chipLabel, new Vector2(chip.X + chip.Width / 2 - chipSize.X / 2f, chip.Y + 4),
                selected ? UiTheme.Text : UiTheme.TextDim);
        }

        string hint = "LMB place / drag   RMB remove   1-5 enemy   timeline: LMB add action, drag to move, RMB delete";
        sb.DrawString(theme.Small, hint, new Vector2(actionStrip.X + 8, actionStrip.Bottom - 20), UiTheme.TextDim);

        if (_toastTimer > 0 && _toast.Length > 0)
        {
            Vector2 size = theme.Body.MeasureString(_toast);
            sb.DrawString(theme.Body, _toast, new Vector2(960 - size.X / 2f, actionStrip.Y - 34), UiTheme.Accent);
        }

        string roomLabel = room != null && !string.IsNullOrWhiteSpace(room.Name) ? room.Name! : "?";
        CreatorStatusBar bar = _editShell.Status;
        // Status bar fields are refreshed every draw, so they always reflect the current dirty
        // flag and counts.
        bar.StateText = _dirty ? "Unsaved" : "Saved";
        bar.StateColor = _dirty ? UiTheme.Accent : UiTheme.Ok;
        bar.StatsText = $"{doc.Placements.Count} placements | {doc.Actions.Count} actions | room: {roomLabel}";
        _editShell.HeaderStatus = _dirty ? "Unsaved changes" : "";
        _editShell.DrawOverlay(sb);
        _backDialog.Draw(sb, theme);
    }

    private static void DrawRowButton(SpriteBatch sb, UiTheme theme, Rectangle row, string text)
    {
        UiTextures.FillRect(sb, row, new Color(30, 32, 44));
        UiTextures.OutlineRect(sb, row, 1, UiTheme.PanelBorder);
        Vector2 size = theme.Small.MeasureString(text);
        // Text is centered horizontally in the row and sits 6 px below its top.
        sb.DrawString(theme.Small, text, new Vector2(row.X + row.Width / 2 - size.X / 2f, row.Y + 6), UiTheme.Text);
    }

    private static void DrawStepper(SpriteBatch sb, UiTheme theme, Rectangle row)
    {
        // The minus and plus buttons are 40 px squares at the row's two ends, drawn over the row
        // button that the click test checks after them.
        Rectangle minus = StepperMinusRect(row);
        Rectangle plus = StepperPlusRect(row);
        UiTextures.FillRect(sb, minus, new Color(40, 42, 58));
        UiTextures.OutlineRect(sb, minus, 1, UiTheme.PanelBorder);
        UiTextures.FillRect(sb, plus, new Color(40, 42, 58));
        UiTextures.OutlineRect(sb, plus, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Small, "-",
            new Vector2(minus.X + minus.Width / 2 - theme.Small.MeasureString("-").X / 2f, minus.Y + 6), UiTheme.Text);
        sb.DrawString(theme.Small, "+",
            new Vector2(plus.X + plus.Width / 2 - theme.Small.MeasureString("+").X / 2f, plus.Y + 6), UiTheme.Text);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Later calls return at once; only the grid texture needs releasing.
        _disposed = true;
        _gridTex?.Dispose();
        _gridTex = null;
    }

    // ---- action timeline + per-action editing -------------------------------------

    private Rectangle StripRect() => _editShell.Layout.BottomStrip(ActionStripHeight);
    private Rectangle TimelineLane()
    {
        Rectangle strip = StripRect();
        // The lane is inset 8 px into the strip and is 40 px tall; the hint text uses the bottom
        // of the strip.
        return new Rectangle(strip.X + 8, strip.Y + 8, strip.Width - 16, 40);
    }

    private float TimelineMax()
    {
        EncounterDocument? doc = _doc;
        float maxTime = 0f;
        if (doc != null)
        {
            foreach (EncounterActionData action in doc.Actions)
            {
                maxTime = Math.Max(maxTime, action.Time);
            }
        }
        // Always at least 5 seconds past the latest action, rounded up to a multiple of 5. A
        // latest action at 23 s gives (23 + 5) / 5 = 5.6, rounded up to 6 × 5 = 30; no actions
        // gives 5, raised to 15.
        return Math.Max(TimelineMinSeconds, MathF.Ceiling((maxTime + 5f) / 5f) * 5f);
    }

    private float TimeToX(float time)
    {
        Rectangle lane = TimelineLane();
        // Linear map from seconds to x across the lane. Because TimelineMax grows with the latest
        // action, every chip shifts when the span grows.
        return lane.X + (time / TimelineMax()) * lane.Width;
    }
    private float XToTime(float x)
    {
        Rectangle lane = TimelineLane();
        // Inverse of TimeToX, clamped to the lane span so clicks in the margins snap to 0 or the
        // maximum.
        return Math.Clamp(((x - lane.X) / lane.Width) * TimelineMax(), 0f, TimelineMax());
    }

    private Rectangle ActionChipRect(int index)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return Rectangle.Empty;
        }
        Rectangle lane = TimelineLane();
        const int chipWidth = 84, chipHeight = 24;
        // Chips are 84 × 24, centered on their time and sitting 8 px into the lane.
        int left = (int)(TimeToX(doc.Actions[index].Time) - chipWidth / 2f);
        return new Rectangle(left, lane.Y + 8, chipWidth, chipHeight);
    }

    private int ActionChipAt(Vector2 refPos)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || !TimelineLane().Contains(refPos))
        {
            return -1;
        }
        // The lowest index wins where chips overlap, even though higher-index chips are drawn on
        // top.
        for (int i = 0; i < doc.Actions.Count; i++)
        {
            if (ActionChipRect(i).Contains(refPos))
            {
                return i;
            }
        }
        return -1;
    }

    private static string ActionLabel(string actionId)
    {
        // Long label for the panel's kind row; unknown ids are shown as they are, and an empty id
        // as "(none)".
        return actionId switch
        {
            "enable_liquid_source" => "enable source",
            "disable_liquid_source" => "disable source",
            "enable_liquid_drain" => "enable drain",
            "disable_liquid_drain" => "disable drain",
            "set_current_strength" => "set current strength",
            _ => string.IsNullOrEmpty(actionId) ? "(none)" : actionId,
        };
    }

    private static string ActionChipLabel(EncounterActionData action)
    {
        // Short chip label; strength actions show their value, and any other unknown id shows "?".
        string kind = action.ActionId switch
        {
            "enable_liquid_source" => "src on",
            "disable_liquid_source" => "src off",
            "enable_liquid_drain" => "drain on",
            "disable_liquid_drain" => "drain off",
            "set_current_strength" => $"cur {action.Value:0}",
            _ => "?",
        };
        return kind;
    }

    /// <summary>Target ids the action's type can legally point at in the loaded room.</summary>
    private List<string> TargetsFor(string actionId)
    {
        // Returns an empty list when the room is missing or the action id is not one of the five
        // kinds below. Callers treat empty as "nothing to target".
        var targets = new List<string>();
        RoomDocument? room = _roomDoc;
        if (room == null)
        {
            return targets;
        }
        switch (actionId)
        {
            case "enable_liquid_source":
            case "disable_liquid_source":
                foreach (LiquidSourceData source in room.LiquidSources)
                {
                    targets.Add(source.Id);
                }
                break;
            case "enable_liquid_drain":
            case "disable_liquid_drain":
                foreach (LiquidDrainData drain in room.LiquidDrains)
                {
                    targets.Add(drain.Id);
                }
                break;
            case "set_current_strength":
                foreach (LiquidCurrentData current in room.LiquidCurrents)
                {
                    targets.Add(current.Id);
                }
                break;
        }
        return targets;
    }

    private static List<EncounterActionData> CloneActions(List<EncounterActionData> source)
    {
        var copy = new List<EncounterActionData>(source.Count);
        foreach (EncounterActionData action in source)
        {
            copy.Add(action.Clone());
        }
        return copy;
    }

    /// <summary>
    /// Same single-snapshot rule as BeginGesture, applied to the action list.
    /// </summary>
    private void BeginActionGesture()
    {
        if (_doc != null && _actionGestureBefore == null)
        {
            _actionGestureBefore = CloneActions(_doc.Actions);
        }
    }

    private void CommitActionGesture()
    {
        EncounterDocument? doc = _doc;
        if (doc == null || _actionGestureBefore == null)
        {
            _actionGestureBefore = null;
            _dragActionIndex = -1;
            return;
        }
        // One undo entry for the whole action gesture, including panel clicks, which open a
        // gesture and are committed on release.
        _commands.Execute(new EncounterActionEditCommand(doc, _actionGestureBefore, CloneActions(doc.Actions)));
        _actionGestureBefore = null;
        _dragActionIndex = -1;
    }

    private void AddActionAtTime(float time)
    {
        EncounterDocument? doc = _doc;
        if (doc == null)
        {
            return;
        }
        // Kinds are tried in this order and the first with a target in the room wins. A room with
        // only drains gets enable_liquid_drain on its first drain.
        string[] kindCycle =
        {
            "enable_liquid_source", "disable_liquid_source",
            "enable_liquid_drain", "disable_liquid_drain",
            "set_current_strength",
        };
        foreach (string kind in kindCycle)
        {
            List<string> targets = TargetsFor(kind);
            if (targets.Count == 0)
            {
                continue;
            }
            // The gesture opens only once a kind is found, so a room with no liquid objects
            // records nothing.
            BeginActionGesture();
            doc.Actions.Add(new EncounterActionData
            {
                Time = MathF.Round(time),
                ActionId = kind,
                TargetId = targets[0],
                Value = kind == "set_current_strength" ? 60f : 0f,
            });
            _selectedAction = doc.Actions.Count - 1;
            Ctx.Audio.PlaySfx("ui_confirm");
            return;
        }
        Toast("The room has no liquid objects to target.");
    }

    private void RemoveAction(int index)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return;
        }
        List<EncounterActionData> before = CloneActions(doc.Actions);
        doc.Actions.RemoveAt(index);
        _commands.Execute(new EncounterActionEditCommand(doc, before, CloneActions(doc.Actions)));
        // The selection is clamped to the shrunken list. With three actions and the third
        // selected, removing it selects the second; removing an earlier action leaves the same
        // index pointing at the next one.
        if (_selectedAction >= doc.Actions.Count)
        {
            _selectedAction = doc.Actions.Count - 1;
        }
        Ctx.Audio.PlaySfx("ui_confirm");
    }

    private void CycleActionKind(int index)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return;
        }
        string[] kindCycle =
        {
            "enable_liquid_source", "disable_liquid_source",
            "enable_liquid_drain", "disable_liquid_drain",
            "set_current_strength",
        };
        BeginActionGesture();
        // IndexOf returns -1 for an unknown id, so the cycle restarts at the first kind; the last
        // kind wraps back to the first.
        int currentKind = Array.IndexOf(kindCycle, doc.Actions[index].ActionId);
        doc.Actions[index].ActionId = kindCycle[(currentKind + 1) % kindCycle.Length];
        List<string> newTargets = TargetsFor(doc.Actions[index].ActionId);
        // The target resets to the first valid one for the new kind, or to empty when the room has
        // none, which ActionProblems then reports.
        doc.Actions[index].TargetId = newTargets.Count > 0 ? newTargets[0] : "";
        // Switching to strength with no positive value gives it the same 60 default that new
        // actions get.
        if (doc.Actions[index].ActionId == "set_current_strength" && doc.Actions[index].Value <= 0)
        {
            doc.Actions[index].Value = 60f;
        }
        Ctx.Audio.PlaySfx("ui_navigate");
    }

    private void CycleActionTarget(int index)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return;
        }
        List<string> targets = TargetsFor(doc.Actions[index].ActionId);
        if (targets.Count == 0)
        {
            return;
        }
        BeginActionGesture();
        // An unknown or stale target has index -1, so the next click picks the first valid target.
        int current = targets.IndexOf(doc.Actions[index].TargetId);
        doc.Actions[index].TargetId = targets[(current + 1) % targets.Count];
        Ctx.Audio.PlaySfx("ui_navigate");
    }

    private void AdjustActionTime(int index, float delta)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return;
        }
        BeginActionGesture();
        // Steps are rounded to whole seconds and clamped to the visible span. Since the span
        // always extends 5 s past the latest action, repeated plus clicks can keep extending it.
        doc.Actions[index].Time = Math.Clamp(MathF.Round(doc.Actions[index].Time + delta), 0f, TimelineMax());
        Ctx.Audio.PlaySfx("ui_navigate");
    }

    private void AdjustActionValue(int index, float delta)
    {
        EncounterDocument? doc = _doc;
        if (doc == null || index < 0 || index >= doc.Actions.Count)
        {
            return;
        }
        BeginActionGesture();
        // Strength moves in steps of 10 within 0 to 500.
        doc.Actions[index].Value = Math.Clamp(MathF.Round(doc.Actions[index].Value + delta), 0f, 500f);
        Ctx.Audio.PlaySfx("ui_navigate");
    }

    private Rectangle ActionRowRect(int row)
    {
        Rectangle panel = _editShell.Layout.RightPanel;
        // Panel rows sit 34 px apart starting 232 px below the panel top, and are 28 px tall; the
        // draw code and the click handling share this layout.
        return new Rectangle(panel.X + 16, panel.Y + 232 + row * 34, panel.Width - 32, 28);
    }
    private static Rectangle StepperMinusRect(Rectangle row) => new Rectangle(row.X, row.Y, 40, row.Height);
    private static Rectangle StepperPlusRect(Rectangle row) => new Rectangle(row.Right - 40, row.Y, 40, row.Height);

    /// <summary>
    /// Builds warnings for the right panel, one per action at most, numbered from 1. An unknown
    /// action id skips the target checks; a known one is flagged when the room has nothing of its
    /// kind or its target id is not among those present.
    /// </summary>
    private List<string> ActionProblems()
    {
        var problems = new List<string>();
        EncounterDocument? doc = _doc;
        if (doc == null)
        {
            return problems;
        }
        for (int i = 0; i < doc.Actions.Count; i++)
        {
            EncounterActionData action = doc.Actions[i];
            string prefix = $"#{i + 1}";
            if (!LiquidActions.IsKnown(action.ActionId))
            {
                problems.Add(prefix + ": unknown action '" + action.ActionId + "'");
                continue;
            }
            List<string> targets = TargetsFor(action.ActionId);
            if (targets.Count == 0)
            {
                problems.Add(prefix + ": room has no target for " + ActionLabel(action.ActionId));
            }
            else if (!targets.Contains(action.TargetId))
            {
                problems.Add(prefix + ": missing target '" + action.TargetId + "'");
            }
        }
        return problems;
    }
}
