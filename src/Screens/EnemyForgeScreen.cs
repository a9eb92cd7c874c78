/*
 * Runs a two-mode creator screen for enemy documents: a browse grid of cards, and an editor that
 * works on a private copy of one document. Update and Draw both branch on _mode. Each browse card
 * carries an Open action that either starts editing a new or loaded draft or hands a downloaded
 * document straight to OnPlaytest. In edit mode every archetype, size and stat change goes through
 * ApplyEdit onto the CommandStack, whose Changed event marks the copy dirty, and Save writes it to
 * the repository and clears the flag. Publishing runs as a stored task that UpdateEdit polls each
 * frame, and leaving with unsaved changes goes through a confirmation dialog first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Core;
using Melreren.Creator.Domain;
using Melreren.Creator.Editor;
using Melreren.Creator.Mapping;
using Melreren.Creator.Persistence;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Enemies;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// The enemy forge. Browse shows the local drafts plus downloaded community enemies
/// (tapping one opens it in a playtest). Edit picks an archetype and size (Sludge
/// only), tunes three stat controls, shows a color/shape silhouette preview, and
/// publishes. Playtest hands a copy of the live document to <see cref="OnPlaytest"/>.
/// </summary>
public class EnemyForgeScreen : Screen
{
    private enum Mode { Browse, Edit }

    private readonly MenuBackdrop _backdrop = new MenuBackdrop();
    private readonly ConfirmationDialog _backDialog = new ConfirmationDialog();
    private readonly CommandStack _commands = new CommandStack();
    /// <summary>
    /// One entry per browse card. Id is Guid.Empty for the "New Enemy" card and for downloads.
    /// IsNew and Community choose the label colour and subtitle in DrawBrowse, and Open runs on a
    /// click or on Confirm.
    /// </summary>
    private readonly List<(string Label, Guid Id, bool IsNew, bool Community, Action Open)> _cards =
        new List<(string, Guid, bool, bool, Action)>();
    private readonly CreatorScroller _browseScroll = new CreatorScroller();
    /// <summary>
    /// The array order defines the size indices used by focus items, SizeRect rows and mouse
    /// hit-testing, so all three stay aligned only while this order holds.
    /// </summary>
    private static readonly (string Label, SludgeEnemy.SizeClass Size)[] Sizes =
    {
        ("Small", SludgeEnemy.SizeClass.Small),
        ("Medium", SludgeEnemy.SizeClass.Medium),
        ("Giant", SludgeEnemy.SizeClass.Giant)
    };
    private const int MaxNameLength = 32;
    private readonly CreatorShell _shell;          // browse list
    private int _cardSelected;
    /// <summary>
    /// Built at the 1920x1080 reference size, so every rectangle derived from it is in reference
    /// coordinates. Mouse positions are converted with WindowToRef before they are tested against
    /// these rectangles.
    /// </summary>
    private CreatorLayout _editLayout = CreatorLayout.BuildEditor(1920, 1080, 0.16f, 0.19f, 40);
    private readonly CreatorShell _editShell;      // edit-screen shell
    private bool _nameEditing;
    /// <summary>
    /// Tab index chosen from the edit shell while leaving is still pending. ConfirmExit reads it
    /// and clears it, so it survives the unsaved-changes dialog.
    /// </summary>
    private int? _pendingNav;
    /// <summary>
    /// Step size for the HP and speed scales. The result is rounded to two decimals before
    /// clamping, so float drift cannot build up over repeated steps.
    /// </summary>
    private const float HpStep = 0.25f;
    private const float SpeedStep = 0.25f;
    /// <summary>
    /// Rebuilt every edit frame, because the size entries exist only while the archetype is sludge.
    /// _focus indexes into this list.
    /// </summary>
    private readonly List<FocusItem> _focusItems = new List<FocusItem>();
    private int _focus;
    /// <summary>
    /// Indexed by stat: 0 is the HP scale, 1 is the speed scale, 2 is the essence value. This
    /// matches StepStat and the stat rows.
    /// </summary>
    private readonly CreatorButton[] _minus = new CreatorButton[3];
    private readonly CreatorButton[] _plus = new CreatorButton[3];

    private enum FocusKind { Archetype, Size, Stat, Action }

    /// <summary>
    /// One keyboard-focusable control. Rect is in reference coordinates and lets a mouse click move
    /// focus onto the matching entry.
    /// </summary>
    private struct FocusItem
    {
        public FocusKind Kind;
        public int Index;          // archetype index / size index / stat index
        public bool Enabled;
        public Rectangle Rect;
    }

    private Mode _mode = Mode.Browse;
    private EnemyDocument _doc;
    /// <summary>
    /// Set by the command stack's Changed event and by the undo/redo shortcuts. Cleared by Save and
    /// when editing starts. Drives the status text and the unsaved-changes dialog.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Non-null while a publish is running. It blocks a second Publish, greys out the button and
    /// replaces the status line with "publishing...".
    /// </summary>
    private Task<PublishResult> _publishTask;
    private string _publishStatus = "";
    private string _toast = "";
    /// <summary>
    /// Seconds the toast stays visible. Update counts it down every frame, and only DrawEdit draws
    /// the toast.
    /// </summary>
    private float _toastTimer;
    /// <summary>
    /// Total elapsed seconds. It drives the orbit, pulse and wobble animations in the preview.
    /// </summary>
    private float _time;
    private string _nameDraft = "";

    public EnemyForgeScreen(GameContext ctx) : base(ctx)
    {
        _backdrop.Init();
        _shell = new CreatorShell(ctx, CreatorLayout.BuildFullWidth(1920, 1080, 48, 44));
        // In browse mode there is no edit state to lose, so tab choices are forwarded at once.
        _shell.Setup(2, tab =>
        {
            OnTabNavigate?.Invoke(tab);
        });
        _editShell = new CreatorShell(ctx, _editLayout);
        // Tab 2 is treated as this screen. Any other tab is stored and then goes through the same
        // exit path as Back, so unsaved edits prompt first.
        _editShell.Setup(2, tab =>
        {
            if (tab == 2) return; // already here
            _pendingNav = tab;
            RequestBack();
        });
        _backDialog.OnYes = ConfirmExit;
        // Choosing "Stay" only plays a sound. The dialog closes and the editor keeps its document.
        _backDialog.OnNo = () => Ctx.Audio.PlaySfx("ui_back", 1f);
        _commands.Changed += () => _dirty = true;
        for (int i = 0; i < 3; i++)
        {
            // Button positions are computed once from _editLayout. Minus sits 104 px and plus 52
            // px left of the row's right edge, each 44 px square and 4 px below the row top.
            var row = StatRowRect(i);
            _minus[i] = new CreatorButton
            {
                Rect = new Rectangle(row.Right - 104, row.Y + 4, 44, 44),
                Label = "-"
            };
            _plus[i] = new CreatorButton
            {
                Rect = new Rectangle(row.Right - 52, row.Y + 4, 44, 44),
                Label = "+"
            };
        }
        _editShell.Status.AddAction("Undo", () => _commands.Undo(), "Undo last change (Ctrl+Z)");
        _editShell.Status.AddAction("Redo", () => _commands.Redo(), "Redo (Ctrl+Y)");
        _editShell.Status.AddAction("Save", SaveEnemy, "Save enemy (Ctrl+S)");
        _editShell.Status.AddAction("Playtest", Playtest, "Launch playtest with this enemy");
    }

    /// <summary>Where Back returns from the browse list.</summary>
    public Screen ReturnTo { get; set; }
    /// <summary>Back navigation: which root the back-stack closes onto.</summary>
    public Action<Screen> OnBackNavigate { get; set; }
    public Action<int> OnTabNavigate { get; set; }
    public Action<EnemyDocument> OnPlaytest { get; set; }

    public override void OnEnter()
    {
        // Cards are rebuilt only in browse mode, so re-entering while editing keeps the open
        // document and its undo history.
        if (_mode == Mode.Browse) RebuildBrowseCards();
    }

    private void RebuildBrowseCards()
    {
        _cards.Clear();
        // The first card is always "New Enemy", so the list is never empty and _cardSelected = 0
        // is always a valid index.
        _cards.Add(("New Enemy", Guid.Empty, true, false, () => StartEditing(EnemyDocument.CreateDefault(EnemyArchetypes.All[0].Id), isNew: true)));
        foreach (var draft in Ctx.CreatorRepository.List(CreatorContentType.Enemy))
        {
            // The id is captured per draft, so each card reloads its own draft from the repository
            // when opened.
            _cards.Add((string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed enemy" : draft.Name,
                draft.Id, false, false, () => OpenDraft(draft.Id)));
        }
        foreach (var downloaded in Ctx.CreatorDownload.ListDownloadedEnemies())
        {
            // Downloaded enemies are never opened in the editor. Their card sends the document
            // straight to the playtest callback.
            _cards.Add((downloaded.Name + " (downloaded)", Guid.Empty, false, true,
                () => OnPlaytest?.Invoke(downloaded)));
        }
        _cardSelected = 0;
    }

    public void OpenDraft(Guid id)
    {
        var doc = Ctx.CreatorRepository.Load<EnemyDocument>(CreatorContentType.Enemy, id);
        // A missing draft leaves the mode unchanged, so the screen stays on the browse list.
        if (doc == null) { Toast("Could not load that enemy."); return; }
        StartEditing(doc, isNew: false);
    }

    private void StartEditing(EnemyDocument doc, bool isNew)
    {
        // Edits go to a clone, so the document passed in stays untouched by anything done in the
        // editor.
        _doc = doc.Clone();
        // Only new documents with a blank name get an automatic "Enemy N" name. Loaded drafts keep
        // their stored name, even if it is blank.
        if (isNew && string.IsNullOrWhiteSpace(_doc.Name)) _doc.Name = NextEnemyName();
        // Clearing the stack and the dirty flag together means undo cannot reach back into a
        // previously edited enemy.
        _commands.Clear();
        _dirty = false;
        _nameEditing = false;
        _focus = 0;
        _publishTask = null;
        // Runs after _dirty is reset, because the status text depends on the dirty flag.
        _publishStatus = RefreshPublishStatus();
        _mode = Mode.Edit;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private string RefreshPublishStatus()
    {
        if (_doc == null) return "";
        var meta = Ctx.CreatorSync.Load(CreatorContentType.Enemy, _doc.Id);
        if (meta == null) return "not published yet";
        // The text depends on _dirty and on the saved copy's hash against the last publish, so it
        // is refreshed after saving and after a publish finishes.
        return _dirty || EnemyApiMapper.CanonicalBodyJson(_doc).GetSha256Hex() != meta.LastPublishedHash
            ? $"published v{meta.LastRemoteVersionNumber} - has local changes"
            : $"published v{meta.LastRemoteVersionNumber} - up to date";
    }

    private void Publish()
    {
        // Does nothing without a document or while a previous publish is still running.
        if (_doc == null || _publishTask != null) return;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        Toast("Publishing...");
        // The task is only stored here. UpdateEdit notices completion, shows its message as a
        // toast and refreshes the status text.
        _publishTask = Ctx.PublishCheckedAsync(CreatorContentType.Enemy, _doc.Id, () => Ctx.CreatorPublish.PublishEnemyAsync(_doc.Id));
    }

    private void Playtest()
    {
        if (_doc == null) return;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        // A fresh clone is passed, so whatever the playtest does to its document cannot touch the
        // editor's copy.
        OnPlaytest?.Invoke(_doc.Clone());
    }

    /// <summary>
    /// Numbered from the count of stored drafts. With three drafts saved, the new enemy is named
    /// "Enemy 4".
    /// </summary>
    private string NextEnemyName() =>
        $"Enemy {Ctx.CreatorRepository.List(CreatorContentType.Enemy).Count + 1}";

    private void CommitName()
    {
        if (_doc != null)
        {
            // Leading and trailing spaces are trimmed, and an empty result is accepted. The editor
            // then shows "unnamed enemy" as placeholder text.
            var name = _nameDraft.Trim();
            // Renames bypass the command stack, so they mark the copy dirty directly and cannot be
            // undone with Ctrl+Z.
            if (name != _doc.Name) { _doc.Name = name; _dirty = true; }
        }
        _nameEditing = false;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void GoToBrowse()
    {
        // Dropping the document makes UpdateEdit and DrawEdit return early until editing starts
        // again.
        _doc = null;
        _mode = Mode.Browse;
        RebuildBrowseCards();
    }

    /// <summary>
    /// Every undoable edit passes through here. The mutation is applied to the live document first,
    /// then the command receives that document together with before and after snapshots, so the
    /// stack holds both states.
    /// </summary>
    private void ApplyEdit(Action<EnemyDocument> mutate)
    {
        var current = _doc;
        if (current == null) return;
        var snapshotBefore = current.Clone();
        mutate(current);
        _commands.Execute(new EnemyEditCommand(current, snapshotBefore, current.Clone()));
    }

    private void SelectArchetype(string id)
    {
        var current = _doc;
        if (current == null || current.ArchetypeId == id) return;
        // Picking the archetype that is already selected returns early, so no empty command is
        // recorded and no sound plays.
        ApplyEdit(doc => EnemyDocument.ResetTuning(doc, id));
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void SelectSize(SludgeEnemy.SizeClass size)
    {
        var current = _doc;
        // Size applies only to sludge. For any other archetype, or the same size, nothing is
        // recorded.
        if (current == null || current.ArchetypeId != "sludge" || current.SizeClass == size) return;
        ApplyEdit(doc => doc.SizeClass = size);
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void StepStat(int index, int direction)
    {
        var current = _doc;
        if (current == null) return;
        switch (index)
        {
            case 0:
                // Rounded to two decimals, then clamped to 0.25–4. For example, 3.75 + 0.25 gives
                // 4.0. Pressing + again gives 4.25, which clamps back to 4.0, equals the current
                // value and returns without a command or a sound.
                var hp = Math.Clamp(MathF.Round(current.HpScale + direction * HpStep, 2), 0.25f, 4f);
                if (hp == current.HpScale) return;
                ApplyEdit(doc => doc.HpScale = hp);
                break;
            case 1:
                // Same rule as HP, but with an upper limit of 2. A value of 0.25 minus one step
                // gives 0, which clamps back to 0.25 and is ignored.
                var speed = Math.Clamp(MathF.Round(current.SpeedScale + direction * SpeedStep, 2), 0.25f, 2f);
                if (speed == current.SpeedScale) return;
                ApplyEdit(doc => doc.SpeedScale = speed);
                break;
            default:
                // Essence is an integer from 1 to 20 and moves by 1 per press. Any index other
                // than 0 or 1 falls into this case.
                var essence = Math.Clamp(current.EssenceValue + direction, 1, 20);
                if (essence == current.EssenceValue) return;
                ApplyEdit(doc => doc.EssenceValue = essence);
                break;
        }
        // Reached only when a value actually changed, because every no-op case returns earlier.
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
    }

    /// <summary>
    /// Rows are 48 px tall and 56 px apart, starting 48 px below the panel top. Stat 2 therefore
    /// starts at RightPanel.Y + 160.
    /// </summary>
    private Rectangle StatRowRect(int index)
    {
        var r = _editLayout.RightPanel;
        int y = r.Y + 48 + index * 56;
        return new Rectangle(r.X + 16, y, r.Width - 32, 48);
    }

    /// <summary>
    /// The publish section starts 24 px below the third stat row slot: Y + 48 + 168 = Y + 216, so
    /// publishY = Y + 240. The button sits 60 px lower, and Back is pinned 60 px above the panel
    /// bottom.
    /// </summary>
    private (int PublishY, Rectangle PublishBtn, Rectangle BackBtn) RightPanelPublish()
    {
        var r = _editLayout.RightPanel;
        int statsEnd = r.Y + 48 + 3 * 56;
        int publishY = statsEnd + 24;
        var publishBtn = new Rectangle(r.X + 16, publishY + 60, r.Width - 32, 44);
        var backBtn = new Rectangle(r.X + 16, r.Bottom - 60, r.Width - 32, 44);
        return (publishY, publishBtn, backBtn);
    }

    /// <summary>
    /// Order is archetypes, then sizes (sludge only), then the three stats. Up/Down moves through
    /// this order, and the focus index shifts whenever the size entries appear or disappear.
    /// </summary>
    private void RebuildFocusItems()
    {
        _focusItems.Clear();
        for (int i = 0; i < EnemyArchetypes.All.Count; i++)
            _focusItems.Add(new FocusItem { Kind = FocusKind.Archetype, Index = i, Enabled = true, Rect = ArchetypeRect(i) });
        if (_doc.ArchetypeId == "sludge")
            for (int i = 0; i < Sizes.Length; i++)
                _focusItems.Add(new FocusItem { Kind = FocusKind.Size, Index = i, Enabled = true, Rect = SizeRect(i) });
        for (int i = 0; i < 3; i++)
            _focusItems.Add(new FocusItem { Kind = FocusKind.Stat, Index = i, Enabled = true, Rect = StatRowRect(i) });
    }

    /// <summary>
    /// One 64 px row per archetype, spaced 72 px apart, starting 44 px below the left panel top,
    /// which leaves space for the heading.
    /// </summary>
    private Rectangle ArchetypeRect(int index)
    {
        var l = _editLayout.LeftPanel;
        int y = l.Y + 44 + index * 72;
        return new Rectangle(l.X + 12, y, l.Width - 24, 64);
    }

    /// <summary>
    /// Size rows begin 56 px below the end of the archetype slots and are 44 px tall and 52 px
    /// apart. DrawEdit puts the SIZE heading 36 px above the first row.
    /// </summary>
    private Rectangle SizeRect(int index)
    {
        var l = _editLayout.LeftPanel;
        int y = l.Y + 44 + EnemyArchetypes.All.Count * 72 + 56 + index * 52;
        return new Rectangle(l.X + 12, y, l.Width - 24, 44);
    }

    /// <summary>
    /// Wraps in both directions. The double modulo turns a negative remainder positive: with _focus
    /// 0, delta -1 and 6 items, ((0 - 1) % 6 + 6) % 6 = 5. The guard limits the search for an
    /// enabled item to one full lap.
    /// </summary>
    private void MoveFocus(int delta)
    {
        int n = _focusItems.Count;
        if (n == 0) return;
        for (int guard = 0; guard < n; guard++)
        {
            _focus = ((_focus + delta) % n + n) % n;
            if (_focusItems[_focus].Enabled) { Ctx.Audio.PlaySfx("ui_navigate", 1f); return; }
        }
    }

    /// <summary>
    /// Confirm on a stat row always steps it up. Stepping down needs Left or the minus button.
    /// </summary>
    private void ActivateFocus()
    {
        var item = _focusItems[_focus];
        switch (item.Kind)
        {
            case FocusKind.Archetype:
                SelectArchetype(EnemyArchetypes.All[item.Index].Id);
                break;
            case FocusKind.Size:
                SelectSize(Sizes[item.Index].Size);
                break;
            case FocusKind.Stat:
                StepStat(item.Index, +1);
                break;
        }
    }

    /// <summary>
    /// Moves focus to the first item whose rectangle contains the point. If none does, focus stays
    /// where it was.
    /// </summary>
    private void SetFocus(Vector2 refMouse)
    {
        for (int i = 0; i < _focusItems.Count; i++)
        {
            var item = _focusItems[i];
            if (item.Rect.Contains((int)refMouse.X, (int)refMouse.Y)) { _focus = i; return; }
        }
    }

    /// <summary>
    /// Bounds check first, because Draw can run before UpdateEdit has rebuilt or clamped the focus
    /// list.
    /// </summary>
    private bool IsFocused(FocusKind kind, int index) =>
        _focus < _focusItems.Count && _focusItems[_focus].Kind == kind && _focusItems[_focus].Index == index;

    /// <summary>
    /// Clears the dirty flag before refreshing, so the publish status compares the saved copy's
    /// hash rather than reporting local changes.
    /// </summary>
    private void SaveEnemy()
    {
        if (_doc == null) return;
        Ctx.CreatorRepository.Save(_doc);
        _dirty = false;
        _publishStatus = RefreshPublishStatus();
        Toast("Saved.");
    }

    private void RequestBack()
    {
        // With unsaved changes only the dialog opens. Its Yes button later calls ConfirmExit, and
        // its No button leaves everything as it is.
        if (_dirty) { _backDialog.Show("UNSAVED CHANGES?", "Leave the forge without saving this enemy?", "Leave", "Stay"); return; }
        ConfirmExit();
    }

    private void ConfirmExit()
    {
        // The pending tab is read and cleared before switching to browse, so it cannot fire again
        // on a later exit.
        var nav = _pendingNav;
        _pendingNav = null;
        GoToBrowse();
        if (nav.HasValue) OnTabNavigate?.Invoke(nav.Value);
    }

    private void Toast(string message) { _toast = message; _toastTimer = 2.5f; }

    /// <summary>
    /// Runs the backdrop, clock and toast timer in both modes, then branches. Browse input is
    /// handled inline here, and edit input goes through UpdateEdit.
    /// </summary>
    public override void Update(float dt)
    {
        var vp = Ctx.Graphics.Viewport;
        // tf maps window pixels to the 1920x1080 reference space that all the layout rectangles
        // use.
        var tf = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, intensity);
        _time += dt;
        if (_toastTimer > 0f) _toastTimer -= dt;

        if (_mode == Mode.Browse)
        {
            _shell.Update(tf, dt);
            var st = _shell.Status;
            st.StateText = "Ready";
            st.StateColor = UiTheme.Ok;
            st.StatsText = $"{_cards.Count} enemies";
            var input = Ctx.Input;
            var refMouse = tf.WindowToRef(input.MousePosition);
            // Back in browse mode leaves the screen. With no ReturnTo set, the screen passes
            // itself.
            if (input.WasPressed(InputAction.Back)) { OnBackNavigate?.Invoke(ReturnTo ?? this); return; }

            int cols = BrowseCols();
            var area = BrowseArea();
            // Uses the same 300x140 card size and 16 px gap as CardRect, so the scroll limit
            // matches the drawn grid. A grid shorter than the area gives a limit of 0.
            int bh = CreatorGrid.RequiredHeight(_cards.Count, cols, 140, 16);
            _browseScroll.MaxOffset = Math.Max(0, bh - area.Height);
            _browseScroll.Update(input);

            // Arrow keys step through cards in list order and stop at either end rather than
            // wrapping, whatever the column count.
            if (input.WasKeyPressed(Keys.Right) || input.WasKeyPressed(Keys.Down))
                _cardSelected = Math.Min(_cards.Count - 1, _cardSelected + 1);
            else if (input.WasKeyPressed(Keys.Left) || input.WasKeyPressed(Keys.Up))
                _cardSelected = Math.Max(0, _cardSelected - 1);
            else if (input.WasPressed(InputAction.Confirm) && _cards.Count > 0)
            { Ctx.Audio.PlaySfx("ui_confirm", 1f); _cards[_cardSelected].Open(); return; }

            // Hovering a card selects it and clicking opens it. The early return stops a click
            // from also reaching the New button in the same frame.
            for (int i = 0; i < _cards.Count; i++)
            {
                var r = CardRect(i);
                if (r.Contains(refMouse))
                {
                    _cardSelected = i;
                    if (input.MouseLeftPressed)
                    { Ctx.Audio.PlaySfx("ui_confirm", 1f); _cards[i].Open(); return; }
                }
            }
            var newBtn = NewBtnRect();
            if (newBtn.Contains(refMouse) && input.MouseLeftPressed)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                StartEditing(EnemyDocument.CreateDefault(EnemyArchetypes.All[0].Id), isNew: true);
                return;
            }
            // The backdrop is pulled toward the selected card. In edit mode it is released with
            // null.
            _backdrop.AttractTo(CardRect(_cardSelected));
            return;
        }

        // Edit mode.
        _editShell.Update(tf, dt);
        // The stat buttons get input updates every edit frame, even while the dialog or name
        // editing swallows the rest of the input.
        for (int i = 0; i < 3; i++)
        {
            _minus[i].Update(Ctx.Input, tf);
            _plus[i].Update(Ctx.Input, tf);
        }
        _backdrop.AttractTo(null);
        UpdateEdit(tf, dt);
    }

    private void UpdateEdit(UiTransform tf, float dt)
    {
        var current = _doc;
        if (current == null) return;
        var input = Ctx.Input;

        // Polled rather than awaited. Task.Result rethrows a faulted task's error as an
        // AggregateException, so a failure becomes a toast instead of ending the frame.
        if (_publishTask != null && _publishTask.IsCompleted)
        {
            var task = _publishTask;
            _publishTask = null;
            string message;
            try { message = task.Result.Message; }
            catch (Exception ex) { message = "Publish failed: " + ex.Message; }
            Toast(message);
            _publishStatus = RefreshPublishStatus();
        }

        // Rebuilt before the clamp, so an archetype change that removes the size entries cannot
        // leave _focus past the end of the list.
        RebuildFocusItems();
        if (_focus >= _focusItems.Count) _focus = Math.Max(0, _focusItems.Count - 1);

        // While the dialog is open it takes all input.
        if (_backDialog.Open) { _backDialog.Update(dt, input, tf); return; }

        var refMouse = tf.WindowToRef(input.MousePosition);
        // Modifiers come from the raw keyboard state, while the key presses come from the input
        // service's edge detection.
        var keys = Keyboard.GetState();
        bool ctrl = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        if (ctrl && input.WasKeyPressed(Keys.S)) { SaveEnemy(); return; }
        // Ctrl+Z counts as undo only while left Shift is up. Ctrl+Shift+Z and Ctrl+Y both redo.
        // Each shortcut returns at once, so the key press is not handled again below.
        if (ctrl && input.WasKeyPressed(Keys.Z) && !keys.IsKeyDown(Keys.LeftShift))
        { if (_commands.CanUndo) { _commands.Undo(); _dirty = true; Toast("Undo."); } return; }
        if ((ctrl && input.WasKeyPressed(Keys.Y)) || (ctrl && input.WasKeyPressed(Keys.Z) && keys.IsKeyDown(Keys.LeftShift)))
        { if (_commands.CanRedo) { _commands.Redo(); _dirty = true; Toast("Redo."); } return; }

        if (_nameEditing)
        {
            // While renaming, all other edit input is skipped, and every path through this block
            // returns.
            string typed = Ctx.Input.ConsumeText();
            if (typed.Length > 0)
            {
                var filtered = new System.Text.StringBuilder(typed.Length);
                // Keeps printable ASCII from space to '~' only, dropping control characters and
                // anything outside that range.
                foreach (char c in typed) if (c >= 32 && c <= 126) filtered.Append(c);
                typed = filtered.ToString();
            }
            // Appends only what fits in 32 characters. With a 30-character draft and "abcd" typed,
            // only "ab" is added.
            if (typed.Length > 0 && _nameDraft.Length < MaxNameLength)
                _nameDraft += typed.Substring(0, Math.Min(typed.Length, MaxNameLength - _nameDraft.Length));
            if (input.WasKeyPressed(Keys.Back) && _nameDraft.Length > 0) _nameDraft = _nameDraft[..^1];
            // Enter, Escape and a click outside the field all commit the draft. None of them
            // cancels it.
            if (input.WasKeyPressed(Keys.Enter) || input.WasKeyPressed(Keys.Escape) ||
                (input.MouseLeftPressed && !_editShell.NameFieldRect.Contains(refMouse))) CommitName();
            return;
        }

        if (input.WasPressed(InputAction.Up)) MoveFocus(-1);
        else if (input.WasPressed(InputAction.Down)) MoveFocus(+1);

        // The focused item is checked again after the move. Left/Right act only on stat rows.
        if (_focus < _focusItems.Count && _focusItems[_focus].Enabled)
        {
            if (input.WasPressed(InputAction.Confirm)) ActivateFocus();
            if (_focusItems[_focus].Kind == FocusKind.Stat)
            {
                int index = _focusItems[_focus].Index;
                if (input.WasPressed(InputAction.Left)) StepStat(index, -1);
                else if (input.WasPressed(InputAction.Right)) StepStat(index, +1);
            }
        }

        if (input.MouseLeftPressed)
        {
            if (_editShell.NameFieldRect.Contains(refMouse))
            {
                // Editing starts from the current name. The draft is committed later by
                // CommitName.
                _nameEditing = true; _nameDraft = _doc.Name;
                Ctx.Audio.PlaySfx("ui_navigate", 1f); return;
            }
            // A click first moves focus to the clicked control, so keyboard focus follows the
            // mouse.
            for (int i = 0; i < EnemyArchetypes.All.Count; i++)
            {
                if (ArchetypeRect(i).Contains(refMouse))
                {
                    SetFocus(refMouse);
                    Ctx.Audio.PlaySfx("ui_confirm", 1f);
                    SelectArchetype(EnemyArchetypes.All[i].Id);
                    return;
                }
            }
            // Size rows are hit-tested only for sludge. For other archetypes the dimmed rows
            // ignore clicks.
            if (_doc.ArchetypeId == "sludge")
            {
                for (int i = 0; i < Sizes.Length; i++)
                {
                    if (SizeRect(i).Contains(refMouse))
                    {
                        SetFocus(refMouse);
                        Ctx.Audio.PlaySfx("ui_confirm", 1f);
                        SelectSize(Sizes[i].Size);
                        return;
                    }
                }
            }
            for (int i = 0; i < 3; i++)
            {
                if (_minus[i].Rect.Contains(refMouse)) { SetFocus(refMouse); StepStat(i, -1); return; }
                if (_plus[i].Rect.Contains(refMouse)) { SetFocus(refMouse); StepStat(i, +1); return; }
            }
            var (_, publishBtn, backBtn) = RightPanelPublish();
            // A click on Publish while a publish is running falls through to the Back test and the
            // Back action below.
            if (publishBtn.Contains(refMouse) && _publishTask == null) { Publish(); return; }
            if (backBtn.Contains(refMouse)) { RequestBack(); return; }
        }

        // Checked last, after the click handling. While renaming, Back never arrives here, because
        // that block returns first.
        if (input.WasPressed(InputAction.Back)) RequestBack();
    }

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        float uiScale = Ctx.Settings.Current.UiScale;
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
        // The backdrop is drawn into the canvas's own batch. The sprite batch then draws the UI,
        // and Canvas.End presents the result with the viewport size and UI scale.
        Ctx.Canvas.Begin(true);
        _backdrop.Draw(Ctx.Canvas.Sb, intensity);

        sb.Begin(SpriteSortMode.Deferred);
        if (_mode == Mode.Browse) DrawBrowse(sb); else DrawEdit(sb);
        sb.End();

        Ctx.Canvas.End(vp.Width, vp.Height, uiScale);
    }

    private Rectangle BrowseArea() => CreatorGrid.BrowseArea(_shell.Layout.Workspace);
    private int BrowseCols() => CreatorGrid.Columns(BrowseArea().Width, 300, 16);
    /// <summary>
    /// Cells are 300x140 with a 16 px gap, shifted by the scroll offset. Update and Draw both call
    /// this, so hit areas and drawn cards match.
    /// </summary>
    private Rectangle CardRect(int index) =>
        CreatorGrid.Cell(index, BrowseCols(), 300, 140, 16, BrowseArea(), _browseScroll.Offset);
    private Rectangle NewBtnRect() =>
        CreatorGrid.NewBtnRect(_shell.Layout.Workspace,
            (int)Ctx.Theme.Body.MeasureString("+ New Enemy").X);

    private void DrawBrowse(SpriteBatch sb)
    {
        var theme = Ctx.Theme;
        _shell.DrawBackground(sb);
        var ws = _shell.Layout.Workspace;
        CreatorShell.DrawBrowseHeader(sb, theme, ws, "ENEMY FORGE", "pick an enemy draft or start a new one", NewBtnRect(), "+ New Enemy");

        for (int i = 0; i < _cards.Count; i++)
        {
            var r = CardRect(i);
            bool selected = i == _cardSelected;
            var bg = selected ? new Color(32, 34, 46) : UiTheme.Panel;
            var border = selected ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, r, bg);
            UiTextures.OutlineRect(sb, r, selected ? 2 : 1, border);
            var (lbl, _, isNew, isCommunity, _) = _cards[i];
            // The label colour shows the card type: accent for New, violet for community cards,
            // normal text for local drafts.
            var tc = isNew ? UiTheme.Accent : isCommunity ? new Color(180, 160, 220) : UiTheme.Text;
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, lbl, r.Width - 28), new Vector2(r.X + 14, r.Y + 14), tc);
            string sub = isNew ? "Create a new enemy" : isCommunity ? "Community - playtest" : "Local draft";
            sb.DrawString(theme.Small, sub, new Vector2(r.X + 14, r.Y + 44), UiTheme.TextDim);
            if (selected) UiTextures.FillRect(sb, new Rectangle(r.X, r.Y, 3, r.Height), UiTheme.Accent);
        }

        // A count of 1 means only the "New Enemy" card exists.
        if (_cards.Count <= 1)
            sb.DrawString(theme.Body, "No enemies yet. Create your first enemy with the button above.",
                new Vector2(ws.X + 40, ws.Y + 160), UiTheme.TextDim);

        CreatorShell.DrawScrollbar(sb, theme, BrowseArea(), _browseScroll);
        _shell.DrawOverlay(sb);
    }

    private void DrawEdit(SpriteBatch sb)
    {
        var theme = Ctx.Theme;
        var current = _doc;
        if (current == null) return;
        _editShell.DrawBackground(sb);

        // Name field: click to rename.
        var nr = _editShell.NameFieldRect;
        // While renaming, the field shows the draft being typed instead of the stored name.
        string nameDisplay = _nameEditing ? _nameDraft : current.Name;
        bool nameFilled = nameDisplay.Length > 0;
        string displayName = nameFilled ? nameDisplay : "unnamed enemy";
        if (_nameEditing) UiTextures.OutlineRect(sb, nr, 2, UiTheme.SoulGlow);
        sb.DrawString(theme.Body, displayName,
            new Vector2(nr.X + 8, nr.Y + 5),
            nameFilled || _nameEditing ? UiTheme.Text : UiTheme.TextDim);

        // Left panel: archetype list + (sludge only) size picker.
        var l = _editLayout.LeftPanel;
        CreatorShell.DrawSectionHeading(sb, theme, "ARCHETYPE", l.X + 12, l.Y + 8);
        for (int i = 0; i < EnemyArchetypes.All.Count; i++)
        {
            var archetype = EnemyArchetypes.All[i];
            var r = ArchetypeRect(i);
            bool selected = archetype.Id == current.ArchetypeId;
            bool focused = IsFocused(FocusKind.Archetype, i);
            var bg = selected ? new Color(30, 34, 48) : UiTheme.Panel;
            var border = selected || focused ? UiTheme.SoulGlow : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, r, bg);
            UiTextures.OutlineRect(sb, r, selected ? 2 : 1, border);
            var swatch = ArchetypeColor(archetype.Id);
            UiTextures.FillRect(sb, new Rectangle(r.X + 10, r.Y + 10, 14, 14), swatch);
            sb.DrawString(theme.Body, archetype.Label, new Vector2(r.X + 32, r.Y + 10),
                selected ? UiTheme.Text : UiTheme.TextDim);
            sb.DrawString(theme.Small, ArchetypeBlurb(archetype.Id), new Vector2(r.X + 32, r.Y + 34), UiTheme.TextDim);
            if (selected) UiTextures.FillRect(sb, new Rectangle(r.X, r.Y, 3, r.Height), UiTheme.Accent);
        }

        bool isSludge = current.ArchetypeId == "sludge";
        // Sits 20 px below the last archetype slot, which puts it 36 px above the first size row
        // from SizeRect.
        int sizeHeadY = l.Y + 44 + EnemyArchetypes.All.Count * 72 + 20;
        CreatorShell.DrawSectionHeading(sb, theme, "SIZE", l.X + 12, sizeHeadY);
        if (!isSludge)
            sb.DrawString(theme.Small, "(sludge only)", new Vector2(l.X + 60, sizeHeadY), UiTheme.TextDim);
        for (int i = 0; i < Sizes.Length; i++)
        {
            var r = SizeRect(i);
            bool selected = isSludge && current.SizeClass == Sizes[i].Size;
            bool focused = IsFocused(FocusKind.Size, i);
            var bg = selected ? new Color(30, 34, 48) : UiTheme.Panel;
            var border = selected || focused ? UiTheme.SoulGlow : UiTheme.PanelBorder;
            // For non-sludge archetypes the rows are drawn in flat dark colours and focus
            // highlighting is ignored, to match the clicks being ignored.
            if (!isSludge) { bg = new Color(18, 19, 26); border = new Color(30, 31, 40); }
            UiTextures.FillRect(sb, r, bg);
            UiTextures.OutlineRect(sb, r, selected ? 2 : 1, border);
            sb.DrawString(theme.Body, Sizes[i].Label, new Vector2(r.X + 14, r.Y + 9),
                isSludge && (selected || focused) ? UiTheme.Text : UiTheme.TextDim);
        }

        // Preview: archetype silhouette in archetype color, label appended for sludge size.
        var ws = _editLayout.Workspace;
        DrawEnemyPreview(sb, theme, current, ws);

        // Right panel: stat controls + publish.
        var r2 = _editLayout.RightPanel;
        CreatorShell.DrawSectionHeading(sb, theme, "STATS", r2.X + 12, r2.Y + 8);
        // The order must match the stat indices used by StepStat and the button arrays.
        string[] statLabels = { "HP SCALE", "SPEED SCALE", "ESSENCE" };
        string[] statValues = { $"x{current.HpScale:0.##}", $"x{current.SpeedScale:0.##}", $"{current.EssenceValue} essence" };
        for (int i = 0; i < 3; i++)
        {
            var r = StatRowRect(i);
            bool focused = IsFocused(FocusKind.Stat, i);
            UiTextures.FillRect(sb, r, UiTheme.Panel);
            UiTextures.OutlineRect(sb, r, focused ? 2 : 1, focused ? UiTheme.SoulGlow : UiTheme.PanelBorder);
            sb.DrawString(theme.Small, statLabels[i], new Vector2(r.X + 10, r.Y + 6), UiTheme.TextDim);
            sb.DrawString(theme.Body, statValues[i], new Vector2(r.X + 10, r.Y + 22), UiTheme.Text);
            _minus[i].Draw(sb, theme);
            _plus[i].Draw(sb, theme);
        }

        var (publishY, publishBtn, backBtn) = RightPanelPublish();
        CreatorShell.DrawSectionHeading(sb, theme, "PUBLISH", r2.X + 12, publishY);
        sb.DrawString(theme.Small, _publishTask != null ? "publishing..." : _publishStatus,
            new Vector2(r2.X + 16, publishY + 22), UiTheme.TextDim);
        bool canPublish = _publishTask == null;
        UiTextures.FillRect(sb, publishBtn, canPublish ? new Color(28, 50, 46) : new Color(18, 19, 26));
        UiTextures.OutlineRect(sb, publishBtn, 1, canPublish ? UiTheme.Accent : new Color(30, 31, 40));
        sb.DrawString(theme.Body, "Publish", new Vector2(publishBtn.X + 14, publishBtn.Y + 9),
            canPublish ? UiTheme.Text : UiTheme.TextDim);
        UiTextures.FillRect(sb, backBtn, UiTheme.Panel);
        UiTextures.OutlineRect(sb, backBtn, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Body, "Back to Enemies", new Vector2(backBtn.X + 14, backBtn.Y + 9), UiTheme.TextDim);

        // The status bar and header text are set during Draw, just before the overlay that shows
        // them.
        _editShell.Status.StateText = _dirty ? "Unsaved" : "Saved";
        _editShell.Status.StateColor = _dirty ? UiTheme.Accent : UiTheme.Ok;
        _editShell.Status.StatsText = $"{current.ArchetypeId} | x{current.HpScale:0.##} hp | x{current.SpeedScale:0.##} spd";
        _editShell.HeaderStatus = _dirty ? "Unsaved changes" : "";

        // Centred on the 1920 reference width, 36 px above the bottom bar.
        if (_toastTimer > 0f && _toast.Length > 0)
            sb.DrawString(theme.Body, _toast, new Vector2(1920 / 2f - theme.Body.MeasureString(_toast).X / 2f,
                _editLayout.BottomBar.Y - 36), UiTheme.Accent);

        _editShell.DrawOverlay(sb);
        _backDialog.Draw(sb, theme);
    }

    private void DrawEnemyPreview(SpriteBatch sb, UiTheme theme, EnemyDocument doc, Rectangle ws)
    {
        float cx = ws.X + ws.Width / 2f;
        float cy = ws.Y + ws.Height / 2f - 40f;
        float baseSize = doc.SizeClass switch
        {
            SludgeEnemy.SizeClass.Giant => 120f,
            SludgeEnemy.SizeClass.Medium => 80f,
            _ => 50f
        };
        // A medium enemy at HpScale 4 gives 80 × 2 = 160, and at 0.25 gives 80 × 0.5 = 40.
        float size = baseSize * MathF.Sqrt(doc.HpScale);
        var color = ArchetypeColor(doc.ArchetypeId);

        // Soft outer glow (layered translucent rects).
        float glowRadius = size * 1.6f;
        // Five square layers from 1.6× size down to 0.32×. The largest is drawn first with alpha
        // 28 and the smallest last with alpha 12, so overlapping layers build up brightness toward
        // the centre.
        for (int i = 4; i >= 0; i--)
        {
            float r = glowRadius * (i + 1) / 5f;
            int a = 12 + i * 4;
            UiTextures.FillRect(sb, new Rectangle((int)(cx - r), (int)(cy - r), (int)(r * 2f), (int)(r * 2f)),
                new Color(color.R, color.G, color.B, a));
        }

        switch (doc.ArchetypeId)
        {
            case "sludge":
                // Five orbs spaced 72° apart on an ellipse of 0.3 × size by 0.2 × size, turning at
                // 0.8 rad/s. Each orb's half-width wobbles between 0.45 and 0.75 of size.
                for (int i = 0; i < 5; i++)
                {
                    float a = _time * 0.8f + i * MathF.PI * 2f / 5f;
                    float orbX = cx + MathF.Cos(a) * size * 0.3f;
                    float orbY = cy + MathF.Sin(a) * size * 0.2f;
                    float orbSize = size * (0.6f + 0.15f * MathF.Sin(_time * 2f + i));
                    UiTextures.FillRect(sb, new Rectangle((int)(orbX - orbSize), (int)(orbY - orbSize),
                        (int)(orbSize * 2f), (int)(orbSize * 2f)), color);
                }
                break;
            case "shooter":
                DrawDiamond(sb, cx, cy, size, color);
                break;
            case "spreader":
                UiTextures.FillRect(sb, new Rectangle((int)(cx - size * 0.5f), (int)(cy - size * 0.5f),
                    (int)size, (int)size), color);
                // Six 16 px squares on a circle of radius 0.8 × size, spaced 60° apart and turning
                // at 1.2 rad/s.
                for (int i = 0; i < 6; i++)
                {
                    float a = _time * 1.2f + i * MathF.PI * 2f / 6f;
                    float r = size * 0.8f;
                    float ox = cx + MathF.Cos(a) * r;
                    float oy = cy + MathF.Sin(a) * r;
                    UiTextures.FillRect(sb, new Rectangle((int)(ox - 8), (int)(oy - 8), 16, 16), color);
                }
                break;
            case "bomber":
                // Swells and shrinks by 8% four radians per second, with a danger-coloured ring 6
                // px outside the pulsing square.
                float pulse = size * (1f + 0.08f * MathF.Sin(_time * 4f));
                UiTextures.FillRect(sb, new Rectangle((int)(cx - pulse), (int)(cy - pulse),
                    (int)(pulse * 2f), (int)(pulse * 2f)), color);
                UiTextures.OutlineRect(sb, new Rectangle((int)(cx - pulse - 6), (int)(cy - pulse - 6),
                    (int)((pulse + 6) * 2f), (int)((pulse + 6) * 2f)), 2, UiTheme.Danger);
                break;
            default:
                // Stone-dull rectangle.
                int mw = (int)(size * 1.4f);
                var mr = new Rectangle((int)(cx - mw / 2), (int)(cy - mw / 2), mw, mw);
                UiTextures.FillRect(sb, mr, color);
                UiTextures.OutlineRect(sb, mr, 2, new Color(80, 75, 70));
                break;
        }

        // Sludge gets its size class appended in lower case, for example "sludge (giant)".
        string label = doc.ArchetypeId + (doc.ArchetypeId == "sludge" ? $" ({doc.SizeClass.ToString().ToLowerInvariant()})" : "");
        sb.DrawString(theme.Body, label, new Vector2(cx - theme.Body.MeasureString(label).X / 2f, cy + size + 30f), UiTheme.Text);
        string stats = $"HP x{doc.HpScale:0.##}   Speed x{doc.SpeedScale:0.##}   Essence {doc.EssenceValue}";
        sb.DrawString(theme.Small, stats, new Vector2(cx - theme.Small.MeasureString(stats).X / 2f, cy + size + 58f), UiTheme.TextDim);
        sb.DrawString(theme.Small, "enemy preview", new Vector2(ws.X + 12, ws.Y + 8), UiTheme.TextDim);
    }

    /// <summary>
    /// The square's side is 1.2 × radius, centred on the point. The outline reuses the fill colour
    /// at alpha 100.
    /// </summary>
    private static void DrawDiamond(SpriteBatch sb, float cx, float cy, float radius, Color color)
    {
        // Approximated as a filled square with a translucent outline.
        int span = (int)(radius * 1.2f);
        var r = new Rectangle((int)(cx - span / 2), (int)(cy - span / 2), span, span);
        UiTextures.FillRect(sb, r, color);
        UiTextures.OutlineRect(sb, r, 1, new Color(color.R, color.G, color.B, (byte)100));
    }

    /// <summary>
    /// Swatch and preview colour per archetype id. Unknown ids fall back to the theme accent.
    /// </summary>
    private static Color ArchetypeColor(string id) => id switch
    {
        "sludge" => new Color(96, 190, 78),
        "shooter" => new Color(220, 140, 50),
        "spreader" => new Color(170, 100, 200),
        "bomber" => new Color(210, 70, 60),
        "mimic" => new Color(130, 125, 118),
        _ => UiTheme.Accent
    };

    /// <summary>
    /// Short description under each archetype name. Unknown ids get an empty string, so nothing is
    /// drawn.
    /// </summary>
    private static string ArchetypeBlurb(string id) => id switch
    {
        "sludge" => "hopping melee blob",
        "shooter" => "ranged ember shot",
        "spreader" => "spore fan burst",
        "bomber" => "charges and detonates",
        "mimic" => "stone that wakes",
        _ => ""
    };
}
