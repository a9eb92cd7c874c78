/*
 * Runs a two-mode room editor screen: Browse lists a New Room card, saved drafts and downloaded
 * rooms, and Edit paints terrain cells and places liquid regions, sources, drains and currents on
 * a scaled grid. Update sends input either to the browse grid or to UpdateEdit. UpdateEdit polls a
 * pending publish, handles shortcuts and the name field, hit-tests the panel controls and then the
 * canvas. Draw renders the baked terrain texture in its own batch before the UI batch. Committed
 * edits go through the CommandStack, whose Changed event bumps _stamp, marks the room dirty, drops
 * the liquid preview and reruns validation. Edits need a document opened by StartEditing; with
 * _doc null, UpdateEdit returns without acting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Core;
using Melreren.Creator.Domain;
using Melreren.Creator.Editor;
using Melreren.Creator.Mapping;
using Melreren.Creator.Materials;
using Melreren.Creator.Persistence;
using Melreren.Creator.Runtime;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Input;
using Melreren.Liquids;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Room Forge Studio: the room tab's creator workspace. A grid browser lists
/// drafts plus downloaded rooms; the manual editor paints a grid of creator
/// terrain materials (LMB paint, RMB erase) with undo/redo history, liquid
/// objects, a Simulate Collapse pass, save and publish.
/// </summary>
public class RoomForgeScreen : Screen, IDisposable
{
    /// <summary>
    /// Seconds the Simulate Collapse fade lasts; _breakingTimer starts at this value and DrawEdit
    /// divides by it to get the fade alpha.
    /// </summary>
    private const float BreakingFade = 0.5f;
    /// <summary>
    /// Upper bound in characters on a typed room name; UpdateEdit truncates input at this length.
    /// The same value is also used as a pixel size for the swatches and as the width inset of
    /// right-panel rows.
    /// </summary>
    private const int MaxNameLength = 32;
    /// <summary>
    /// Gap in reference pixels between the workspace edge and the painted canvas, on every side.
    /// </summary>
    private const int CanvasPad = 8;
    private const int SwatchH = 52;
    private const int SwatchTop = 48;
    private const int LiquidSectionTop = 436;
    private const int ToolBtnH = 34;
    /// <summary>
    /// Number of simulator ticks one Preview runs before the resulting grid is shown; it is also
    /// the divisor for the per-tick time.
    /// </summary>
    private const int PreviewTicks = 150;
    /// <summary>
    /// Browse shows the card library; Edit shows the editor around a loaded _doc.
    /// </summary>
    private enum Mode { Browse, Edit }
    /// <summary>
    /// Current terrain drag: Paint while LMB is held, Erase while only RMB is held, None when
    /// neither is held.
    /// </summary>
    private enum StrokeMode { None, Paint, Erase }
    /// <summary>
    /// Canvas tools. The enum order must match ToolLabels and ToolBtnRect indices, because a tool
    /// button click casts its index straight to this enum.
    /// </summary>
    private enum LiquidTool { Terrain, Paint, Source, Drain, Current }
    /// <summary>
    /// Color for cells with no material. It is used both as the canvas backing fill and as the
    /// texel color of empty cells in the baked texture.
    /// </summary>
    private static readonly Color EmptyCell = new Color(13, 14, 20);
    private static readonly string[] ToolLabels = { "Terrain", "Paint", "Source", "Drain", "Current" };

    // Forge-styled shell state. Browse is the full-width library layout;
    // editor chrome is the workspace frame around the 12px-cell grid.
    private readonly CreatorShell _shell;
    /// <summary>
    /// Browse uses a full-width layout, and the edit shell below uses the editor layout with side
    /// panels. Both are built against a 1920x1080 reference space.
    /// </summary>
    private readonly CreatorLayout _browseLayout;
    private readonly CreatorShell _editShell;
    private readonly CreatorLayout _editLayout;
    private readonly MenuBackdrop _backdrop = new MenuBackdrop();
    private readonly ConfirmationDialog _backDialog = new ConfirmationDialog();
    /// <summary>
    /// Undo/redo history. A terrain stroke, a collapse pass and each liquid change each enter it as
    /// one command.
    /// </summary>
    private readonly CommandStack _commands = new CommandStack();
    /// <summary>
    /// Pending terrain stroke keyed by cell index row*Columns+column. Each entry holds the value
    /// the cell had when the stroke first touched it and the latest value painted. The dictionary
    /// is cleared on commit.
    /// </summary>
    private readonly Dictionary<int, (string OldId, string NewId)> _stroke =
        new Dictionary<int, (string, string)>();
    private readonly CreatorScroller _browseScroll = new CreatorScroller();
    /// <summary>
    /// One entry per browse card: the title, the draft id (Guid.Empty for the New and downloaded
    /// cards), flags that pick the title color and caption, and the action run when the card is
    /// opened.
    /// </summary>
    private readonly List<(string Title, Guid Id, bool New, bool Downloaded, Action Open)> _cards =
        new List<(string, Guid, bool, bool, Action)>();

    private int _cardSelected;
    private Mode _mode = Mode.Browse;
    /// <summary>
    /// Tab requested while the editor was open. It is held until ConfirmExit so the unsaved-changes
    /// prompt can run first.
    /// </summary>
    private int? _pendingNav;
    private RoomDocument _doc;
    private bool _dirty;
    private Task<PublishResult> _publishTask;
    /// <summary>
    /// Edit counter. EnsureGridTexture rebakes when it differs from _bakeStamp, which starts at -1
    /// so the first draw always bakes.
    /// </summary>
    private int _stamp;
    private int _bakeStamp = -1;
    private Texture2D _gridTex;
    private string _materialId = CreatorMaterials.All[0].Id;
    /// <summary>
    /// Cell under the mouse this frame, or null when the mouse is off the grid.
    /// </summary>
    private (int X, int Y)? _hoverCell;
    /// <summary>
    /// Last cell sampled by the current drag. It is shared by terrain strokes and the liquid Paint
    /// tool, so a fast drag can be filled in with a line from it.
    /// </summary>
    private (int X, int Y)? _lastCell;
    private StrokeMode _strokeMode = StrokeMode.None;
    private string _publishStatus = "";
    private float _toastTimer;
    private string _toast = "";
    private bool _nameEditing;
    private string _nameDraft = "";
    /// <summary>
    /// Cells removed by the last collapse, each with its old material, drawn fading out for
    /// BreakingFade seconds.
    /// </summary>
    private readonly List<(int X, int Y, string Id)> _breaking = new List<(int, int, string)>();
    private float _breakingTimer;
    private float _time;
    private LiquidTool _liquidTool = LiquidTool.Terrain;
    private string _liquidKindId = "water";
    /// <summary>
    /// Selected liquid object: Type 0 is a source, 1 a drain and 2 a current, with Index pointing
    /// into the matching list on _doc.
    /// </summary>
    private (int Type, int Index)? _liquidSelection;
    /// <summary>
    /// Liquid snapshot taken when a Paint drag starts; a non-null value means a liquid stroke is in
    /// progress.
    /// </summary>
    private LiquidSnapshot _liquidStrokeBefore;
    private bool _liquidStrokeChanged;
    /// <summary>
    /// Start and end cells of a Current drag. The end stays null until a frame in which the button
    /// is still held over a cell.
    /// </summary>
    private (int X, int Y)? _currentDragStart;
    private (int X, int Y)? _currentDragEnd;
    /// <summary>
    /// Grid from the last Preview run. Any command clears it, so results for an older state are not
    /// drawn over an edited room.
    /// </summary>
    private LiquidGrid _previewGrid;
    private double _previewAvgMs;
    private List<LiquidValidationIssue> _validationIssues = new List<LiquidValidationIssue>();
    private Rectangle _canvasRect;
    /// <summary>
    /// Reference-to-canvas scale. A 1608x720 reference area maps onto _canvasRect, so one 12px cell
    /// becomes 12*scale pixels.
    /// </summary>
    private Vector2 _canvasScale;
    private bool _disposed;

    public RoomForgeScreen(GameContext ctx) : base(ctx)
    {
        _backdrop.Init();
        // Layout sizes are in a 1920x1080 reference space; UiTransform.WindowToRef maps mouse
        // positions into it.
        _browseLayout = CreatorLayout.BuildFullWidth(1920, 1080, SwatchTop, 44);
        _shell = new CreatorShell(ctx, _browseLayout);
        // Browse-mode tab clicks navigate at once, since no open document can be lost there.
        _shell.Setup(1, tab => NavigateToTab(tab));

        _editLayout = CreatorLayout.BuildEditor(1920, 1080, 0.16f, 0.19f, 40);
        _editShell = new CreatorShell(ctx, _editLayout);
        // In the editor a click on tab 1 is ignored. Any other tab is stored and routed through
        // RequestBack, so unsaved changes can be confirmed before leaving.
        _editShell.Setup(1, tab =>
        {
            if (tab == 1) return;
            _pendingNav = tab;
            RequestBack();
        });
        Rectangle cArea = _editLayout.Workspace;
        // The canvas is the workspace inset by CanvasPad on each side.
        _canvasRect = new Rectangle(
            cArea.X + CanvasPad, cArea.Y + CanvasPad,
            cArea.Width - 2 * CanvasPad, cArea.Height - 2 * CanvasPad);
        // Example: a 1608-pixel-wide canvas gives scale 1, so each cell is 12 pixels; an
        // 804-pixel-wide one gives 0.5 and 6-pixel cells.
        _canvasScale = new Vector2(
            _canvasRect.Width / 1608f,
            _canvasRect.Height / 720f);
        CreatorStatusBar status = _editShell.Status;
        status.StateText = "Ready";
        status.StateColor = UiTheme.Ok;
        // The status-bar Undo and Redo call the stack directly. The keyboard paths in UpdateEdit
        // also show a toast.
        status.AddAction("Undo", () => _commands.Undo(), "Undo last change (Ctrl+Z)");
        status.AddAction("Redo", () => _commands.Redo(), "Redo (Ctrl+Y)");
        status.AddAction("Simulate", SimulateCollapse, "Simulate terrain collapse");
        status.AddAction("Preview", RunLiquidPreview, "Run a 10s headless liquid simulation and show the result on the canvas");
        status.AddAction("Clear Preview", ClearLiquidPreview, "Remove the liquid preview overlay");
        status.AddAction("Save", SaveRoom, "Save room (Ctrl+S)");
        // The playtest receives a Clone of the document rather than _doc itself.
        status.AddAction("Playtest", () =>
        {
            RoomDocument d = _doc;
            if (d != null) OnPlaytest?.Invoke(d.Clone());
        }, "Launch playtest");

        // ConfirmExit runs on Leave; Stay only plays a sound and leaves the editor open.
        _backDialog.OnYes = ConfirmExit;
        _backDialog.OnNo = () => Ctx.Audio.PlaySfx("ui_back", 1f);
        // Runs whenever the command stack reports a change. It bumps the stamp so the terrain
        // texture rebakes and marks the room dirty. It also drops a preview that no longer
        // matches, drops a selection whose index fell off its list, and reruns validation.
        _commands.Changed += () =>
        {
            _stamp++;
            _dirty = true;
            _previewGrid = null;
            ClampLiquidSelection();
            RefreshValidation();
        };
    }

    /// <summary>
    /// Screen handed to OnBackNavigate when Back is pressed in browse; this screen itself is used
    /// if it is unset.
    /// </summary>
    public Screen ReturnTo { get; set; }
    public Action<Screen> OnBackNavigate { get; set; }
    /// <summary>Switch to a top-tab screen.</summary>
    public Action<int> OnTabNavigate { get; set; }
    /// <summary>Launch a playtest of the given room.</summary>
    public Action<RoomDocument> OnPlaytest { get; set; }

    /// <summary>
    /// In browse mode the cards are rebuilt on each entry, so new drafts and downloads appear. In
    /// edit mode the open document is left untouched.
    /// </summary>
    public override void OnEnter()
    {
        if (_mode == Mode.Browse)
            RebuildBrowseCards();
    }

    private void NavigateToTab(int tab)
    {
        OnTabNavigate?.Invoke(tab);
    }

    private void RebuildBrowseCards()
    {
        // Card order is New Room first, then saved drafts from the repository, then downloaded
        // rooms.
        _cards.Clear();
        _cards.Add(("New Room", Guid.Empty, true, false,
            () => StartEditing(RoomDocument.CreateDefault(), isNew: true)));
        foreach (ContentSummary draft in Ctx.CreatorRepository.List(CreatorContentType.Room))
        {
            // Each card's Open lambda captures its own copy and opens that draft id.
            ContentSummary captured = draft;
            _cards.Add((string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed room" : draft.Name, draft.Id,
                false, false, () => OpenDraft(captured.Id)));
        }
        foreach (RoomDocument room in Ctx.CreatorDownload.ListDownloadedRooms())
        {
            RoomDocument captured = room;
            // Downloaded cards carry Guid.Empty and only launch a playtest with the room object.
            _cards.Add((room.Name + " (downloaded)", Guid.Empty, false, true, () =>
            {
                // Playtest-only: downloaded rooms are never opened for editing.
                OnPlaytest?.Invoke(captured);
            }));
        }
        // Selection resets to the New Room card after every rebuild.
        _cardSelected = 0;
    }

    /// <summary>Open an existing saved room draft into the editor.</summary>
    public void OpenDraft(Guid id)
    {
        RoomDocument loaded = Ctx.CreatorRepository.Load<RoomDocument>(CreatorContentType.Room, id);
        // A null result means the draft could not be loaded; the screen stays in browse and shows
        // a toast.
        if (loaded == null)
        {
            Toast("Could not load that room.");
            return;
        }
        StartEditing(loaded, isNew: false);
    }

    private void StartEditing(RoomDocument doc, bool isNew)
    {
        // The editor works on the result of Clone, not on the document passed in. Changes reach
        // storage only through SaveRoom.
        _doc = doc.Clone();
        // Only new rooms with a blank name get an automatic name such as "Room 4".
        if (isNew && string.IsNullOrWhiteSpace(_doc.Name))
            _doc.Name = NextRoomName();
        // Clearing the history means Undo cannot reach back into a previously opened document.
        _commands.Clear();
        _dirty = false;
        _stroke.Clear();
        _lastCell = null;
        _strokeMode = StrokeMode.None;
        _nameEditing = false;
        _breaking.Clear();
        _breakingTimer = 0f;
        _publishTask = null;
        // Liquid editor state is per-document: reset on open.
        _liquidTool = LiquidTool.Terrain;
        _liquidSelection = null;
        _liquidStrokeBefore = null;
        _currentDragStart = null;
        _currentDragEnd = null;
        _previewGrid = null;
        _previewAvgMs = 0d;
        RefreshValidation();
        // The publish status is read after _dirty is reset, so a freshly opened room reports "up
        // to date" when its saved copy is the one last published.
        _publishStatus = RefreshPublishStatus();
        _mode = Mode.Edit;
        // Forces a rebake of the terrain texture for the newly opened document.
        _stamp++;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        if (isNew) Toast("LMB paints, RMB erases, 1-7 picks a material. Liquids: pick a tool under Materials.");
    }

    private string RefreshPublishStatus()
    {
        // With no open room the publish section shows an empty status.
        if (_doc == null) return "";
        ContentSyncMeta meta = Ctx.CreatorSync.Load(CreatorContentType.Room, _doc.Id);
        // No sync record means the room was never published.
        if (meta == null) return "not published yet";
        // Local changes are reported when the room is unsaved, or when the SHA-256 hex of its
        // canonical body JSON differs from the hash stored at the last publish. Only a saved room
        // whose hash matches counts as up to date.
        return _dirty || RoomApiMapper.CanonicalBodyJson(_doc).GetSha256Hex() != meta.LastPublishedHash
            ? $"published v{meta.LastRemoteVersionNumber} - has local changes"
            : $"published v{meta.LastRemoteVersionNumber} - up to date";
    }

    private void Publish()
    {
        // Ignored without a document or while a publish is in flight. The task is polled, and its
        // result shown, from UpdateEdit.
        if (_doc == null || _publishTask != null) return;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        Toast("Publishing...");
        // The publish call is keyed by the document id rather than being handed the in-memory
        // document.
        _publishTask = Ctx.PublishCheckedAsync(CreatorContentType.Room, _doc.Id, () => Ctx.CreatorPublish.PublishRoomAsync(_doc.Id));
    }

    /// <summary>
    /// Example: three saved drafts give "Room 4".
    /// </summary>
    private string NextRoomName() =>
        $"Room {Ctx.CreatorRepository.List(CreatorContentType.Room).Count + 1}";

    /// <summary>
    /// Commits the name typed into the header field. The name is trimmed and may end up empty, and
    /// the room is marked dirty only when the name actually differs.
    /// </summary>
    private void CommitName()
    {
        if (_doc != null)
        {
            string trimmed = _nameDraft.Trim();
            if (trimmed != _doc.Name) { _doc.Name = trimmed; _dirty = true; }
        }
        _nameEditing = false;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    /// <summary>
    /// Drops the open document and returns to the library, rebuilding the cards so a just-saved
    /// draft appears. Unsaved work is checked earlier, in RequestBack, before ConfirmExit reaches
    /// this.
    /// </summary>
    private void GoToBrowse()
    {
        _doc = null;
        _mode = Mode.Browse;
        RebuildBrowseCards();
    }

    /// <summary>
    /// Positions floor the scaled offsets while sizes round up, so neighbouring cells meet or
    /// overlap by a pixel instead of leaving gaps. Example: scale 0.9 gives 11-pixel cells (ceiling
    /// of 10.8) at x offsets 0, 10 and 21.
    /// </summary>
    private static Rectangle CellRect(Rectangle canvas, Vector2 scale, int column, int row)
        => new Rectangle(
            canvas.X + (int)(column * 12 * scale.X),
            canvas.Y + (int)(row * 12 * scale.Y),
            (int)Math.Ceiling(12f * scale.X),
            (int)Math.Ceiling(12f * scale.Y));

    /// <summary>
    /// Maps a reference-space point to a grid cell, or returns null when the point is off the
    /// canvas or outside the document's Columns x Rows.
    /// </summary>
    private (int X, int Y)? CellAt(Vector2 refPos)
    {
        RoomDocument doc = _doc;
        if (doc == null || !_canvasRect.Contains(refPos)) return null;
        // Reverses the CellRect mapping. Example: with scale 0.5, a point 40 pixels right of the
        // canvas edge gives 40/0.5/12 = 6.67, truncated to column 6.
        int column = (int)((refPos.X - _canvasRect.X) / _canvasScale.X / 12f);
        int row = (int)((refPos.Y - _canvasRect.Y) / _canvasScale.Y / 12f);
        // The canvas is sized from the layout, not from the document, so points inside it can
        // still fall outside the grid.
        if (column < 0 || row < 0 || column >= doc.Columns || row >= doc.Rows) return null;
        return (column, row);
    }

    /// <summary>
    /// Paints one cell into the open stroke without creating a command; CommitStroke later turns
    /// the whole stroke into one undo step. Passing null erases the cell.
    /// </summary>
    private void ApplyCell(int column, int row, string materialId)
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        string current = doc.GetCell(column, row);
        // Samples that change nothing leave the stroke untouched, so holding the mouse on one cell
        // records nothing extra.
        if (current == materialId) return;
        int index = row * doc.Columns + column;
        // The first touch records the cell's original value, and later touches only replace the
        // new value. Example: a cell holding A painted B then C records (A, C), so undo restores
        // A.
        if (!_stroke.TryGetValue(index, out (string OldId, string NewId) entry))
            _stroke[index] = (current, materialId);
        else
            _stroke[index] = (entry.OldId, materialId);
        doc.SetCell(column, row, materialId);
        // Marks the terrain texture out of date, so the next draw shows the change while the
        // stroke is still in progress.
        _stamp++;
        _dirty = true;
    }

    /// <summary>
    /// Bresenham line between two cells, so fast drags leave no gaps; both endpoints are included.
    /// Example: (0,0) to (3,1) starts with dx 3, dy -1 and err 2, and paints (0,0), (1,0), (2,1)
    /// and (3,1).
    /// </summary>
    private void ApplyLine(int c0, int r0, int c1, int r1, string materialId)
    {
        int dx = Math.Abs(c1 - c0), sx = c0 < c1 ? 1 : -1;
        int dy = -Math.Abs(r1 - r0), sy = r0 < r1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            ApplyCell(c0, r0, materialId);
            if (c0 == c1 && r0 == r1) break;
            // Doubling the error lets one integer test step in x, in y or in both per iteration.
            int doubled = 2 * err;
            if (doubled >= dy) { err += dy; c0 += sx; }
            if (doubled <= dx) { err += dx; r0 += sy; }
        }
    }

    /// <summary>
    /// Turns the pending stroke into one CellEditCommand. An empty stroke adds nothing to the
    /// history.
    /// </summary>
    private void CommitStroke()
    {
        RoomDocument doc = _doc;
        if (doc == null || _stroke.Count == 0) { _stroke.Clear(); return; }
        var changes = new List<CellChange>(_stroke.Count);
        foreach (KeyValuePair<int, (string OldId, string NewId)> entry in _stroke)
        {
            (string OldId, string NewId) pair = entry.Value;
            // Decodes the stroke key back into column and row, using the Columns of the same
            // document that built the key.
            changes.Add(new CellChange(entry.Key % doc.Columns, entry.Key / doc.Columns, pair.OldId, pair.NewId));
        }
        _stroke.Clear();
        // By this point the cells already hold their new values; the command carries both the old
        // and new values for undo and redo.
        _commands.Execute(new CellEditCommand(doc, changes));
    }

    private void SelectMaterial(string id)
    {
        // Reselecting the current material is silent.
        if (_materialId == id) return;
        _materialId = id;
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
    }

    // ---- Liquid editing ----

    private void RefreshValidation()
    {
        // Validation runs against the whole document. An empty list means either no open room or
        // no issues.
        _validationIssues = _doc != null
            ? LiquidValidator.Validate(_doc)
            : new List<LiquidValidationIssue>();
    }

    private void ClampLiquidSelection()
    {
        // Called after every command, because undo or redo can shrink the list the selection
        // indexes into. Only an index past the end clears the selection.
        if (_doc == null || _liquidSelection == null) return;
        (int type, int index) = _liquidSelection.Value;
        // Type 0 reads sources, 1 drains and anything else currents, matching the other type
        // switches in this class.
        int count = type == 0 ? _doc.LiquidSources.Count
            : type == 1 ? _doc.LiquidDrains.Count
            : _doc.LiquidCurrents.Count;
        if (index >= count) _liquidSelection = null;
    }

    private void SelectLiquid(int type, int index)
    {
        _liquidSelection = (type, index);
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
    }

    /// <summary>
    /// Ids are built from the current list count; for example, prefix "src" with two sources gives
    /// "src3".
    /// </summary>
    private static string NextLiquidId(string prefix, int count) => prefix + (count + 1);

    /// <summary>Mutates the selected liquid object and records one undo entry
    /// covering the whole rate/kind/direction adjustment.</summary>
    private void MutateLiquid(Action mutate)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null) return;
        // Snapshots taken before and after the mutation let a single command restore either state.
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        mutate();
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
    }

    /// <summary>One drag sample with the Paint tool: adds (or with RMB
    /// removes) the single cell in the region list. Empty cells only.</summary>
    private void ApplyLiquidCell(int column, int row, bool erasing)
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        if (doc.GetCell(column, row) != null) return; // solid terrain is not passable
        // The region ops report whether anything changed, and only then is the stroke marked. A
        // drag that changes nothing therefore leaves no undo entry.
        if (erasing
            ? LiquidRegionOps.SubtractCell(doc.LiquidRegions, column, row)
            : LiquidRegionOps.AddCell(doc.LiquidRegions, column, row, _liquidKindId))
            _liquidStrokeChanged = true;
    }

    private void CommitLiquidStroke()
    {
        // Ends a liquid Paint drag. The state is read and cleared first, so the next drag starts
        // fresh even when nothing is recorded.
        LiquidSnapshot before = _liquidStrokeBefore;
        _liquidStrokeBefore = null;
        bool changed = _liquidStrokeChanged;
        _liquidStrokeChanged = false;
        RoomDocument doc = _doc;
        if (before == null || !changed || doc == null) return;
        // One command covers the whole drag, from the snapshot taken at its first sample up to
        // now.
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
    }

    private void CreateSourceAt(int column, int row)
    {
        // Adds a source at the cell with the chosen liquid kind, records it as one command, and
        // selects it so the inspector opens on it.
        RoomDocument doc = _doc;
        if (doc == null) return;
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        doc.LiquidSources.Add(new LiquidSourceData
        {
            Id = NextLiquidId("src", doc.LiquidSources.Count),
            CellX = column,
            CellY = row,
            LiquidId = _liquidKindId
        });
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
        // The new source is last in the list, so its index is Count - 1.
        SelectLiquid(0, doc.LiquidSources.Count - 1);
    }

    private void CreateDrainAt(int column, int row)
    {
        // Adds a drain whose X and Y are the clicked cell. Its other fields are whatever
        // LiquidDrainData sets itself, and it is recorded and selected like a source.
        RoomDocument doc = _doc;
        if (doc == null) return;
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        doc.LiquidDrains.Add(new LiquidDrainData
        {
            Id = NextLiquidId("drn", doc.LiquidDrains.Count),
            X = column,
            Y = row
        });
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
        SelectLiquid(1, doc.LiquidDrains.Count - 1);
    }

    private void CreateCurrentBetween((int X, int Y) start, (int X, int Y) end)
    {
        // Builds the current zone as the inclusive rectangle between the two drag corners, with
        // the normalized drag vector as its direction. Example: start (2,5) and end (6,2) give X
        // 2, Y 2, Width 5, Height 4 and direction (4,-3)/5 = (0.8, -0.6).
        RoomDocument doc = _doc;
        if (doc == null) return;
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        Vector2 direction = new Vector2(end.X - start.X, end.Y - start.Y);
        // A zero vector has no length to divide by, so it is left as zero.
        if (direction != Vector2.Zero) direction.Normalize();
        doc.LiquidCurrents.Add(new LiquidCurrentData
        {
            Id = NextLiquidId("cur", doc.LiquidCurrents.Count),
            X = Math.Min(start.X, end.X),
            Y = Math.Min(start.Y, end.Y),
            Width = Math.Abs(end.X - start.X) + 1,
            Height = Math.Abs(end.Y - start.Y) + 1,
            DirectionX = direction.X,
            DirectionY = direction.Y
        });
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
        SelectLiquid(2, doc.LiquidCurrents.Count - 1);
    }

    private void DeleteLiquidAtCell(int type, int column, int row)
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        // Deletes the first object of the given type found at a cell. Sources match only their
        // exact cell, while drains and currents match when their Bounds contain it. Nothing
        // happens when no object is hit.
        int index = type switch
        {
            0 => IndexOf(doc.LiquidSources, s => s.CellX == column && s.CellY == row),
            1 => IndexOf(doc.LiquidDrains, d => d.Bounds.Contains(column, row)),
            _ => IndexOf(doc.LiquidCurrents, c => c.Bounds.Contains(column, row))
        };
        if (index < 0) return;
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        switch (type)
        {
            case 0: doc.LiquidSources.RemoveAt(index); break;
            case 1: doc.LiquidDrains.RemoveAt(index); break;
            default: doc.LiquidCurrents.RemoveAt(index); break;
        }
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
    }

    private static int IndexOf<T>(IReadOnlyList<T> list, Func<T, bool> match)
    {
        // Returns the first index whose item matches, or -1 when none does.
        for (int i = 0; i < list.Count; i++) if (match(list[i])) return i;
        return -1;
    }

    /// <summary>Preview: a headless 150-tick run of the draft, then the
    /// resulting grid is drawn over the canvas.</summary>
    private void RunLiquidPreview()
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        // If the build fails or yields a null simulator, the error is shown in a toast and any
        // earlier preview stays in place.
        if (!CreatorRoomRuntime.TryBuildPreviewSim(doc, out LiquidSimulator sim, out string error) || sim == null)
        {
            Toast("Preview failed: " + error);
            return;
        }
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The ticks run synchronously inside the button action; the stopwatch times only these
        // ticks, not the build.
        for (int tick = 0; tick < PreviewTicks; tick++) sim.Tick();
        watch.Stop();
        // The simulator's grid is kept and drawn until the next command or Clear Preview.
        _previewGrid = sim.Grid;
        // Example: 150 ticks in 300 ms give 2.00 ms per tick, a figure that also appears in the
        // status stats while the preview is shown.
        _previewAvgMs = watch.Elapsed.TotalMilliseconds / PreviewTicks;
        Toast($"Preview: {PreviewTicks} ticks in {watch.Elapsed.TotalMilliseconds:F0} ms ({_previewAvgMs:F2} ms/tick).");
    }

    private void ClearLiquidPreview()
    {
        // Clearing when no preview exists shows no toast.
        if (_previewGrid == null) return;
        _previewGrid = null;
        _previewAvgMs = 0d;
        Toast("Preview cleared.");
    }

    /// <summary>Canvas input for the four liquid object tools. Takes the
    /// already-computed hover cell; terrain editing lives with its own
    /// branch in UpdateEdit.</summary>
    private void UpdateLiquidCanvas((int X, int Y)? cell)
    {
        InputManager input = Ctx.Input;
        switch (_liquidTool)
        {
            case LiquidTool.Paint:
                // Paint: any held button continues the stroke. LMB adds liquid, and RMB alone
                // erases it.
                if (cell is (int pc, int pr) && (input.MouseLeftHeld || input.MouseRightHeld))
                {
                    // The first sample of a drag takes the before snapshot for the single undo
                    // entry.
                    if (_liquidStrokeBefore == null)
                        _liquidStrokeBefore = LiquidSnapshot.Capture(_doc);
                    // With both buttons held, LMB wins and the stroke adds.
                    bool erasing = !input.MouseLeftHeld;
                    // When the mouse skipped cells, the gap to the previous sample is filled with
                    // a line.
                    if (_lastCell is (int lc, int lr) && (lc != pc || lr != pr))
                        ApplyLiquidLine(lc, lr, pc, pr, erasing);
                    else
                        ApplyLiquidCell(pc, pr, erasing);
                    _lastCell = (pc, pr);
                }
                else if (_liquidStrokeBefore != null)
                {
                    // Releasing the buttons, or leaving the canvas with a button still held,
                    // commits the stroke.
                    CommitLiquidStroke();
                    _lastCell = null;
                }
                break;
            case LiquidTool.Source:
                // Clicking an existing source selects it instead of stacking a second source on
                // the same cell.
                if (input.MouseLeftPressed && cell is (int sc, int sr))
                {
                    int hit = IndexOf(_doc.LiquidSources, s => s.CellX == sc && s.CellY == sr);
                    if (hit >= 0) SelectLiquid(0, hit);
                    else CreateSourceAt(sc, sr);
                }
                else if (input.MouseRightPressed && cell is (int ec, int er))
                    DeleteLiquidAtCell(0, ec, er);
                break;
            case LiquidTool.Drain:
                // Drains are hit by their Bounds, so a click anywhere inside one selects it.
                if (input.MouseLeftPressed && cell is (int dc, int dr))
                {
                    int hit = IndexOf(_doc.LiquidDrains, d => d.Bounds.Contains(dc, dr));
                    if (hit >= 0) SelectLiquid(1, hit);
                    else CreateDrainAt(dc, dr);
                }
                else if (input.MouseRightPressed && cell is (int ec, int er))
                    DeleteLiquidAtCell(1, ec, er);
                break;
            case LiquidTool.Current:
                // Current is a press-drag-release gesture tracked across frames in
                // _currentDragStart and _currentDragEnd.
                if (cell is (int cc, int cr))
                {
                    if (_currentDragStart == null)
                    {
                        // A press on an existing zone selects it; a press on cells without a zone
                        // starts a new drag.
                        if (input.MouseLeftPressed)
                        {
                            int hit = IndexOf(_doc.LiquidCurrents, c => c.Bounds.Contains(cc, cr));
                            if (hit >= 0) SelectLiquid(2, hit);
                            else _currentDragStart = (cc, cr);
                        }
                    }
                    else if (input.MouseLeftHeld)
                        _currentDragEnd = (cc, cr);
                    else
                    {
                        (int X, int Y) start = _currentDragStart.Value;
                        (int X, int Y) end = _currentDragEnd ?? start;
                        // On release over the grid the drag ends. A click without movement leaves
                        // end equal to start and creates nothing.
                        _currentDragStart = null;
                        _currentDragEnd = null;
                        if (end != start) CreateCurrentBetween(start, end);
                    }
                }
                else if (!input.MouseLeftHeld)
                {
                    // Releasing off the canvas cancels the drag without creating a zone; while the
                    // button is still held off the canvas, the drag stays alive.
                    _currentDragStart = null;
                    _currentDragEnd = null;
                }
                break;
        }
    }

    private void ApplyLiquidLine(int c0, int r0, int c1, int r1, bool erasing)
    {
        // Same Bresenham stepping as ApplyLine, applying liquid cells instead of terrain.
        int dx = Math.Abs(c1 - c0), sx = c0 < c1 ? 1 : -1;
        int dy = -Math.Abs(r1 - r0), sy = r0 < r1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            ApplyLiquidCell(c0, r0, erasing);
            if (c0 == c1 && r0 == r1) break;
            int doubled = 2 * err;
            if (doubled >= dy) { err += dy; c0 += sx; }
            if (doubled <= dx) { err += dx; r0 += sy; }
        }
    }

    private void CycleSelectedSourceKind()
    {
        // Steps the selected source to the next liquid in LiquidCatalog.All, wrapping at the end.
        // An id missing from the catalog counts as index 0 and so moves to index 1. Example: with
        // three liquids, index 2 moves to 0.
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 0) return;
        LiquidSourceData src = doc.LiquidSources[_liquidSelection.Value.Index];
        int current = -1;
        for (int i = 0; i < LiquidCatalog.All.Count; i++)
            if (LiquidCatalog.All[i].Id == src.LiquidId) { current = i; break; }
        if (current < 0) current = 0;
        int next = (current + 1) % LiquidCatalog.All.Count;
        MutateLiquid(() => src.LiquidId = LiquidCatalog.All[next].Id);
    }

    private void AdjustSourceRate(int delta)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 0) return;
        LiquidSourceData src = doc.LiquidSources[_liquidSelection.Value.Index];
        // Rate steps by one per click and is floored at zero.
        MutateLiquid(() => src.EmissionRate = Math.Max(0f, src.EmissionRate + delta));
    }

    private void ToggleSourceInfinite()
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 0) return;
        LiquidSourceData src = doc.LiquidSources[_liquidSelection.Value.Index];
        // Turning Infinite off gives a source with no positive MaxVolume a volume of 500, so a
        // finite source does not start with zero or negative volume.
        MutateLiquid(() =>
        {
            src.Infinite = !src.Infinite;
            if (!src.Infinite && src.MaxVolume <= 0f) src.MaxVolume = 500f;
        });
    }

    private void AdjustDrainRate(int delta)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 1) return;
        LiquidDrainData drain = doc.LiquidDrains[_liquidSelection.Value.Index];
        // Drain rate steps by one per click, floored at zero.
        MutateLiquid(() => drain.DrainRate = Math.Max(0f, drain.DrainRate + delta));
    }

    private void ToggleDrainAccepts(string liquidId)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 1) return;
        LiquidDrainData drain = doc.LiquidDrains[_liquidSelection.Value.Index];
        // Toggles one liquid id in the drain's accepted list: removes it when present, adds it
        // otherwise.
        MutateLiquid(() =>
        {
            if (drain.AcceptedLiquidIds.Contains(liquidId)) drain.AcceptedLiquidIds.Remove(liquidId);
            else drain.AcceptedLiquidIds.Add(liquidId);
        });
    }

    private void AdjustCurrentStrength(int delta)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null || _liquidSelection.Value.Type != 2) return;
        LiquidCurrentData cur = doc.LiquidCurrents[_liquidSelection.Value.Index];
        // Strength steps by ten per click and is floored at zero; for example, 25 minus one step
        // gives 15, and 5 minus one step gives 0.
        MutateLiquid(() => cur.Strength = Math.Max(0f, cur.Strength + delta * 10f));
    }

    private void DeleteSelectedLiquid()
    {
        RoomDocument doc = _doc;
        // Removes the selected object as one command, then clears the selection, since its index
        // no longer refers to that object.
        if (doc == null || _liquidSelection == null) return;
        (int type, int index) = _liquidSelection.Value;
        LiquidSnapshot before = LiquidSnapshot.Capture(doc);
        switch (type)
        {
            case 0: doc.LiquidSources.RemoveAt(index); break;
            case 1: doc.LiquidDrains.RemoveAt(index); break;
            default: doc.LiquidCurrents.RemoveAt(index); break;
        }
        _commands.Execute(new LiquidEditCommand(doc, before, LiquidSnapshot.Capture(doc)));
        _liquidSelection = null;
    }

    private string LiquidToolHint()
    {
        // Hint text drawn below the tool buttons.
        switch (_liquidTool)
        {
            case LiquidTool.Terrain: return "terrain painting active";
            case LiquidTool.Paint: return "LMB paint, RMB erase (open cells only)";
            case LiquidTool.Source: return "LMB place or select, RMB delete";
            case LiquidTool.Drain: return "LMB place or select, RMB delete";
            default: return "drag LMB to set zone and direction";
        }
    }

    /// <summary>
    /// Kind chips sit in one row just under the Liquids heading, 92 pixels wide at a 96-pixel
    /// pitch.
    /// </summary>
    private Rectangle KindChipRect(int index) => new Rectangle(
        _editLayout.LeftPanel.X + 12 + index * 96,
        _editLayout.LeftPanel.Y + LiquidSectionTop + ToolBtnH,
        92, 26);

    /// <summary>
    /// Tool buttons stack 34 pixels apart, starting 76 pixels below the section top, in ToolLabels
    /// order.
    /// </summary>
    private Rectangle ToolBtnRect(int index) => new Rectangle(
        _editLayout.LeftPanel.X + 12,
        _editLayout.LeftPanel.Y + LiquidSectionTop + 76 + index * ToolBtnH,
        _editLayout.LeftPanel.Width - 24, 28);

    private void SimulateCollapse()
    {
        // Asks the runtime which cells would fall and removes them all as one CellEditCommand, so
        // Undo restores the whole pass. The removed cells are also stored in _breaking for the
        // fade.
        RoomDocument doc = _doc;
        if (doc == null) return;
        List<(int X, int Y)> removed = CreatorRoomRuntime.SimulateCollapse(
            doc.Columns, doc.Rows, doc.Cells);
        // An empty result leaves the history untouched.
        if (removed.Count == 0) { Toast("All platforms are supported - floating ones included."); return; }
        var changes = new List<CellChange>(removed.Count);
        _breaking.Clear();
        foreach ((int x, int y) in removed)
        {
            // The old material is read before the command runs, so both the fade and the undo data
            // keep it.
            string old = doc.GetCell(x, y);
            _breaking.Add((x, y, old));
            changes.Add(new CellChange(x, y, old, null));
        }
        _commands.Execute(new CellEditCommand(doc, changes));
        _breakingTimer = BreakingFade;
        Toast($"{removed.Count} unanchored cells removed - Undo restores them.");
    }

    private void SaveRoom()
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        // Writes the document to the repository and clears dirty, then rereads the publish status,
        // since the saved body may now match the last published hash.
        Ctx.CreatorRepository.Save(doc);
        _dirty = false;
        _publishStatus = RefreshPublishStatus();
        Toast("Saved.");
    }

    private void RequestBack()
    {
        // Leaving with unsaved changes asks first; otherwise the editor exits at once. The
        // dialog's Leave button calls ConfirmExit.
        if (_dirty)
        {
            _backDialog.Show("UNSAVED CHANGES?", "Leave the forge without saving this room?",
                "Leave", "Stay");
        }
        else
            ConfirmExit();
    }

    private void ConfirmExit()
    {
        // The pending tab is read and cleared before GoToBrowse, so a later Back does not repeat
        // the navigation.
        int? pending = _pendingNav;
        _pendingNav = null;
        GoToBrowse();
        if (pending is int tab) OnTabNavigate?.Invoke(tab);
    }

    private void Toast(string message)
    {
        // Replaces any current toast. It is shown for 2.5 seconds while Update counts the timer
        // down.
        _toast = message;
        _toastTimer = 2.5f;
    }

    /// <summary>
    /// Swatches stack down the left panel at SwatchH pitch from SwatchTop; each index matches the
    /// number key that picks it.
    /// </summary>
    private Rectangle SwatchRect(int index) => new Rectangle(
        _editLayout.LeftPanel.X + 16,
        _editLayout.LeftPanel.Y + SwatchTop + index * SwatchH,
        MaxNameLength, MaxNameLength);

    // Right-panel content layout (reference space).
    private (int Grid, int Liquids, int Validation, int Buttons) RightSections()
    {
        // Lays out the right panel's vertical sections from the top down. The inspector block
        // takes 124 pixels only while a liquid object is selected, and validation lists at most
        // four issues at 20 pixels each. Example: with no selection and two issues, relative to
        // the panel top, Grid is at 154, Liquids at 182, Validation at 194 and Buttons at 278.
        int y = _editLayout.RightPanel.Y + SwatchTop + 3 * 30 + 16;
        int gridY = y;
        y += 28;
        int liquidsY = y;
        if (_liquidSelection != null) y += 124;
        y += 12;
        int validationY = y;
        y += 28 + Math.Min(_validationIssues.Count, 4) * 20 + 16;
        return (gridY, liquidsY, validationY, y);
    }

    private (Rectangle Publish, Rectangle Back) RightPanelButtons()
    {
        Rectangle panel = _editLayout.RightPanel;
        // The Publish button follows the Buttons section and so moves with the sections above it;
        // Back to Rooms is pinned 56 pixels above the panel bottom.
        int publishY = RightSections().Buttons + 28;
        return (new Rectangle(panel.X + 16, publishY + MaxNameLength, panel.Width - MaxNameLength, 40),
         new Rectangle(panel.X + 16, panel.Bottom - 56, panel.Width - MaxNameLength, 40));
    }

    private (Rectangle Kind, Rectangle Primary, Rectangle Secondary, Rectangle Delete) InspectorRects()
    {
        // Four 26-pixel rows at a 30-pixel pitch from the Liquids section top, ending 116 pixels
        // down, inside the 124 pixels reserved. What each row means depends on the selected type.
        Rectangle panel = _editLayout.RightPanel;
        int top = RightSections().Liquids;
        return (new Rectangle(panel.X + 16, top, panel.Width - MaxNameLength, 26),
            new Rectangle(panel.X + 16, top + 30, panel.Width - MaxNameLength, 26),
            new Rectangle(panel.X + 16, top + 60, panel.Width - MaxNameLength, 26),
            new Rectangle(panel.X + 16, top + 90, panel.Width - MaxNameLength, 26));
    }

    private static (Rectangle Dec, Rectangle Inc) StepperZones(Rectangle row)
    {
        // Left and right click zones for - and +, each a fifth of the row but at least 24 pixels
        // wide. Example: a 200-pixel row gives 40-pixel zones.
        int zone = Math.Max(24, row.Width / 5);
        return (new Rectangle(row.X, row.Y, zone, row.Height),
            new Rectangle(row.Right - zone, row.Y, zone, row.Height));
    }

    private static Rectangle AcceptChipRect(Rectangle row, int index)
    {
        // Splits a row into three chips with 4-pixel gaps. Example: a 200-pixel row gives 64-pixel
        // chips at offsets 0, 68 and 136.
        int w = (row.Width - 8) / 3;
        return new Rectangle(row.X + index * (w + 4), row.Y, w, row.Height);
    }

    private void UpdateEdit(UiTransform tf, float dt)
    {
        // Handles editor input in priority order: publish completion, the modal dialog, Ctrl
        // shortcuts, the name field, number keys, panel clicks, then the canvas. A stage that
        // consumes input returns before the later ones run.
        if (_doc == null) return;
        InputManager input = Ctx.Input;

        Task<PublishResult> task = _publishTask;
        // The publish task is polled each frame. Once it completes, its message, or the exception
        // thrown when reading Result on a faulted task, becomes a toast, and the status line is
        // refreshed.
        if (task != null && task.IsCompleted)
        {
            _publishTask = null;
            string msg;
            try { msg = task.Result.Message; }
            catch (Exception ex) { msg = "Publish failed: " + ex.Message; }
            Toast(msg);
            _publishStatus = RefreshPublishStatus();
        }

        // While the dialog is open, it takes all input.
        if (_backDialog.Open) { _backDialog.Update(dt, input, tf); return; }

        Vector2 mouse = tf.WindowToRef(input.MousePosition);
        // Reads the modifier keys straight from the keyboard state rather than through
        // InputManager.
        bool Ctrl()
        {
            var kb0 = Keyboard.GetState();
            return kb0.IsKeyDown(Keys.LeftControl) || kb0.IsKeyDown(Keys.RightControl);
        }
        if (Ctrl() && input.WasKeyPressed(Keys.S)) { SaveRoom(); return; }
        // Ctrl+Z without left Shift undoes. The branch returns even when nothing can be undone, so
        // the key press never reaches painting.
        if (Ctrl() && input.WasKeyPressed(Keys.Z) && !Keyboard.GetState().IsKeyDown(Keys.LeftShift))
        {
            if (_commands.CanUndo) { _commands.Undo(); _dirty = true; Toast("Undo."); }
            return;
        }
        // && binds tighter than ||, so this reads as Ctrl+Y, or Ctrl+Z with left Shift held.
        if (Ctrl() && input.WasKeyPressed(Keys.Y) || Ctrl() && input.WasKeyPressed(Keys.Z) &&
            Keyboard.GetState().IsKeyDown(Keys.LeftShift))
        {
            if (_commands.CanRedo) { _commands.Redo(); _dirty = true; Toast("Redo."); }
            return;
        }

        // While the name field is active, it owns the keyboard and mouse, and nothing below it
        // runs.
        if (_nameEditing)
        {
            string typed = input.ConsumeText();
            if (typed.Length > 0)
            {
                var filtered = new StringBuilder(typed.Length);
                // Keeps printable ASCII only (codes 32 to 126), dropping control and non-ASCII
                // characters.
                foreach (char ch in typed) if (ch >= 32 && ch <= 126) filtered.Append(ch);
                typed = filtered.ToString();
            }
            // Appends only what fits. Example: a 30-character draft plus typed "abcd" gives 32
            // characters ending in "ab".
            if (typed.Length > 0 && _nameDraft.Length < MaxNameLength)
                _nameDraft += typed.Substring(0, Math.Min(typed.Length, MaxNameLength - _nameDraft.Length));
            if (input.WasKeyPressed(Keys.Back) && _nameDraft.Length > 0)
                _nameDraft = _nameDraft.Substring(0, _nameDraft.Length - 1);
            // Enter, Escape and a click outside the field all commit the draft; Escape commits too
            // rather than reverting.
            if (input.WasKeyPressed(Keys.Enter) || input.WasKeyPressed(Keys.Escape) ||
                (input.MouseLeftPressed && !_editShell.NameFieldRect.Contains(mouse)))
                CommitName();
            return;
        }

        // Key 1 picks the first material, 2 the second, and so on, by offsetting from Keys.D1.
        for (int i = 0; i < CreatorMaterials.All.Count; i++)
        {
            if (input.WasKeyPressed((Keys)((int)Keys.D1 + i)))
                SelectMaterial(CreatorMaterials.All[i].Id);
        }

        // Hover is computed once per frame and shared by the canvas tools and by drawing.
        _hoverCell = CellAt(mouse);

        // One click is tested against each panel control in turn; only the name field, Publish and
        // Back return early.
        if (input.MouseLeftPressed)
        {
            if (_editShell.NameFieldRect.Contains(mouse))
            {
                _nameEditing = true;
                // Opening the field seeds the draft with the current name.
                _nameDraft = _doc.Name;
                Ctx.Audio.PlaySfx("ui_navigate", 1f);
                return;
            }
            // Material swatches.
            for (int i = 0; i < CreatorMaterials.All.Count; i++)
            {
                if (!SwatchRect(i).Contains(mouse)) continue;
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                SelectMaterial(CreatorMaterials.All[i].Id);
                break;
            }
            // Liquid kind + tool selectors.
            for (int i = 0; i < LiquidCatalog.All.Count; i++)
            {
                if (!KindChipRect(i).Contains(mouse)) continue;
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                LiquidDefinition liquidKind = LiquidCatalog.All[i];
                _liquidKindId = liquidKind.Id;
                break;
            }
            for (int i = 0; i < ToolLabels.Length; i++)
            {
                if (!ToolBtnRect(i).Contains(mouse)) continue;
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                // The button index is cast straight to LiquidTool, so ToolLabels must stay in enum
                // order.
                _liquidTool = (LiquidTool)i;
                _strokeMode = StrokeMode.None;
                _lastCell = null;
                // Switching tools ends any terrain stroke in progress and commits it as its own
                // command.
                CommitStroke();
                break;
            }
            // Inspector interaction: the selected object's own controls.
            if (_liquidSelection is (int selType, int selIdx))
            {
                (Rectangle kindRow, Rectangle primary, Rectangle secondary, Rectangle deleteRow) = InspectorRects();
                // The Delete row is checked first. The other rows mean different things per type:
                // sources use kind, rate stepper and volume toggle; drains put the rate stepper in
                // the first row and the accept chips in the second; currents use the first row for
                // strength.
                if (deleteRow.Contains(mouse)) DeleteSelectedLiquid();
                else if (selType == 0)
                {
                    if (kindRow.Contains(mouse)) CycleSelectedSourceKind();
                    else
                    {
                        (Rectangle rateDec, Rectangle rateInc) = StepperZones(primary);
                        if (rateDec.Contains(mouse)) AdjustSourceRate(-1);
                        else if (rateInc.Contains(mouse)) AdjustSourceRate(1);
                        else if (secondary.Contains(mouse)) ToggleSourceInfinite();
                    }
                }
                else if (selType == 1)
                {
                    (Rectangle rateDec, Rectangle rateInc) = StepperZones(kindRow);
                    if (rateDec.Contains(mouse)) AdjustDrainRate(-1);
                    else if (rateInc.Contains(mouse)) AdjustDrainRate(1);
                    else
                    {
                        // The chips do not overlap, so a click toggles at most one accepted
                        // liquid.
                        for (int i = 0; i < LiquidCatalog.All.Count; i++)
                        {
                            if (!AcceptChipRect(primary, i).Contains(mouse)) continue;
                            LiquidDefinition liquidKind = LiquidCatalog.All[i];
                            ToggleDrainAccepts(liquidKind.Id);
                        }
                    }
                }
                else
                {
                    (Rectangle decBtn, Rectangle incBtn) = StepperZones(kindRow);
                    if (decBtn.Contains(mouse)) AdjustCurrentStrength(-1);
                    else if (incBtn.Contains(mouse)) AdjustCurrentStrength(1);
                }
            }
            (Rectangle publishBtn, Rectangle backBtn) = RightPanelButtons();
            // Publish is ignored while a task is pending, matching the dimmed button drawn in
            // DrawEdit.
            if (publishBtn.Contains(mouse) && _publishTask == null)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                Publish();
                return;
            }
            if (backBtn.Contains(mouse))
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                RequestBack();
                return;
            }
        }

        (int X, int Y)? current = _hoverCell;
        // The Terrain tool paints straight into the grid; every other tool goes to
        // UpdateLiquidCanvas.
        if (_liquidTool == LiquidTool.Terrain)
        {
            if (current is (int cc, int cr))
            {
                // LMB takes priority; RMB erases only while LMB is up.
                StrokeMode mode = input.MouseLeftHeld ? StrokeMode.Paint
                    : input.MouseRightHeld ? StrokeMode.Erase : StrokeMode.None;
                if (mode != StrokeMode.None)
                {
                    // Switching between paint and erase mid-drag drops the last cell, so no line
                    // joins the two modes. Both stay in one stroke until release.
                    if (mode != _strokeMode) { _strokeMode = mode; _lastCell = null; }
                    // Erase writes null, the empty-cell value.
                    string target = mode == StrokeMode.Paint ? _materialId : null;
                    if (_lastCell is (int lc, int lr) && (lc != cc || lr != cr))
                        ApplyLine(lc, lr, cc, cr, target);
                    else
                        ApplyCell(cc, cr, target);
                    _lastCell = (cc, cr);
                }
                else
                {
                    // With the buttons released over the grid, the stroke ends and is committed.
                    _strokeMode = StrokeMode.None;
                    _lastCell = null;
                    CommitStroke();
                }
            }
            else
            {
                // Off the grid the line anchor is dropped, so re-entering the canvas does not draw
                // across the gap. The stroke is committed only once both buttons are up.
                _strokeMode = StrokeMode.None;
                _lastCell = null;
                if (!input.MouseLeftHeld && !input.MouseRightHeld) CommitStroke();
            }
        }
        else UpdateLiquidCanvas(current);

        // Back in the editor goes through the same unsaved-changes check as the Back to Rooms
        // button.
        if (input.WasPressed(InputAction.Back)) RequestBack();
    }

    public override void Update(float dt)
    {
        // Advances the timers and backdrop, fills the status bar for the current mode, then runs
        // browse or editor input.
        Viewport vp = Ctx.Graphics.Viewport;
        // UiTransform maps window pixels into the 1920x1080 reference space used by every layout
        // rectangle here.
        UiTransform tf = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float backdropScale = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, backdropScale);
        _time += dt;
        if (_toastTimer > 0f) _toastTimer -= dt;
        if (_breakingTimer > 0f)
        {
            _breakingTimer -= dt;
            // Fade entries are dropped once the timer runs out, so DrawEdit stops drawing them.
            if (_breakingTimer <= 0f) _breaking.Clear();
        }

        if (_mode == Mode.Edit && _doc != null)
        {
            // Counts the non-empty cells for the stats text.
            int unsupported = 0;
            for (int i = 0; i < _doc.CellCount; i++)
                if (_doc.Cells[i] != null) unsupported++;
            CreatorStatusBar status = _editShell.Status;
            // The state shows in Accent while unsaved and in Ok once saved.
            status.StateText = _dirty ? "Unsaved" : "Saved";
            status.StateColor = _dirty ? UiTheme.Accent : UiTheme.Ok;
            int liquidTotal = _doc.LiquidRegions.Count + _doc.LiquidSources.Count
                + _doc.LiquidDrains.Count + _doc.LiquidCurrents.Count;
            // Example stats: "40x20 | 120 cells | liq 3", with " | sim 2.00 ms/tick" appended
            // while a preview is shown.
            status.StatsText = $"{_doc.Columns}x{_doc.Rows} | {unsupported} cells | liq {liquidTotal}"
                + (_previewGrid != null ? $" | sim {_previewAvgMs:F2} ms/tick" : "");
            _editShell.HeaderStatus = _dirty ? "Unsaved changes" : "";
        }
        else if (_mode == Mode.Browse)
        {
            CreatorStatusBar status = _shell.Status;
            status.StateText = "Ready";
            status.StateColor = UiTheme.Ok;
            status.StatsText = $"{_cards.Count} rooms";
        }

        if (_mode == Mode.Browse)
        {
            _shell.Update(tf, dt);
            InputManager input = Ctx.Input;
            Vector2 browseMouse = tf.WindowToRef(input.MousePosition);
            // Back in browse leaves the screen, handing ReturnTo, or this screen when it is unset,
            // to OnBackNavigate.
            if (input.WasPressed(InputAction.Back)) { OnBackNavigate?.Invoke(ReturnTo ?? (Screen)this); return; }
            int cols = BrowseCols();
            Rectangle area = BrowseArea();
            // The scroll range is the grid's full height for 140-pixel cards with 16-pixel gaps,
            // minus the visible area, and never goes below zero.
            _browseScroll.MaxOffset = Math.Max(0, CreatorGrid.RequiredHeight(_cards.Count, cols, 140, 16) - area.Height);
            _browseScroll.Update(input);
            // Arrow keys step through the cards in list order, clamped to the first and last card.
            if (input.WasKeyPressed(Keys.Right) || input.WasKeyPressed(Keys.Down))
                _cardSelected = Math.Min(_cards.Count - 1, _cardSelected + 1);
            else if (input.WasKeyPressed(Keys.Left) || input.WasKeyPressed(Keys.Up))
                _cardSelected = Math.Max(0, _cardSelected - 1);
            else if (input.WasPressed(InputAction.Confirm) && _cards.Count > 0)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                _cards[_cardSelected].Open();
                return;
            }
            // Hovering a card selects it, and a click on the hovered card opens it. The loop stops
            // at the first card under the mouse.
            for (int i = 0; i < _cards.Count; i++)
            {
                Rectangle card = CardRect(i);
                if (!card.Contains(browseMouse)) continue;
                _cardSelected = i;
                if (!input.MouseLeftPressed) break;
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                _cards[i].Open();
                return;
            }
            // The header's "+ New Room" button opens a fresh default room, just like the New Room
            // card.
            Rectangle newBtn = NewRoomBtnRect();
            if (newBtn.Contains(browseMouse) && input.MouseLeftPressed)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                StartEditing(RoomDocument.CreateDefault(), isNew: true);
                return;
            }
            // Backdrop particles are pulled toward the selected card in browse and toward the
            // hovered cell in the editor.
            _backdrop.AttractTo(CardRect(_cardSelected));
        }
        else
        {
            _editShell.Update(tf, dt);
            // This uses the hover cell from the previous frame's UpdateEdit, since hover is
            // recomputed after this call.
            _backdrop.AttractTo(_hoverCell is (int ax, int ay)
                ? (Rectangle?)CellRect(_canvasRect, _canvasScale, ax, ay) : null);
            UpdateEdit(tf, dt);
        }
    }

    public override void Draw(SpriteBatch sb)
    {
        // Draws into the shared canvas target: the backdrop first, then the browse UI or the
        // editor's two batches, and finally Ctx.Canvas.End is given the viewport size and UI
        // scale.
        Viewport vp = Ctx.Graphics.Viewport;
        float uiScale = Ctx.Settings.Current.UiScale;
        float backdropScale = Ctx.Settings.Current.ParticleEffectsIntensity;

        Ctx.Canvas.Begin(true);
        _backdrop.Draw(Ctx.Canvas.Sb, backdropScale);
        if (_mode == Mode.Browse)
        {
            sb.Begin(samplerState: SamplerState.LinearClamp);
            DrawBrowse(sb);
            sb.End();
        }
        else
        {
            // The terrain pass needs point sampling and its own Begin/End, so it runs before the
            // linear-sampled UI batch and sits underneath it.
            DrawGridPass(sb);
            sb.Begin(samplerState: SamplerState.LinearClamp);
            DrawEdit(sb);
            sb.End();
        }
        Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
    }

    private Rectangle BrowseArea() => CreatorGrid.BrowseArea(_browseLayout.Workspace);
    /// <summary>
    /// Number of 300-pixel card columns, with 16-pixel gaps, that fit the browse area width.
    /// </summary>
    private int BrowseCols() => CreatorGrid.Columns(BrowseArea().Width, 300, 16);
    private Rectangle CardRect(int index) => CreatorGrid.Cell(index, BrowseCols(), 300, 140,
        16, BrowseArea(), _browseScroll.Offset);
    /// <summary>
    /// The button width follows the measured label text.
    /// </summary>
    private Rectangle NewRoomBtnRect() => CreatorGrid.NewBtnRect(_browseLayout.Workspace, (int)Ctx.Theme.Body.MeasureString("+ New Room").X);

    private void DrawBrowse(SpriteBatch sb)
    {
        UiTheme theme = Ctx.Theme;
        _shell.DrawBackground(sb);
        var work = _browseLayout.Workspace;
        CreatorShell.DrawBrowseHeader(sb, theme, work, "ROOM FORGE", "pick a room draft or start a new one",
            NewRoomBtnRect(), "+ New Room");
        for (int i = 0; i < _cards.Count; i++)
        {
            Rectangle card = CardRect(i);
            bool sel = i == _cardSelected;
            // A selected card gets a darker fill, a two-pixel accent border and a three-pixel
            // accent bar on its left edge.
            Color fill = sel ? new Color(32, 34, 46) : UiTheme.Panel;
            Color border = sel ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, card, fill);
            UiTextures.OutlineRect(sb, card, sel ? 2 : 1, border);
            var (title, _, isNew, downloaded, _) = _cards[i];
            // The title uses the accent color for New Room, a separate tint for downloaded rooms
            // and normal text for drafts.
            Color titleColor = isNew ? UiTheme.Accent : downloaded ? new Color(180, 160, 220) : UiTheme.Text;
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, title, card.Width - 28),
                new Vector2(card.X + 14, card.Y + 14), titleColor);
            string meta = isNew ? "Create a new room" : downloaded ? "Community - playtest" : "Local draft";
            sb.DrawString(theme.Small, meta, new Vector2(card.X + 14, card.Y + 44), UiTheme.TextDim);
            if (sel) UiTextures.FillRect(sb, new Rectangle(card.X, card.Y, 3, card.Height), UiTheme.Accent);
        }
        // When only the New Room card is present there are no drafts or downloads, so an
        // empty-state hint is drawn.
        if (_cards.Count <= 1)
        {
            sb.DrawString(theme.Body, "No rooms yet. Create your first room with the button above.",
                new Vector2(work.X + 40, work.Y + 160), UiTheme.TextDim);
        }
        CreatorShell.DrawScrollbar(sb, theme, BrowseArea(), _browseScroll);
        _shell.DrawOverlay(sb);
    }

    /// <summary>Terrain pass: the baked texture stretched onto the canvas
    /// with point sampling, in its own batch.</summary>
    private void DrawGridPass(SpriteBatch sb)
    {
        if (_doc == null) return;
        // Rebakes only if an edit has bumped _stamp since the last bake.
        EnsureGridTexture();
        sb.Begin(SpriteSortMode.Deferred, samplerState: SamplerState.PointClamp);
        // The empty-cell fill goes down first as a backing for the stretched texture.
        UiTextures.FillRect(sb, _canvasRect, EmptyCell);
        sb.Draw(_gridTex, _canvasRect, Color.White);
        sb.End();
    }

    private void EnsureGridTexture()
    {
        // Bakes one texel per cell in row-major order, matching the Cells array. Each material's
        // runtime base color is used, with EmptyCell for null. Skipped when the texture is already
        // current for _stamp.
        RoomDocument doc = _doc;
        if (doc == null || (_gridTex != null && _bakeStamp == _stamp)) return;
        // The previous texture is disposed before it is replaced, so old bakes do not keep holding
        // GPU memory.
        _gridTex?.Dispose();
        // The texture is sized from the document, so it always matches the open room's grid
        // dimensions.
        var tex = new Texture2D(Ctx.Graphics, doc.Columns, doc.Rows);
        var pixels = new Color[doc.CellCount];
        for (int i = 0; i < pixels.Length; i++)
        {
            string id = doc.Cells[i];
            pixels[i] = id != null ? Structures.Materials.BaseColor(CreatorMaterials.ToRuntime(id)) : EmptyCell;
        }
        tex.SetData(pixels);
        _gridTex = tex;
        _bakeStamp = _stamp;
    }

    /// <summary>
    /// Converts a cell-space rectangle to canvas pixels with the same flooring as CellRect, but at
    /// least one pixel wide and tall so tiny zones stay visible.
    /// </summary>
    private Rectangle RegionCanvasRect(int x, int y, int w, int h) => new Rectangle(
        _canvasRect.X + (int)(x * 12 * _canvasScale.X),
        _canvasRect.Y + (int)(y * 12 * _canvasScale.Y),
        Math.Max(1, (int)Math.Ceiling(w * 12 * _canvasScale.X)),
        Math.Max(1, (int)Math.Ceiling(h * 12 * _canvasScale.Y)));

    /// <summary>Liquid overlay: regions, the preview grid when present, then
    /// source/drain/current markers, the selection and the current drag.</summary>
    private void DrawLiquidOverlay(SpriteBatch sb)
    {
        RoomDocument doc = _doc;
        if (doc == null) return;
        foreach (LiquidRegionData region in doc.LiquidRegions)
        {
            LiquidDefinition? kind = LiquidCatalog.TryGet(region.LiquidId);
            // Regions whose liquid id is unknown to the catalog are skipped.
            if (kind == null) continue;
            Rectangle r = RegionCanvasRect(region.X, region.Y, region.Width, region.Height);
            Color body = kind.Value.Visual.Body;
            // Translucent body fill at alpha 120, with a stronger outline at alpha 220.
            UiTextures.FillRect(sb, r, new Color(body.R, body.G, body.B, (byte)120));
            UiTextures.OutlineRect(sb, r, 1, new Color(body.R, body.G, body.B, (byte)220));
        }
        LiquidGrid preview = _previewGrid;
        if (preview != null)
        {
            // The preview grid is drawn cell by cell; empty cells are skipped, and opacity rises
            // with fill. Example: fill 0.5 gives alpha 147, and a full cell gives 235.
            for (int r = 0; r < preview.Rows; r++)
                for (int c = 0; c < preview.Columns; c++)
                {
                    float fill = preview.FillAt(c, r);
                    if (fill <= 0f) continue;
                    // The type array is indexed row-major using the preview's own column count.
                    LiquidDefinition kind = LiquidCatalog.ForKind((LiquidKind)preview.TypeArray[r * preview.Columns + c]);
                    Color body = kind.Visual.Body;
                    Rectangle cell = CellRect(_canvasRect, _canvasScale, c, r);
                    UiTextures.FillRect(sb, cell, new Color(body.R, body.G, body.B,
                        (byte)MathHelper.Clamp(60f + 175f * fill, 60f, 235f)));
                }
        }
        foreach (LiquidSourceData src in doc.LiquidSources)
        {
            Rectangle cell = CellRect(_canvasRect, _canvasScale, src.CellX, src.CellY);
            LiquidDefinition? kind = LiquidCatalog.TryGet(src.LiquidId);
            // Sources with an unknown kind fall back to the water colors.
            Color body = (kind ?? LiquidCatalog.Water).Visual.Body;
            // The marker square is half the cell's smaller side, at least 4 pixels, centred in the
            // cell.
            int size = Math.Max(4, Math.Min(cell.Width, cell.Height) / 2);
            var core = new Rectangle(cell.X + (cell.Width - size) / 2, cell.Y + (cell.Height - size) / 2, size, size);
            UiTextures.FillRect(sb, core, body);
            UiTextures.OutlineRect(sb, core, 1, Color.White);
        }
        foreach (LiquidDrainData drain in doc.LiquidDrains)
        {
            // Drains draw their full bounds plus a 6-pixel dot centred on their top-left cell.
            Rectangle outline = RegionCanvasRect(drain.X, drain.Y, drain.Width, drain.Height);
            UiTextures.OutlineRect(sb, outline, 2, new Color(120, 200, 220));
            Rectangle cell = CellRect(_canvasRect, _canvasScale, drain.X, drain.Y);
            UiTextures.FillRect(sb, new Rectangle(cell.X + cell.Width / 2 - 3, cell.Y + cell.Height / 2 - 3, 6, 6),
                new Color(120, 200, 220));
        }
        foreach (LiquidCurrentData cur in doc.LiquidCurrents)
            DrawCurrentZone(sb, cur);
        if (_liquidSelection is (int type, int index))
        {
            // Selection outline; an index past the end of its list draws nothing.
            Rectangle? selRect = type switch
            {
                0 => index < doc.LiquidSources.Count ? CellRect(_canvasRect, _canvasScale, doc.LiquidSources[index].CellX, doc.LiquidSources[index].CellY) : (Rectangle?)null,
                1 => index < doc.LiquidDrains.Count ? RegionCanvasRect(doc.LiquidDrains[index].X, doc.LiquidDrains[index].Y, doc.LiquidDrains[index].Width, doc.LiquidDrains[index].Height) : (Rectangle?)null,
                _ => index < doc.LiquidCurrents.Count ? RegionCanvasRect(doc.LiquidCurrents[index].X, doc.LiquidCurrents[index].Y, doc.LiquidCurrents[index].Width, doc.LiquidCurrents[index].Height) : (Rectangle?)null
            };
            if (selRect is Rectangle sr)
                UiTextures.OutlineRect(sb, sr, 2, UiTheme.SoulGlow);
        }
        // Live preview of the current being dragged, using the same inclusive rectangle that
        // CreateCurrentBetween will build.
        if (_currentDragStart is (int ds, int dsr) && _currentDragEnd is (int de, int der))
        {
            Rectangle drag = RegionCanvasRect(Math.Min(ds, de), Math.Min(dsr, der),
                Math.Abs(de - ds) + 1, Math.Abs(der - dsr) + 1);
            UiTextures.FillRect(sb, drag, new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, (byte)70));
            UiTextures.OutlineRect(sb, drag, 1, UiTheme.Accent);
        }
    }

    /// <summary>Draws a current zone: soft tint, outline, and a small arrow
    /// cluster along its direction at its middle.</summary>
    private void DrawCurrentZone(SpriteBatch sb, LiquidCurrentData cu)
    {
        Rectangle r = RegionCanvasRect(cu.X, cu.Y, cu.Width, cu.Height);
        UiTextures.FillRect(sb, r, new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, (byte)46));
        UiTextures.OutlineRect(sb, r, 1, new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, (byte)150));
        // Zones with a zero direction get only the tint and outline, since a zero vector cannot be
        // normalized.
        if (cu.DirectionX == 0f && cu.DirectionY == 0f) return;
        var center = new Vector2(r.X + r.Width / 2f, r.Y + r.Height / 2f);
        Vector2 dir = Vector2.Normalize(new Vector2(cu.DirectionX, cu.DirectionY));
        // Three dots at 14, 28 and 42 pixels from the centre along the direction.
        for (int i = 1; i <= 3; i++)
        {
            Vector2 p = center + dir * (i * 14f);
            UiTextures.FillRect(sb, new Rectangle((int)p.X - 2, (int)p.Y - 2, 5, 5), new Color(255, 255, 255, 200));
        }
    }

    /// <summary>Right-panel inspector for the selected liquid object,
    /// inside the 124px reserved in the section layout.</summary>
    private void DrawLiquidInspector(SpriteBatch sb, UiTheme theme)
    {
        RoomDocument doc = _doc;
        if (doc == null || _liquidSelection == null) return;
        (int type, int index) = _liquidSelection.Value;
        (Rectangle kindRow, Rectangle primary, Rectangle secondary, Rectangle deleteRow) = InspectorRects();
        // Each branch also checks the index, so a selection past the end of its list draws only
        // the Delete row.
        if (type == 0 && index < doc.LiquidSources.Count)
        {
            LiquidSourceData src = doc.LiquidSources[index];
            // Kinds missing from the catalog show their raw id.
            DrawButtonRow(sb, theme, kindRow, "Kind: " + (LiquidCatalog.TryGet(src.LiquidId)?.Name ?? src.LiquidId));
            DrawStepperRow(sb, theme, primary, "Rate", $"{src.EmissionRate:0.#}");
            // Example labels: "Volume: infinite", or "Volume: 500" for a finite source.
            DrawButtonRow(sb, theme, secondary, src.Infinite ? "Volume: infinite" : $"Volume: {src.MaxVolume:0}");
        }
        else if (type == 1 && index < doc.LiquidDrains.Count)
        {
            LiquidDrainData drain = doc.LiquidDrains[index];
            DrawStepperRow(sb, theme, kindRow, "Rate", $"{drain.DrainRate:0.#}");
            for (int i = 0; i < LiquidCatalog.All.Count; i++)
            {
                LiquidDefinition k = LiquidCatalog.All[i];
                Rectangle chip = AcceptChipRect(primary, i);
                // Active chips get a lighter fill, an accent border and full-strength text color.
                bool active = drain.AcceptedLiquidIds.Contains(k.Id);
                UiTextures.FillRect(sb, chip, active ? new Color(40, 52, 66) : new Color(28, 30, 42));
                UiTextures.OutlineRect(sb, chip, 1, active ? UiTheme.Accent : UiTheme.PanelBorder);
                Vector2 lz = theme.Small.MeasureString(k.Name);
                sb.DrawString(theme.Small, k.Name,
                    new Vector2(chip.X + (chip.Width - lz.X) / 2f, chip.Y + 5), active ? UiTheme.Text : UiTheme.TextDim);
            }
        }
        else if (type == 2 && index < doc.LiquidCurrents.Count)
        {
            LiquidCurrentData cu = doc.LiquidCurrents[index];
            DrawStepperRow(sb, theme, kindRow, "Strength", $"{cu.Strength:0}");
            // The direction is shown read-only; here it is set only when the current is created by
            // a drag.
            sb.DrawString(theme.Small, $"Direction: ({cu.DirectionX:0.##}, {cu.DirectionY:0.##})",
                new Vector2(primary.X + 8, primary.Y + 5), UiTheme.TextDim);
        }
        UiTextures.FillRect(sb, deleteRow, new Color(40, 30, 34));
        UiTextures.OutlineRect(sb, deleteRow, 1, UiTheme.Danger);
        // The delete label follows the type; type values above 1 read as a current, as in the
        // other switches.
        string del = type switch
        {
            0 => "Delete source",
            1 => "Delete drain",
            _ => "Delete current"
        };
        Vector2 dz2 = theme.Body.MeasureString(del);
        sb.DrawString(theme.Body, del, new Vector2(deleteRow.X + (deleteRow.Width - dz2.X) / 2f, deleteRow.Y + 4),
            UiTheme.Danger);
    }

    private static void DrawButtonRow(SpriteBatch sb, UiTheme theme, Rectangle row, string text)
    {
        // Plain clickable row with left-aligned small text.
        UiTextures.FillRect(sb, row, new Color(28, 30, 42));
        UiTextures.OutlineRect(sb, row, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Small, text, new Vector2(row.X + 8, row.Y + 5), UiTheme.Text);
    }

    private static void DrawStepperRow(SpriteBatch sb, UiTheme theme, Rectangle row, string label, string value)
    {
        // Stepper row: the label at left, - and + centred in the StepperZones that UpdateEdit
        // hit-tests, and the value centred in the row.
        UiTextures.FillRect(sb, row, new Color(28, 30, 42));
        UiTextures.OutlineRect(sb, row, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Small, label, new Vector2(row.X + 8, row.Y + 5), UiTheme.TextDim);
        (Rectangle dec, Rectangle inc) = StepperZones(row);
        Vector2 dz = theme.Body.MeasureString("-");
        sb.DrawString(theme.Body, "-", new Vector2(dec.X + (dec.Width - dz.X) / 2f, dec.Y + 4), UiTheme.Text);
        Vector2 iz = theme.Body.MeasureString("+");
        sb.DrawString(theme.Body, "+", new Vector2(inc.X + (inc.Width - iz.X) / 2f, inc.Y + 4), UiTheme.Text);
        Vector2 vz = theme.Small.MeasureString(value);
        sb.DrawString(theme.Small, value, new Vector2(row.X + row.Width / 2f - vz.X / 2f, row.Y + 5), UiTheme.Text);
    }

    private void DrawEdit(SpriteBatch sb)
    {
        // Draws the editor UI over the terrain pass: the name field, left-panel swatches and
        // liquid controls, canvas overlays, the right panel, the toast, the shell overlay and the
        // dialog.
        UiTheme theme = Ctx.Theme;
        RoomDocument doc = _doc;
        if (doc == null) return;

        _editShell.DrawBackground(sb);

        // Name field
        Rectangle nameRect = _editShell.NameFieldRect;
        // While editing, the draft is shown even when it is empty; otherwise a blank name shows
        // the dim placeholder.
        string shown = _nameEditing ? _nameDraft : doc.Name;
        bool hasName = shown.Length > 0;
        string nameText = hasName ? shown : "unnamed room";
        if (_nameEditing) UiTextures.OutlineRect(sb, nameRect, 2, UiTheme.SoulGlow);
        sb.DrawString(theme.Body, nameText, new Vector2(nameRect.X + 8, nameRect.Y + 5),
            hasName || _nameEditing ? UiTheme.Text : UiTheme.TextDim);
        // The cursor blinks with |sin(5t)|, visible while that value is above 0.25, and is placed
        // after the measured draft text.
        if (_nameEditing && MathF.Abs(MathF.Sin(_time * 5f)) > 0.25f)
        {
            Vector2 sz = theme.Body.MeasureString(shown);
            UiTextures.FillRect(sb, new Rectangle(nameRect.X + 8 + (int)sz.X + 3, nameRect.Y + 5, 2, 20), UiTheme.Text);
        }

        CreatorShell.DrawPanelHeading(sb, theme, "Materials", _editLayout.LeftPanel);
        // Creator terrain swatch ribbon (runtime color + creator label).
        for (int i = 0; i < CreatorMaterials.All.Count; i++)
        {
            CreatorMaterial definition = CreatorMaterials.All[i];
            Rectangle rect = SwatchRect(i);
            bool selected = definition.Id == _materialId;
            // The swatch color comes from the runtime material the creator entry maps to, the same
            // color the baked texture uses.
            UiTextures.FillRect(sb, rect, Structures.Materials.BaseColor(definition.Runtime));
            UiTextures.OutlineRect(sb, rect, selected ? 3 : 1,
                selected ? UiTheme.SoulGlow : UiTheme.PanelBorder);
            sb.DrawString(theme.Body, $"{i + 1}. {definition.Label}",
                new Vector2(rect.Right + 12, rect.Y + 5), selected ? UiTheme.Text : UiTheme.TextDim);
        }

        // Liquid kind selector + tool buttons (left panel, fixed sections)
        (int secX, int secY, _, _) = (_editLayout.LeftPanel.X + 16, _editLayout.LeftPanel.Y + LiquidSectionTop, 0, 0);
        CreatorShell.DrawSectionHeading(sb, theme, "Liquids", secX, secY);
        for (int i = 0; i < LiquidCatalog.All.Count; i++)
        {
            LiquidDefinition kind = LiquidCatalog.All[i];
            Rectangle chip = KindChipRect(i);
            bool sel = kind.Id == _liquidKindId;
            Color chipColor = kind.Visual.Body;
            // Unselected kind chips are drawn at alpha 140 so the chosen one stands out.
            UiTextures.FillRect(sb, chip, new Color(chipColor.R, chipColor.G, chipColor.B, (byte)(sel ? 255 : 140)));
            UiTextures.OutlineRect(sb, chip, sel ? 3 : 1, sel ? UiTheme.SoulGlow : UiTheme.PanelBorder);
            Vector2 kz = theme.Small.MeasureString(kind.Name);
            sb.DrawString(theme.Small, kind.Name,
                new Vector2(chip.X + (chip.Width - kz.X) / 2f, chip.Y + 6), sel ? Color.White : UiTheme.TextDim);
        }
        for (int i = 0; i < ToolLabels.Length; i++)
        {
            Rectangle btn = ToolBtnRect(i);
            bool on = (int)_liquidTool == i;
            UiTextures.FillRect(sb, btn, on ? new Color(38, 40, 56) : new Color(28, 30, 42));
            UiTextures.OutlineRect(sb, btn, 1, on ? UiTheme.Accent : UiTheme.PanelBorder);
            sb.DrawString(theme.Body, ToolLabels[i], new Vector2(btn.X + 10, btn.Y + 5),
                on ? UiTheme.Text : UiTheme.TextDim);
        }
        // The hint sits 8 pixels below the last tool button.
        sb.DrawString(theme.Small, LiquidToolHint(),
            new Vector2(secX, secY + 76 + ToolLabels.Length * ToolBtnH + 8), UiTheme.TextDim);

        // Canvas frame + hover (the terrain pass is drawn before this batch)
        UiTextures.OutlineRect(sb, _canvasRect, 2, UiTheme.PanelBorder);
        if (_hoverCell is (int hc, int hr))
            UiTextures.OutlineRect(sb, CellRect(_canvasRect, _canvasScale, hc, hr), 2, UiTheme.SoulGlow);
        DrawLiquidOverlay(sb);
        // Breaking fade: unanchored cells fade out in their material color.
        if (_breaking.Count > 0)
        {
            // The fade alpha runs from 1 down to 0 as _breakingTimer falls from BreakingFade to
            // zero. Example: 0.25 s left gives 0.5 and an alpha byte of 117.
            float alpha = MathHelper.Clamp(_breakingTimer / BreakingFade, 0f, 1f);
            foreach ((int x, int y, string id) in _breaking)
            {
                // Ids the material table does not know are drawn in a pale fallback color.
                Color color = id != null && CreatorMaterials.TryGet(id) is { } m
                    ? Structures.Materials.BaseColor(m.Runtime) : new Color(235, 230, 210);
                UiTextures.FillRect(sb, CellRect(_canvasRect, _canvasScale, x, y),
                    new Color(color.R, color.G, color.B, (byte)(235 * alpha)));
            }
        }

        // Right panel
        Rectangle right = _editLayout.RightPanel;
        CreatorShell.DrawPanelHeading(sb, theme, "Properties", right);
        int ry = right.Y + SwatchTop;
        CreatorShell.DrawPropertyRow(sb, theme, "Grid", $"{doc.Columns} x {doc.Rows}",
            right.X + 16, ry, right.Width - MaxNameLength);
        ry += 30;
        int filled = 0;
        // Same filled-cell count as in the status bar, recomputed on each draw.
        for (int i = 0; i < doc.CellCount; i++) if (doc.Cells[i] != null) filled++;
        CreatorShell.DrawPropertyRow(sb, theme, "Cells", $"{filled} / {doc.CellCount}",
            right.X + 16, ry, right.Width - MaxNameLength);
        ry += 30;
        CreatorShell.DrawPropertyRow(sb, theme, "Material", CreatorMaterials.TryGet(_materialId)?.Label ?? _materialId,
            right.X + 16, ry, right.Width - MaxNameLength);
        // Liquids section, laid out top-down against RightSections().
        (int secGrid, int secLiquids, int secValidation, int secButtons) = RightSections();
        CreatorShell.DrawSectionHeading(sb, theme, "Liquids", right.X + 16, secGrid);
        // Section positions come from RightSections, the same call the click handlers use, so the
        // drawn rows and the hit zones line up.
        if (_liquidSelection != null) DrawLiquidInspector(sb, theme);
        else sb.DrawString(theme.Small, "no liquid object selected",
            new Vector2(right.X + 16, secLiquids + 4), UiTheme.TextDim);
        CreatorShell.DrawSectionHeading(sb, theme, "Validation", right.X + 16, secValidation);
        int vy = secValidation + 28;
        if (_validationIssues.Count == 0)
            sb.DrawString(theme.Small, "no issues", new Vector2(right.X + 16, vy), UiTheme.Ok);
        else
        {
            // At most four issues are listed: errors prefixed "! " in Danger, warnings prefixed "~
            // " in a warning color, plus a "+N more" line for the rest.
            for (int i = 0; i < Math.Min(_validationIssues.Count, 4); i++)
            {
                LiquidValidationIssue issue = _validationIssues[i];
                Color issueColor = issue.IsError ? UiTheme.Danger : new Color(230, 190, 80);
                string prefix = issue.IsError ? "! " : "~ ";
                sb.DrawString(theme.Small, UiTheme.Ellipsize(theme.Small, prefix + issue.Message, right.Width - 44),
                    new Vector2(right.X + 16, vy), issueColor);
                vy += 20;
            }
            if (_validationIssues.Count > 4)
                sb.DrawString(theme.Small, $"+{_validationIssues.Count - 4} more", new Vector2(right.X + 16, vy), UiTheme.TextDim);
        }
        int buttonsY = secButtons;
        CreatorShell.DrawSectionHeading(sb, theme, "Publish", right.X + 16, buttonsY);
        // While publishing, the cached status is replaced by "publishing...".
        string publishText = _publishTask == null ? _publishStatus : "publishing...";
        sb.DrawString(theme.Small, publishText, new Vector2(right.X + 16, buttonsY + 28), UiTheme.TextDim);

        // Publish + Back
        (Rectangle publishBtn, Rectangle backBtn) = RightPanelButtons();
        // Uses the same condition as the click handler, so the button looks disabled exactly when
        // clicks on it are ignored.
        bool canPublish = _publishTask == null;
        UiTextures.FillRect(sb, publishBtn, canPublish ? new Color(30, 36, 48) : new Color(24, 25, 32));
        UiTextures.OutlineRect(sb, publishBtn, 1, canPublish ? UiTheme.Accent : new Color(45, 46, 58));
        sb.DrawString(theme.Body, "Publish",
            new Vector2(publishBtn.X + (publishBtn.Width - theme.Body.MeasureString("Publish").X) / 2f, publishBtn.Y + 9),
            canPublish ? UiTheme.Text : UiTheme.TextDim);
        UiTextures.FillRect(sb, backBtn, new Color(30, 36, 48));
        UiTextures.OutlineRect(sb, backBtn, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Body, "Back to Rooms",
            new Vector2(backBtn.X + (backBtn.Width - theme.Body.MeasureString("Back to Rooms").X) / 2f, backBtn.Y + 9), UiTheme.Text);

        if (_toastTimer > 0f && _toast.Length > 0)
        {
            Vector2 tsz = theme.Body.MeasureString(_toast);
            // The toast is centred on x 960, the middle of the 1920-wide reference space, 40
            // pixels above the workspace bottom.
            sb.DrawString(theme.Body, _toast, new Vector2(960 - tsz.X / 2f, _editLayout.Workspace.Bottom - 40), UiTheme.Accent);
        }

        _editShell.DrawOverlay(sb);
        // The dialog is drawn last so it covers everything else in the batch.
        _backDialog.Draw(sb, theme);
    }

    public void Dispose()
    {
        // Frees the baked terrain texture; repeat calls return at once.
        if (_disposed) return;
        _disposed = true;
        _gridTex?.Dispose();
        _gridTex = null;
    }
}
