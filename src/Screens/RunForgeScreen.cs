/*
 * Runs a creator screen with three modes. The first is a browse grid of saved run drafts and
 * downloaded runs. The second is an edit view for one run's ordered list of encounter ids. The
 * third is a menu for picking an encounter to append. Update branches on _mode each frame, and
 * Draw follows the same branching. In edit mode, UpdateEdit first polls any publish task, then
 * handles shortcuts, name typing, mouse hits and keys in a fixed priority, returning after the
 * first that acts. Stage-list changes go through AddStage, RemoveStage and MoveStage, which push a
 * StageEditCommand and rebuild the parallel _stageInfo list. Saving, publishing, playtesting and
 * leaving all act on the _doc copy made by StartEditing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Creator.Domain;
using Melreren.Creator.Editor;
using Melreren.Creator.Mapping;
using Melreren.Creator.Runtime;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Screens;

// builder for the run data model: an ordered sequence of stages, each a reference to an encounter asset.
// the last stage ends the run. this has a timeline/queue UI for adding, removing, reordering, and selecting stages.
public class RunForgeScreen : Screen
{
    /// <summary>
    /// Browse shows the card grid, PickEncounter reuses _menu to choose a stage to append, and Edit
    /// is the timeline editor; Update and Draw both branch on this value.
    /// </summary>
    private enum Mode { Browse, PickEncounter, Edit }

    // a stage reference's resolved names for display, re-resolved whenever the stage list changes
    private sealed record StageInfo(string EncounterName, string RoomName, bool EncounterMissing, bool RoomMissing);

    /// <summary>
    /// Caps the typed run name at 32 characters, and is also used as the 32-pixel height of each
    /// left-panel stage row.
    /// </summary>
    private const int MaxNameLength = 32;
    /// <summary>
    /// Timeline geometry in reference pixels: each stage takes CardW + CardGap = 204 px
    /// horizontally, and TimelinePadding is added at both ends of the strip.
    /// </summary>
    private const int CardW = 180;
    private const int CardH = 130;
    private const int CardGap = 24;
    private const int TimelinePadding = 24;

    /// <summary>
    /// Only shown in PickEncounter mode, where it lists encounters plus a Back item.
    /// </summary>
    private readonly MenuList _menu = new();
    private readonly MenuBackdrop _backdrop = new();
    private readonly ConfirmationDialog _backDialog = new();
    private readonly CreatorShell _shell;
    /// <summary>
    /// Undo history for stage-list edits only; name changes in CommitName do not go through it.
    /// </summary>
    private readonly CommandStack _commands = new();

    /// <summary>
    /// One entry per browse card in display order; Activate runs that card's action, and Id is
    /// Guid.Empty for the New Run card and for downloaded runs.
    /// </summary>
    private readonly List<(string Label, Guid Id, bool IsNew, bool IsDownloaded, Action Activate)> _cards = new();
    private int _cardSelected;
    private readonly CreatorScroller _browseScroll = new();

    private readonly CreatorShell _editShell;
    private readonly List<StageInfo> _stageInfo = new();
    /// <summary>
    /// Index into doc.StageIds; it stays 0 when the list is empty, and the right panel then shows
    /// its placeholder text.
    /// </summary>
    private int _selectedStage;
    /// <summary>
    /// Horizontal timeline scroll in pixels, kept at or above 0; stage i is placed at
    /// TimelinePadding + i * 204 - _timelineScroll from the workspace's left edge.
    /// </summary>
    private float _timelineScroll;

    private Mode _mode = Mode.Browse;
    private RunDocument? _doc;
    /// <summary>
    /// Marks the run as differing from what was loaded or saved; set by command-stack changes, name
    /// commits and keyboard undo/redo, cleared by StartEditing and SaveRun.
    /// </summary>
    private bool _dirty;
    private string _nameDraft = "";
    private bool _nameEditing;
    /// <summary>
    /// Tab picked from the edit header while leaving is pending; ConfirmExit reads and clears it
    /// after returning to browse.
    /// </summary>
    private int? _pendingNav;
    private string _toast = "";
    private float _toastTimer;
    private float _time;
    /// <summary>
    /// Non-null while a publish is in flight; UpdateEdit polls it each frame, and Publish and the
    /// Publish button refuse to start another.
    /// </summary>
    private Task<PublishResult>? _publishTask;
    private string _publishStatus = "";

    public Screen? ReturnTo { get; set; }
    public Action<Screen>? OnBackNavigate { get; set; }
    public Action<int>? OnTabNavigate { get; set; }
    public Action<IReadOnlyList<CreatorRunRuntime.Stage>>? OnPlaytest { get; set; }

    /// <summary>
    /// Both shells are laid out against a 1920x1080 reference: the browse shell gets a full-width
    /// workspace, the edit shell a workspace between left and right panels.
    /// </summary>
    public RunForgeScreen(Core.GameContext ctx) : base(ctx)
    {
        _backdrop.Init();

        _shell = new CreatorShell(ctx, CreatorLayout.BuildFullWidth(1920, 1080, topHeight: 48, bottomHeight: 44));
        _shell.Setup(activeTab: 4, tab => OnTabNavigate?.Invoke(tab));

        _editShell = new CreatorShell(ctx, CreatorLayout.BuildEditor(1920, 1080, 0.16f, 0.19f, 40));
        // Tab 4 is this builder's own tab, so picking it again does nothing; any other tab is
        // remembered and routed through RequestBack so unsaved edits still prompt.
        _editShell.Setup(activeTab: 4, tab =>
        {
            if (tab == 4) return;
            _pendingNav = tab;
            RequestBack();
        });
        // The toolbar undo and redo rebuild the display names afterwards, because the stage list
        // may have changed.
        _editShell.Status.AddAction("Undo", () => { _commands.Undo(); RefreshStageInfo(); }, "Undo last change (Ctrl+Z)");
        _editShell.Status.AddAction("Redo", () => { _commands.Redo(); RefreshStageInfo(); }, "Redo (Ctrl+Y)");
        _editShell.Status.AddAction("Save", SaveRun, "Save run (Ctrl+S)");
        _editShell.Status.AddAction("Playtest", Playtest, "Launch playtest with this run");

        _menu.Bounds = new Rectangle(580, 300, 760, 640);
        _menu.OnSelectionChanged = _ => ctx.Audio.PlaySfx("ui_navigate", 1f);
        _menu.OnActivate = _ => ctx.Audio.PlaySfx("ui_confirm", 1f);

        _backDialog.OnYes = ConfirmExit;
        _backDialog.OnNo = () => ctx.Audio.PlaySfx("ui_back", 1f);

        // Every change reported by the command stack marks the run unsaved.
        _commands.Changed += () => _dirty = true;
    }

    public override void OnEnter()
    {
        // Lists are rebuilt from the repository on entry so content saved in other builders
        // appears; an open Edit session keeps its in-memory document as is.
        if (_mode == Mode.Browse) RebuildBrowseCards();
        else if (_mode == Mode.PickEncounter) RebuildEncounterMenu();
    }

    // browse view: a grid of cards — "New Run" plus one per saved draft and one per downloaded run.
    private void RebuildBrowseCards()
    {
        // "New Run" is always card 0, so a card count of 1 later means there are no drafts and no
        // downloads.
        _cards.Clear();
        _cards.Add(("New Run", Guid.Empty, true, false, () =>
        {
            StartEditing(RunDocument.CreateDefault(), isNew: true);
        }));

        foreach (var draft in Ctx.CreatorRepository.List(CreatorContentType.Run))
        {
            var localDraft = draft;
            _cards.Add((string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed run" : draft.Name, draft.Id, false, false, () =>
            {
                OpenDraft(localDraft.Id);
            }));
        }

        foreach (var run in Ctx.CreatorDownload.ListDownloadedRuns())
        {
            var localRun = run;
            // Downloaded runs are not opened for editing; activating one goes straight to a
            // playtest built from the download cache.
            _cards.Add((run.Name + " (downloaded)", Guid.Empty, false, true, () =>
            {
                PlaytestDownloaded(localRun);
            }));
        }

        _cardSelected = 0;
    }

    // stage picker: the encounters you can add as a stage, resolved to their names
    private void StartPickEncounter()
    {
        // With no saved encounters there is nothing to pick, so the mode stays Edit and only a
        // toast is shown.
        if (Ctx.CreatorRepository.List(CreatorContentType.Encounter).Count == 0)
        {
            Toast("Create an encounter in the Encounter Builder first.");
            return;
        }
        _mode = Mode.PickEncounter;
        RebuildEncounterMenu();
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
    }

    private void RebuildEncounterMenu()
    {
        // Backing out of the picker returns to Edit without adding anything.
        _menu.OnBack = () => _mode = Mode.Edit;

        _menu.Items.Clear();
        foreach (var draft in Ctx.CreatorRepository.List(CreatorContentType.Encounter))
        {
            var localDraft = draft;
            // Each item appends that encounter's id; AddStage also switches the mode back to Edit.
            _menu.Add(string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed encounter" : draft.Name,
                () => AddStage(localDraft.Id));
        }
        _menu.Add("Back", () => _mode = Mode.Edit);
        _menu.SelectFirst();
    }

    public void OpenDraft(Guid id)
    {
        // A null result leaves the current mode unchanged and only shows a toast.
        var doc = Ctx.CreatorRepository.Load<RunDocument>(CreatorContentType.Run, id);
        if (doc == null)
        {
            Toast("Could not load that run.");
            return;
        }
        StartEditing(doc, isNew: false);
    }

    private void StartEditing(RunDocument doc, bool isNew)
    {
        // Edits go to the result of Clone() rather than to the passed document; the repository
        // only sees changes when SaveRun calls Save.
        _doc = doc.Clone();
        // Only new runs get an automatic name; a loaded draft keeps its name even if blank.
        if (isNew && string.IsNullOrWhiteSpace(_doc.Name))
            _doc.Name = NextRunName();
        RefreshStageInfo();
        // Clearing history stops undo from restoring the stage list of a previously opened run.
        _commands.Clear();
        _dirty = false;
        _nameEditing = false;
        _selectedStage = 0;
        _timelineScroll = 0;
        _publishTask = null;
        // Computed after _dirty is reset, so a freshly opened run is compared by hash alone.
        _publishStatus = RefreshPublishStatus();
        _mode = Mode.Edit;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    /// <summary>
    /// Counts saved run drafts: with two saved, a new run is named "Run 3".
    /// </summary>
    private string NextRunName() => $"Run {Ctx.CreatorRepository.List(CreatorContentType.Run).Count + 1}";

    /// <summary>
    /// Rebuilds _stageInfo to match doc.StageIds index for index. DrawEdit indexes _stageInfo by
    /// stage number, so this has to run after every change to StageIds, undo and redo included.
    /// </summary>
    private void RefreshStageInfo()
    {
        _stageInfo.Clear();
        var doc = _doc;
        if (doc == null) return;

        foreach (var encounterId in doc.StageIds)
        {
            var encounter = Ctx.CreatorRepository.Load<EncounterDocument>(CreatorContentType.Encounter, encounterId);
            // A missing encounter still gets an entry instead of being skipped, keeping the
            // indices aligned with StageIds.
            if (encounter == null)
            {
                _stageInfo.Add(new StageInfo("(missing encounter)", "", true, false));
                continue;
            }

            var room = Ctx.CreatorRepository.Load<RoomDocument>(CreatorContentType.Room, encounter.RoomId);
            var eName = string.IsNullOrWhiteSpace(encounter.Name) ? "unnamed encounter" : encounter.Name;
            // The room comes from the encounter's RoomId; a null load sets RoomMissing and shows
            // "(room missing)".
            var rName = room == null ? "(room missing)" : string.IsNullOrWhiteSpace(room.Name) ? "unnamed room" : room.Name;
            _stageInfo.Add(new StageInfo(eName, rName, false, room == null));
        }
    }

    // ---- commands (stage edits routed through CommandStack for undo/redo) ----

    private void CommitName()
    {
        if (_doc != null)
        {
            // Surrounding spaces are dropped; an empty result is stored as is and later drawn as
            // "unnamed run".
            var trimmed = _nameDraft.Trim();
            if (trimmed != _doc.Name) _dirty = true;
            _doc.Name = trimmed;
        }
        _nameEditing = false;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void GoToBrowse()
    {
        // With _doc null, the edit-mode methods return at their null checks until StartEditing
        // runs again.
        _doc = null;
        _stageInfo.Clear();
        _mode = Mode.Browse;
        RebuildBrowseCards();
    }

    private void AddStage(Guid encounterId)
    {
        var doc = _doc;
        if (doc == null) return;
        // The list is snapshotted, changed in place, and then the command receives separate before
        // and after copies of the id list.
        var before = new List<Guid>(doc.StageIds);
        doc.StageIds.Add(encounterId);
        _commands.Execute(new StageEditCommand(doc, before, new List<Guid>(doc.StageIds)));
        RefreshStageInfo();
        // The new stage is last, so it is selected and scrolled into view.
        _selectedStage = doc.StageIds.Count - 1;
        ScrollToSelected();
        _mode = Mode.Edit;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void RemoveStage(int index)
    {
        var doc = _doc;
        // Any out-of-range index is a no-op, including every index when the list is empty; this
        // covers the Remove button, whose click handler treats it as always enabled.
        if (doc == null || index < 0 || index >= doc.StageIds.Count) return;
        var before = new List<Guid>(doc.StageIds);
        doc.StageIds.RemoveAt(index);
        _commands.Execute(new StageEditCommand(doc, before, new List<Guid>(doc.StageIds)));
        RefreshStageInfo();
        // Selection moves back by one: removing index 3 selects 2, and removing index 0 keeps 0.
        _selectedStage = Math.Max(0, index - 1);
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
    }

    private void MoveStage(int index, int delta)
    {
        var doc = _doc;
        if (doc == null) return;
        int newIndex = index + delta;
        // Both source and destination must lie inside the list, so moving the first stage up or
        // the last stage down does nothing.
        if (index < 0 || index >= doc.StageIds.Count) return;
        if (newIndex < 0 || newIndex >= doc.StageIds.Count) return;

        var before = new List<Guid>(doc.StageIds);
        var item = doc.StageIds[index];
        // Remove-then-insert: with [A,B,C], MoveStage(0, 1) removes A to give [B,C], then inserts
        // it at 1 to give [B,A,C].
        doc.StageIds.RemoveAt(index);
        doc.StageIds.Insert(newIndex, item);
        _commands.Execute(new StageEditCommand(doc, before, new List<Guid>(doc.StageIds)));
        RefreshStageInfo();
        _selectedStage = newIndex;
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
    }

    // ---- save / publish / playtest ----

    private void SaveRun()
    {
        var doc = _doc;
        if (doc == null) return;
        // The command stack is left intact, so undo can still step back past a save.
        Ctx.CreatorRepository.Save(doc);
        _dirty = false;
        // Recomputed because the up-to-date check depends on the unsaved flag that was just
        // cleared.
        _publishStatus = RefreshPublishStatus();
        Toast("Saved.");
    }

    private string RefreshPublishStatus()
    {
        var doc = _doc;
        if (doc == null) return "";

        // No sync metadata for this run means it has never been published.
        var meta = Ctx.CreatorSync.Load(CreatorContentType.Run, doc.Id);
        if (meta == null) return "not published yet";
        // Published runs show the last remote version number. Unsaved edits, or a saved copy that
        // hashes differently from the last publish, only change the suffix text.
        var stageRemoteIds = doc.StageIds.ConvertAll(id => Ctx.CreatorSync.Load(CreatorContentType.Encounter, id)?.RemoteContentId ?? Guid.Empty);
        // When _dirty is set the || short-circuits and no hash is computed. Otherwise the SHA-256
        // hex of the canonical JSON body is compared with LastPublishedHash to pick the suffix.
        return _dirty || RunApiMapper.CanonicalBodyJson(doc, stageRemoteIds).GetSha256Hex() != meta.LastPublishedHash ? $"published v{meta.LastRemoteVersionNumber} - has local changes" : $"published v{meta.LastRemoteVersionNumber} - up to date";
    }

    private void Publish()
    {
        var doc = _doc;
        // A second press while a publish task exists is ignored.
        if (doc == null || _publishTask != null) return;

        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        Toast("Publishing...");

        // Only doc.Id is passed to the publish call; UpdateEdit collects the result once the task
        // completes.
        _publishTask = Ctx.PublishCheckedAsync(CreatorContentType.Run, doc.Id, () => Ctx.CreatorPublish.PublishRunAsync(doc.Id, default));
    }

    private void PlaytestDownloaded(RunDocument doc)
    {
        // Resolves the stages against the download cache; a null stage list means resolution
        // failed, and the returned error, or a generic message, is toasted.
        var (stages, error) = CreatorRunRuntime.Resolve(doc,
            id => Ctx.CreatorDownload.LoadCachedEncounter(id),
            id => Ctx.CreatorDownload.LoadCachedRoom(id));
        if (stages == null) { Toast(error ?? "Could not load that run."); return; }
        OnPlaytest?.Invoke(stages);
    }

    private void Playtest()
    {
        var doc = _doc;
        if (doc == null) return;

        // Same resolution against the local repository; the stage order comes from the in-memory
        // _doc, so unsaved stage edits are included.
        var (stages, error) = CreatorRunRuntime.Resolve(doc,
            id => Ctx.CreatorRepository.Load<EncounterDocument>(CreatorContentType.Encounter, id),
            id => Ctx.CreatorRepository.Load<RoomDocument>(CreatorContentType.Room, id));
        if (stages == null) { Toast(error ?? "Could not load this run."); return; }
        OnPlaytest?.Invoke(stages);
    }

    private void RequestBack()
    {
        // Only an unsaved run prompts; choosing Leave runs ConfirmExit, and Stay just plays a
        // sound.
        if (_dirty)
        {
            _backDialog.Show("UNSAVED CHANGES?", "Leave the builder without saving this run?",
                yesLabel: "Leave", noLabel: "Stay");
            return;
        }
        ConfirmExit();
    }

    private void ConfirmExit()
    {
        // Read and cleared before GoToBrowse, so the tab jump happens at most once per exit.
        var nav = _pendingNav;
        _pendingNav = null;
        GoToBrowse();
        if (nav != null) OnTabNavigate?.Invoke(nav.Value);
    }

    private void Toast(string message)
    {
        _toast = message;
        // The message lasts 2.5 seconds, counted down in Update; only DrawEdit draws it.
        _toastTimer = 2.5f;
    }

    // ---- timeline layout helpers ----

    private int TimelineCardY()
    {
        var wsA = _editShell.Layout.Workspace;
        // Centers the card row vertically: with workspace Y 100 and height 600, the cards start at
        // 100 + (600 - 130) / 2 = 335.
        return wsA.Y + (wsA.Height - CardH) / 2;
    }

    private void ScrollToSelected()
    {
        var doc = _doc;
        if (doc == null || doc.StageIds.Count == 0) return;

        var wsA = _editShell.Layout.Workspace;
        // Scrolls only as far as needed to show the selected card. Example: stage 5 sits at 24 + 5
        // * 204 = 1044; with viewW 852 and scroll 0, its right edge at 1224 overflows, so scroll
        // becomes 1224 - 852 = 372.
        float cardX = TimelinePadding + _selectedStage * (CardW + CardGap);
        float viewW = wsA.Width - TimelinePadding * 2;

        if (cardX < _timelineScroll)
            _timelineScroll = cardX;
        else if (cardX + CardW > _timelineScroll + viewW)
            _timelineScroll = cardX + CardW - viewW;

        // Only the lower bound is clamped here; the upper limit is applied by wheel scrolling.
        _timelineScroll = Math.Max(0, _timelineScroll);
    }

    // ---- update ----

    private void UpdateEdit(UiTransform tf, float dt)
    {
        var doc = _doc;
        if (doc == null) return;
        var input = Ctx.Input;

        // Checked before the dialog gate, so a finished publish is reported even while the
        // unsaved-changes dialog is open.
        if (_publishTask?.IsCompleted == true)
        {
            var t = _publishTask;
            _publishTask = null;
            string message;
            // Result throws if the task faulted or was cancelled; the exception's message then
            // becomes the toast.
            try { message = t.Result.Message; }
            catch (Exception ex) { message = "Publish failed: " + ex.Message; }
            Toast(message);
            _publishStatus = RefreshPublishStatus();
        }

        // While the dialog is open it takes all input, and nothing below runs this frame.
        if (_backDialog.Open)
        {
            _backDialog.Update(dt, input, tf);
            return;
        }

        var mouse = tf.WindowToRef(input.MousePosition);
        var ks = Keyboard.GetState();
        bool ctrl = ks.IsKeyDown(Keys.LeftControl) || ks.IsKeyDown(Keys.RightControl);

        // ctrl shortcuts
        if (ctrl && input.WasKeyPressed(Keys.S)) { SaveRun(); return; }
        // Ctrl+Z with left Shift held skips this branch and is treated as redo below.
        if (ctrl && input.WasKeyPressed(Keys.Z) && ks.IsKeyUp(Keys.LeftShift))
        {
            if (_commands.CanUndo) { _commands.Undo(); RefreshStageInfo(); _dirty = true; Toast("Undo."); }
            return;
        }
        if ((ctrl && input.WasKeyPressed(Keys.Y)) || (ctrl && input.WasKeyPressed(Keys.Z) && ks.IsKeyDown(Keys.LeftShift)))
        {
            if (_commands.CanRedo) { _commands.Redo(); RefreshStageInfo(); _dirty = true; Toast("Redo."); }
            return;
        }

        // name field text editing
        if (_nameEditing)
        {
            // Only printable ASCII from 32 to 126 survives the filter, so control characters from
            // the text buffer are dropped.
            var chars = input.ConsumeText();
            if (chars.Length > 0)
            {
                var filtered = new System.Text.StringBuilder(chars.Length);
                foreach (char ch in chars)
                    if (ch >= 32 && ch <= 126) filtered.Append(ch);
                chars = filtered.ToString();
            }
            // Appends only what fits: with 30 characters already typed and 5 more arriving, only
            // the first 2 are added.
            if (chars.Length > 0 && _nameDraft.Length < MaxNameLength)
                _nameDraft += chars[..Math.Min(chars.Length, MaxNameLength - _nameDraft.Length)];
            if (input.WasKeyPressed(Keys.Back) && _nameDraft.Length > 0)
                _nameDraft = _nameDraft[..^1];
            // Enter, Escape or a click outside the field all commit the draft; none of them
            // restores the previous name.
            if (input.WasKeyPressed(Keys.Enter) || input.WasKeyPressed(Keys.Escape) || (input.MouseLeftPressed && !_editShell.NameFieldRect.Contains(mouse)))
                CommitName();
            // While the name is being edited, no other edit input is handled this frame.
            return;
        }

        // mouse wheel scroll on timeline
        var wsA = _editShell.Layout.Workspace;
        if (wsA.Contains((int)mouse.X, (int)mouse.Y))
        {
            // Wheel delta is negated and scaled by 40 pixels per unit.
            float wheel = -input.MouseWheelDelta * 40f;
            if (wheel != 0)
            {
                // Content width: with 3 stages, 3 * 204 - 24 + 48 = 636 px; maxScroll is that
                // minus the visible width, floored at 0.
                float maxW = (doc.StageIds.Count > 0 ? doc.StageIds.Count * (CardW + CardGap) - CardGap : 0) + TimelinePadding * 2;
                float viewW = wsA.Width - 48;
                float maxScroll = Math.Max(0, maxW - viewW);
                _timelineScroll = MathHelper.Clamp(_timelineScroll + wheel, 0, maxScroll);
            }
        }

        // Click targets are tested in order and the first hit returns, so overlapping areas go to
        // the earlier check.
        if (input.MouseLeftPressed)
        {
            // header: click name to edit
            if (_editShell.NameFieldRect.Contains(mouse))
            {
                _nameEditing = true;
                _nameDraft = _doc!.Name;
                Ctx.Audio.PlaySfx("ui_navigate", 1f);
                return;
            }

            // timeline area: select a stage card
            int topY = TimelineCardY();
            for (int i = 0; i < doc.StageIds.Count; i++)
            {
                // Uses the same x formula as DrawEdit, so hits line up with the drawn cards.
                float cx = TimelinePadding + i * (CardW + CardGap) - _timelineScroll;
                var card = new Rectangle(wsA.X + (int)cx, topY, CardW, CardH);
                if (card.Contains((int)mouse.X, (int)mouse.Y))
                {
                    _selectedStage = i;
                    Ctx.Audio.PlaySfx("ui_navigate", 1f);
                    return;
                }
            }

            // "+ Add Stage" ghost card
            float ghostX = TimelinePadding + doc.StageIds.Count * (CardW + CardGap) - _timelineScroll;
            var ghostCard = new Rectangle(wsA.X + (int)ghostX, topY, 120, CardH);
            if (ghostCard.Contains((int)mouse.X, (int)mouse.Y))
            {
                StartPickEncounter();
                return;
            }

            // left panel stage list
            var leftA = _editShell.Layout.LeftPanel;
            int stageListY = leftA.Y + 48;
            for (int i = 0; i < doc.StageIds.Count; i++)
            {
                // Row geometry mirrors DrawEdit: a 36 px stride starting 48 px below the left
                // panel's top.
                var row = new Rectangle(leftA.X + 12, stageListY + i * 36, leftA.Width - 24, MaxNameLength);
                if (row.Contains((int)mouse.X, (int)mouse.Y))
                {
                    _selectedStage = i;
                    ScrollToSelected();
                    Ctx.Audio.PlaySfx("ui_navigate", 1f);
                    return;
                }
            }

            // right panel buttons (stage detail)
            var rightA = _editShell.Layout.RightPanel;
            int buttonY = rightA.Y + 200;
            // Buttons 0, 1 and 2 are Move Up, Move Down and Remove, 48 px apart starting 200 px
            // below the right panel's top.
            for (int i = 0; i < 3; i++)
            {
                var btn = new Rectangle(rightA.X + 16, buttonY + i * 48, rightA.Width - 32, 40);
                if (btn.Contains((int)mouse.X, (int)mouse.Y))
                {
                    // A click on a disabled button still returns, so it consumes the click without
                    // acting.
                    bool enabled = i switch { 0 => _selectedStage > 0, 1 => _selectedStage < doc.StageIds.Count - 1, _ => true };
                    if (enabled)
                    {
                        Ctx.Audio.PlaySfx("ui_confirm", 1f);
                        if (i == 0) MoveStage(_selectedStage, -1);
                        else if (i == 1) MoveStage(_selectedStage, 1);
                        else RemoveStage(_selectedStage);
                    }
                    return;
                }
            }

            // Publish button and Back button
            var publishBtn = new Rectangle(rightA.X + 16, rightA.Y + 380, rightA.Width - 32, 44);
            if (publishBtn.Contains((int)mouse.X, (int)mouse.Y) && _publishTask == null)
            {
                Publish();
                return;
            }
            var backBtn = new Rectangle(rightA.X + 16, rightA.Bottom - 56, rightA.Width - 32, 40);
            if (backBtn.Contains((int)mouse.X, (int)mouse.Y))
            {
                RequestBack();
                return;
            }
        }

        // keyboard navigation
        if (input.WasKeyPressed(Keys.Up) && _selectedStage > 0)
        {
            _selectedStage--;
            ScrollToSelected();
            Ctx.Audio.PlaySfx("ui_navigate", 1f);
        }
        else if (input.WasKeyPressed(Keys.Down) && _selectedStage < doc.StageIds.Count - 1)
        {
            _selectedStage++;
            ScrollToSelected();
            Ctx.Audio.PlaySfx("ui_navigate", 1f);
        }

        if (input.WasPressed(InputAction.Back))
        {
            RequestBack();
            return;
        }

        // Status texts are only refreshed on frames that reach this point, not after an early
        // return.
        _editShell.Status.StateText = _dirty ? "Unsaved" : "Saved";
        _editShell.Status.StateColor = _dirty ? UiTheme.Accent : UiTheme.Ok;
        _editShell.Status.StatsText = _doc != null ? $"{_doc.StageIds.Count} stages | last ends run on clear" : "";
        _editShell.HeaderStatus = _dirty ? "Unsaved changes" : "";
    }

    public override void Update(float dt)
    {
        var vp = Ctx.Graphics.Viewport;
        // The UI transform is rebuilt each frame from the viewport size and UI scale; mouse
        // positions are mapped through it into reference coordinates.
        var tf = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;

        _backdrop.Update(dt, intensity);
        _time += dt;
        if (_toastTimer > 0) _toastTimer -= dt;

        // Edit mode updates its shell and then UpdateEdit, and returns so the browse and picker
        // logic never run alongside it.
        if (_mode == Mode.Edit)
        {
            _backdrop.AttractTo(null);
            _editShell.Update(tf, dt);
            UpdateEdit(tf, dt);
            return;
        }

        if (_mode == Mode.Browse)
        {
            _shell.Update(tf, dt);
            _shell.Status.StateText = "Ready";
            _shell.Status.StateColor = UiTheme.Ok;
            _shell.Status.StatsText = $"{_cards.Count} runs";

            var input = Ctx.Input;
            var mouse = tf.WindowToRef(input.MousePosition);

            // Back leaves the builder entirely, handing over ReturnTo, or this screen when
            // ReturnTo is unset.
            if (input.WasPressed(InputAction.Back)) { OnBackNavigate?.Invoke(ReturnTo ?? this); return; }

            int cols = BrowseCols();
            var area = BrowseArea();
            // Scroll limit: grid height for all cards in 140 px rows with 16 px gaps, minus the
            // visible area's height, floored at 0.
            _browseScroll.MaxOffset = Math.Max(0, CreatorGrid.RequiredHeight(_cards.Count, cols, 140, 16) - area.Height);
            _browseScroll.Update(input);

            // Arrow keys step linearly through the cards regardless of column count, clamped to
            // the range 0 to Count - 1.
            if (input.WasKeyPressed(Keys.Right) || input.WasKeyPressed(Keys.Down)) _cardSelected = Math.Min(_cards.Count - 1, _cardSelected + 1);
            else if (input.WasKeyPressed(Keys.Left) || input.WasKeyPressed(Keys.Up)) _cardSelected = Math.Max(0, _cardSelected - 1);
            else if (input.WasPressed(InputAction.Confirm) && _cards.Count > 0)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                _cards[_cardSelected].Activate();
                return;
            }

            // Hovering a card selects it; only a click activates it, and the first hovered card
            // wins.
            for (int i = 0; i < _cards.Count; i++)
            {
                if (CardRect(i).Contains(mouse))
                {
                    _cardSelected = i;
                    if (input.MouseLeftPressed)
                    {
                        Ctx.Audio.PlaySfx("ui_confirm", 1f);
                        _cards[i].Activate();
                        return;
                    }
                    break;
                }
            }

            // The header's "+ New Run" button does the same as the New Run card.
            var newBtn = NewBtnRect();
            if (newBtn.Contains(mouse) && input.MouseLeftPressed)
            {
                Ctx.Audio.PlaySfx("ui_confirm", 1f);
                StartEditing(RunDocument.CreateDefault(), isNew: true);
                return;
            }

            // Pulls the backdrop effect toward the selected card.
            _backdrop.AttractTo(CardRect(_cardSelected));
        }
        else
        {
            // OnBack is set again every frame in the picker, so it always returns to Edit.
            _menu.OnBack = () => _mode = Mode.Edit;
            _backdrop.AttractTo(_menu.ActiveRowRect());
            _menu.Update(dt, Ctx.Input, tf);
        }
    }

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        float scale = Ctx.Settings.Current.UiScale;
        float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;

        // The backdrop goes into the canvas's own batch before sb begins, and the whole UI is
        // drawn over it; Canvas.End then receives the viewport size and UI scale.
        Ctx.Canvas.Begin(true);
        _backdrop.Draw(Ctx.Canvas.Sb, intensity);
        sb.Begin(SpriteSortMode.Deferred);

        if (_mode == Mode.Edit) DrawEdit(sb);
        else if (_mode == Mode.Browse) DrawBrowseCards(sb);
        else DrawListMode(sb, "pick an encounter to add as a stage");

        sb.End();
        Ctx.Canvas.End(vp.Width, vp.Height, scale);
    }

    private Rectangle BrowseArea() => CreatorGrid.BrowseArea(_shell.Layout.Workspace);
    private int BrowseCols() => CreatorGrid.Columns(BrowseArea().Width, cardWidth: 300, gap: 16);
    /// <summary>
    /// Cells are 300 x 140 with 16 px gaps, shifted by the browse scroll offset.
    /// </summary>
    private Rectangle CardRect(int index) => CreatorGrid.Cell(index, BrowseCols(), cardWidth: 300, cardHeight: 140, gap: 16, BrowseArea(), _browseScroll.Offset);
    private Rectangle NewBtnRect() => CreatorGrid.NewBtnRect(_shell.Layout.Workspace, (int)Ctx.Theme.Body.MeasureString("+ New Run").X);

    private void DrawBrowseCards(SpriteBatch sb)
    {
        var theme = Ctx.Theme;
        _shell.DrawBackground(sb);
        var wsA = _shell.Layout.Workspace;
        CreatorShell.DrawBrowseHeader(sb, theme, wsA, "RUN BUILDER", "pick a run draft or start a new one", NewBtnRect(), "+ New Run");

        for (int i = 0; i < _cards.Count; i++)
        {
            var rect = CardRect(i);
            bool sel = i == _cardSelected;
            var fill = sel ? new Color(32, 34, 46) : UiTheme.Panel;
            var border = sel ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, rect, fill);
            UiTextures.OutlineRect(sb, rect, sel ? 2 : 1, border);
            var card = _cards[i];
            string label = card.Label;
            bool isNew = card.IsNew;
            bool downloaded = card.IsDownloaded;
            // The New Run card uses the accent color, downloaded runs a lavender tone, and local
            // drafts plain text.
            var labelColor = isNew ? UiTheme.Accent : downloaded ? new Color(180, 160, 220) : UiTheme.Text;
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, label, rect.Width - 28), new Vector2(rect.X + 14, rect.Y + 14), labelColor);
            var sub = isNew ? "Create a new run" : downloaded ? "Community - playtest" : "Local draft";
            sb.DrawString(theme.Small, sub, new Vector2(rect.X + 14, rect.Y + 44), UiTheme.TextDim);
            if (sel)
                UiTextures.FillRect(sb, new Rectangle(rect.X, rect.Y, 3, rect.Height), UiTheme.Accent);
        }

        // A count of 1 means only the New Run card exists.
        if (_cards.Count <= 1)
            sb.DrawString(theme.Body, "No runs yet. Build your first run with the button above.", new Vector2(wsA.X + 40, wsA.Y + 160), UiTheme.TextDim);
        CreatorShell.DrawScrollbar(sb, theme, BrowseArea(), _browseScroll);
        _shell.DrawOverlay(sb);
    }

    private void DrawListMode(SpriteBatch sb, string subtitle)
    {
        var theme = Ctx.Theme;
        string title = "RUN FORGE";
        var titleSize = theme.Heading.MeasureString(title);
        // 960 is the horizontal center of the 1920-wide reference layout.
        sb.DrawString(theme.Heading, title, new Vector2(960 - titleSize.X / 2f, 140), UiTheme.Text);
        var subSize = theme.Small.MeasureString(subtitle);
        sb.DrawString(theme.Small, subtitle, new Vector2(960 - subSize.X / 2f, 236), UiTheme.TextDim);
        _menu.Draw(sb, theme);
    }

    private void DrawEdit(SpriteBatch sb)
    {
        var theme = Ctx.Theme;
        var doc = _doc;
        if (doc == null) return;
        _editShell.DrawBackground(sb);

        // name field
        var nameField = _editShell.NameFieldRect;
        // While editing, the live draft is shown, and the caret position below is measured from
        // the same string.
        string label = _nameEditing ? _nameDraft : doc.Name;
        bool hasText = label.Length > 0;
        string display = hasText ? label : "unnamed run";
        if (_nameEditing) UiTextures.OutlineRect(sb, nameField, 2, UiTheme.SoulGlow);
        sb.DrawString(theme.Body, display, new Vector2(nameField.X + 10, nameField.Y + 6), hasText || _nameEditing ? UiTheme.Text : UiTheme.TextDim);
        // The caret blinks, visible while |sin(5t)| > 0.25, and is drawn 3 px after the measured
        // text width.
        if (_nameEditing && MathF.Abs(MathF.Sin(_time * 5)) > 0.25f)
            UiTextures.FillRect(sb, new Rectangle((int)(nameField.X + 10 + theme.Body.MeasureString(label).X) + 3, nameField.Y + 6, 2, 24), UiTheme.Text);

        // left panel: stage list
        var leftA = _editShell.Layout.LeftPanel;
        CreatorShell.DrawSectionHeading(sb, theme, "STAGES", leftA.X + 16, leftA.Y + 16);
        int stageListY = leftA.Y + 48;
        for (int i = 0; i < doc.StageIds.Count; i++)
        {
            var row = new Rectangle(leftA.X + 12, stageListY + i * 36, leftA.Width - 24, MaxNameLength);
            bool sel = i == _selectedStage;
            if (sel) UiTextures.FillRect(sb, row, new Color(30, 40, 48));
            // Relies on _stageInfo having one entry per stage id, which RefreshStageInfo
            // maintains.
            var info = _stageInfo[i];
            string text = $"{i + 1}. {info.EncounterName}";
            sb.DrawString(theme.Small, text, new Vector2(row.X + 8, row.Y + 7), sel ? UiTheme.SoulGlow : info.EncounterMissing ? UiTheme.Accent : UiTheme.TextDim);
        }
        if (doc.StageIds.Count == 0)
        {
            sb.DrawString(theme.Small, "no stages yet", new Vector2(leftA.X + 16, stageListY + 8), UiTheme.TextDim);
        }

        // center: timeline
        var wsA = _editShell.Layout.Workspace;
        float viewW = wsA.Width - 48;
        int topY = TimelineCardY();

        for (int i = 0; i < doc.StageIds.Count; i++)
        {
            var cx = TimelinePadding + i * (CardW + CardGap) - _timelineScroll;
            // Cards wholly left of the view, or starting more than one card width past it, are
            // skipped.
            if (cx > viewW + CardW || cx + CardW < 0) continue;

            var card = new Rectangle(wsA.X + (int)cx, topY, CardW, CardH);
            bool sel = i == _selectedStage;
            var info = _stageInfo[i];
            var fill = sel ? new Color(32, 42, 52) : UiTheme.Panel;
            var border = sel ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, card, fill);
            UiTextures.OutlineRect(sb, card, sel ? 2 : 1, border);

            // stage number badge
            var badge = new Rectangle(card.X + 8, card.Y + 8, 24, 24);
            UiTextures.FillRect(sb, badge, sel ? UiTheme.Accent : new Color(50, 54, 68));
            sb.DrawString(theme.Small, (i + 1).ToString(), new Vector2(badge.X + 6, badge.Y + 4), sel ? new Color(10, 12, 16) : UiTheme.Text);

            // encounter name
            string eName = info.EncounterMissing ? "(missing)" : info.EncounterName;
            sb.DrawString(theme.Body, Truncate(eName, 22), new Vector2(card.X + 10, card.Y + 40), info.EncounterMissing ? UiTheme.Accent : UiTheme.Text);

            // supporting room name
            if (!info.EncounterMissing)
            {
                string rName = info.RoomMissing ? "(room missing)" : info.RoomName;
                sb.DrawString(theme.Small, Truncate(rName, 24), new Vector2(card.X + 10, card.Y + 64), info.RoomMissing ? UiTheme.Accent : UiTheme.TextDim);
            }

            // last stage indicator
            if (i == doc.StageIds.Count - 1)
            {
                sb.DrawString(theme.Small, "[ends run]", new Vector2(card.X + 10, card.Y + CardH - 24), UiTheme.Accent);
            }

            // flow arrow between stages
            if (i < doc.StageIds.Count - 1)
            {
                // The arrow is drawn 6 px into the 24 px gap after the card.
                var arrowX = cx + CardW + 6f;
                sb.DrawString(theme.Body, ">", new Vector2(wsA.X + arrowX, topY + CardH / 2f - 12), UiTheme.TextDim);
            }
        }

        // "+ Add Stage" ghost card at end of timeline
        float ghostCx = TimelinePadding + doc.StageIds.Count * (CardW + CardGap) - _timelineScroll;
        // The ghost card is drawn only when its left edge is within viewW + 60.
        if (ghostCx < viewW + 60)
        {
            var ghostCard = new Rectangle(wsA.X + (int)ghostCx, topY, 120, CardH);
            UiTextures.FillRect(sb, ghostCard, new Color(28, 30, 40));
            UiTextures.OutlineRect(sb, ghostCard, 1, UiTheme.Accent);
            sb.DrawString(theme.Body, "+ Add", new Vector2(ghostCard.X + 36, ghostCard.Y + 54), UiTheme.Accent);
        }

        if (doc.StageIds.Count == 0)
        {
            sb.DrawString(theme.Body, "No stages yet.", new Vector2(wsA.X + wsA.Width / 2f - 60, wsA.Y + wsA.Height / 2f - 30), UiTheme.TextDim);
            sb.DrawString(theme.Small, "Click + Add to pick an encounter as your first stage.", new Vector2(wsA.X + wsA.Width / 2f - 140, wsA.Y + wsA.Height / 2f + 6), UiTheme.TextDim);
        }

        // right panel: selected stage detail
        var rightA = _editShell.Layout.RightPanel;
        CreatorShell.DrawSectionHeading(sb, theme, "SELECTED STAGE", rightA.X + 16, rightA.Y + 16);
        // The range check only fails when there are no stages, since the selection is otherwise
        // kept inside the list.
        if (_selectedStage >= 0 && _selectedStage < doc.StageIds.Count)
        {
            var info = _stageInfo[_selectedStage];
            int rowYr = rightA.Y + 48;
            CreatorShell.DrawPropertyRow(sb, theme, "Encounter", info.EncounterMissing ? "(missing)" : info.EncounterName, rightA.X + 16, rowYr, rightA.Width - 32);
            rowYr += 28;
            if (!info.EncounterMissing)
            {
                CreatorShell.DrawPropertyRow(sb, theme, "Room", info.RoomMissing ? "(missing)" : info.RoomName, rightA.X + 16, rowYr, rightA.Width - 32);
            }
            // The row position advances even when the Room row is skipped, so Position keeps a
            // fixed place.
            rowYr += 28;
            CreatorShell.DrawPropertyRow(sb, theme, "Position", $"Stage {_selectedStage + 1} of {doc.StageIds.Count}", rightA.X + 16, rowYr, rightA.Width - 32);

            if (info.EncounterMissing)
                sb.DrawString(theme.Small, "! encounter file not found", new Vector2(rightA.X + 16, rowYr + 32), UiTheme.Accent);
            else if (info.RoomMissing)
                sb.DrawString(theme.Small, "! room file not found", new Vector2(rightA.X + 16, rowYr + 32), UiTheme.Accent);

            // Move up / down / Remove buttons
            int buttonY = rightA.Y + 200;
            string[] buttonLabels = { "Move Up", "Move Down", "Remove" };
            for (int i = 0; i < 3; i++)
            {
                var btn = new Rectangle(rightA.X + 16, buttonY + i * 48, rightA.Width - 32, 40);
                bool enabled = i switch { 0 => _selectedStage > 0, 1 => _selectedStage < doc.StageIds.Count - 1, _ => true };
                UiTextures.FillRect(sb, btn, enabled ? new Color(30, 32, 42) : new Color(20, 21, 28));
                UiTextures.OutlineRect(sb, btn, 1, enabled ? UiTheme.PanelBorder : new Color(30, 31, 40));
                sb.DrawString(theme.Body, buttonLabels[i], new Vector2(btn.X + 16, btn.Y + 9), enabled ? UiTheme.Text : UiTheme.TextDim);
            }
        }
        else
        {
            sb.DrawString(theme.Small, "select a stage to see details", new Vector2(rightA.X + 16, rightA.Y + 52), UiTheme.TextDim);
        }

        // Publish area
        CreatorShell.DrawSectionHeading(sb, theme, "PUBLISH", rightA.X + 16, rightA.Y + 340);
        // While publishing, the line reads "publishing..." instead of the cached status text.
        sb.DrawString(theme.Small, _publishTask == null ? _publishStatus : "publishing...", new Vector2(rightA.X + 16, rightA.Y + 368), UiTheme.TextDim);

        var publishBtn = new Rectangle(rightA.X + 16, rightA.Y + 380, rightA.Width - 32, 44);
        bool canPublish = _publishTask == null;
        UiTextures.FillRect(sb, publishBtn, canPublish ? new Color(30, 32, 42) : new Color(20, 21, 28));
        UiTextures.OutlineRect(sb, publishBtn, 1, canPublish ? UiTheme.Accent : new Color(30, 31, 40));
        sb.DrawString(theme.Body, "Publish", new Vector2(publishBtn.X + 16, publishBtn.Y + 10), canPublish ? UiTheme.Text : UiTheme.TextDim);

        // back button
        var backBtn = new Rectangle(rightA.X + 16, rightA.Bottom - 56, rightA.Width - 32, 40);
        UiTextures.FillRect(sb, backBtn, new Color(30, 32, 42));
        UiTextures.OutlineRect(sb, backBtn, 1, UiTheme.PanelBorder);
        sb.DrawString(theme.Body, "Back to Runs", new Vector2(backBtn.X + 16, backBtn.Y + 9), UiTheme.Text);

        // toast
        if (_toastTimer > 0 && _toast.Length > 0)
        {
            var toastSize = theme.Body.MeasureString(_toast);
            // Centered on the 960 reference midline, 36 px above the bottom bar.
            sb.DrawString(theme.Body, _toast, new Vector2(960 - toastSize.X / 2f, _editShell.Layout.BottomBar.Y - 36), UiTheme.Accent);
        }

        _editShell.DrawOverlay(sb);
        _backDialog.Draw(sb, theme);
    }

    /// <summary>
    /// Keeps max - 1 characters plus ".", so the result is exactly max long: a 30-character name
    /// with max 22 becomes 21 characters and a period. Strings of length max or less are returned
    /// unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..(max - 1)] + "." : s;
}
