/*
 * Runs the creator hub screen: a hero panel with connection and sign-in state, four forge cards, a
 * paged and filtered grid of local drafts, and a stats sidebar, all inside a CreatorShell. Drafts
 * come from the context's creator repository through RebuildDrafts, which refills the sorted
 * master list and the filtered list that both Update and Draw index by page. Update computes
 * button and card rectangles each frame, and Draw reads the same rectangles back, so Update must
 * run before Draw. Sign-in, registration, recovery, logout and session restore all share one
 * pending task that Update polls each frame. Navigation happens only through the public callbacks,
 * which the owner assigns.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Creator.Auth;
using Melreren.Creator.Domain;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Core;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// The Creator Forge landing screen. It shows the forge cards, the recent local
/// drafts, creator stats and the sign-in controls.
///
/// Built on the CreatorShell.
/// </summary>
public class CreatorHubScreen : Screen
{
    /// <summary>
    /// Shell built in the constructor from a fixed 1920x1080 layout; it owns the top tabs and the
    /// bottom status bar with the Back action.
    /// </summary>
    private readonly Melreren.Creator.UI.CreatorShell _shell;

    /// <summary>
    /// Screen handed to OnBackNavigate on Back or Escape; when it is null the hub passes itself
    /// instead.
    /// </summary>
    public Screen? ReturnTo { get; set; }
    public System.Action<Screen>? OnBackNavigate { get; set; }

    /// <summary>
    /// Forge callbacks without an id open a forge fresh; the Guid variants below open one saved
    /// draft of that type. Any of them left null makes the matching click a no-op.
    /// </summary>
    public System.Action? OnOpenRoomForge       { get; set; }
    public System.Action<System.Guid>? OnOpenRoom        { get; set; }
    public System.Action? OnOpenEnemyForge      { get; set; }
    public System.Action<System.Guid>? OnOpenEnemy      { get; set; }
    public System.Action? OnOpenEncounterForge  { get; set; }
    public System.Action<System.Guid>? OnOpenEncounter  { get; set; }
    public System.Action? OnOpenRunForge        { get; set; }
    public System.Action<System.Guid>? OnOpenRun        { get; set; }
    public System.Action? OnOpenCommunity       { get; set; }

    /// <summary>
    /// The delete dialog and the auth panel are modal: while either is open, Update feeds input
    /// only to it and returns early.
    /// </summary>
    private readonly MenuBackdrop _backdrop = new();
    private readonly ConfirmationDialog _deleteDialog = new();
    private readonly CreatorAuthPanel _authPanel = new();

    // ─── Layout Regions ──────────────────────────────────────────────────────

    private Rectangle _heroPanel;
    /// <summary>
    /// Regions are set once by ComputeRegions in reference coordinates, not window pixels, which is
    /// why mouse positions are mapped through WindowToRef before hit tests.
    /// </summary>
    private Rectangle _cardsArea;
    private Rectangle _draftsPanel;
    private Rectangle _sidebarPanel;

    // ─── Forge Cards ─────────────────────────────────────────────────────────

    private static readonly (string Title, string Desc, CreatorContentType Type)[] Forges = new[]
    {
        ("Room Forge",       "Design rooms and spaces. Paint, place and bring your ideas to life.", CreatorContentType.Room),
        ("Enemy Forge",      "Create enemies with unique behaviours, attacks and archetypes.", CreatorContentType.Enemy),
        ("Encounter Builder", "Build challenging encounters by combining enemies and rules.", CreatorContentType.Encounter),
        ("Run Builder",      "Assemble full runs with stages, encounters and progression.", CreatorContentType.Run),
    };

    /// <summary>
    /// Indexed in step with Forges, so the same order holds here; the colours match the per-type
    /// colours in TypeAccent.
    /// </summary>
    private static readonly Color[] CardAccents = new[]
    {
        new Color(60, 140, 180),  // teal
        new Color(180, 100, 50),  // burnt orange
        new Color(100, 160, 120), // sage
        new Color(160, 130, 60),  // gold
    };

    /// <summary>
    /// One New and one Open button per forge card, both at the card's index; their rectangles are
    /// reassigned every frame by LayoutForgeButtons.
    /// </summary>
    private readonly List<CreatorButton> _newButtons = new();
    private readonly List<CreatorButton> _openButtons = new();

    // ─── Draft Filter Tabs ───────────────────────────────────────────────────

    private static readonly string[] FilterLabels = { "All", "Rooms", "Enemies", "Encounters", "Runs" };
    /// <summary>
    /// Index into FilterLabels: 0 shows every type, 1 to 4 match the values returned by
    /// TypeToFilter.
    /// </summary>
    private int _draftFilter;
    /// <summary>
    /// Filled by LayoutFilterTabs during Update and read by DrawDraftsPanel, so its length must
    /// match FilterLabels.
    /// </summary>
    private readonly Rectangle[] _filterRects = new Rectangle[5];

    // ─── Drafts ──────────────────────────────────────────────────────────────

    private readonly List<ContentSummary> _allDrafts = new();
    /// <summary>
    /// The page buttons only change _draftPage; Update recomputes their visibility and enabled
    /// state from the filtered count.
    /// </summary>
    private readonly CreatorButton _previousPage = new() { Label = "< Previous" };
    private readonly CreatorButton _nextPage = new() { Label = "Next >" };
    /// <summary>
    /// Subset of _allDrafts kept in the same newest-first order; paging always indexes this list,
    /// never the master list.
    /// </summary>
    private readonly List<ContentSummary> _filteredDrafts = new();
    private const int DraftsPerPage = 8;
    /// <summary>
    /// Zero-based page; RebuildDrafts resets it to 0, so a new filter or a deletion always returns
    /// to the first page.
    /// </summary>
    private int _draftPage;
    /// <summary>
    /// Assigned at the end of the constructor, hence the null-forgiving initialisers.
    /// </summary>
    private CreatorButton _signOutBtn = null!;
    private CreatorButton _signInBtn = null!;
    private CreatorButton _registerBtn = null!;
    private CreatorButton _recoverBtn = null!;
    /// <summary>
    /// Single slot for whichever auth operation is running; PollAuthTask clears it on completion,
    /// and OnEnter does not start a restore while it is set.
    /// </summary>
    private System.Threading.Tasks.Task<CreatorAuthResult>? _authTask;
    /// <summary>
    /// Remembers which action started the task so PollAuthTask can choose the follow-up once it
    /// succeeds.
    /// </summary>
    private CreatorAuthPanel.Mode _pendingMode;
    /// <summary>
    /// Marks the task as a background session restore rather than a user action, so its result is
    /// handled silently.
    /// </summary>
    private bool _restoringSession;
    /// <summary>
    /// Draft chosen for deletion while the confirmation dialog is open; both dialog answers clear
    /// it.
    /// </summary>
    private ContentSummary? _pendingDelete;

    public CreatorHubScreen(GameContext ctx) : base(ctx)
    {
        _backdrop.Init();

        // The shell is laid out in a fixed 1920x1080 reference space; UiLayout scales that space
        // to the real viewport in Update and Draw.
        var layout = CreatorLayout.BuildFullWidth(1920, 1080, topHeight: 48, bottomHeight: 44);
        _shell = new Creator.UI.CreatorShell(ctx, layout);
        // Tab 0 is this hub itself, which NavigateToTab ignores; tabs 1 to 5 map to the forges and
        // the community page.
        _shell.Setup(activeTab: 0, onTabSelected: idx => NavigateToTab(idx));
        ComputeRegions(layout);

        for (var i = 0; i < Forges.Length; i++)
        {
            // Copies the loop variable so each lambda keeps its own index; the closures run later,
            // when i would no longer hold the card's value.
            var index = i;
            _newButtons.Add(new CreatorButton
            {
                Label = "+ New " + TypeNoun(i), OnClick = () => OpenForge(index),
                Tooltip = "Create a new " + TypeNoun(i).ToLower(),
            });
            // Both buttons on a card route to OpenForge with the same index, so either one opens
            // the same forge.
            _openButtons.Add(new CreatorButton
            {
                Label = "Open " + TypeNoun(i), OnClick = () => OpenForge(index),
                Tooltip = "Browse existing " + TypeNoun(i).ToLower() + "s",
            });
        }

        // Deletes from the repository and then rebuilds both lists, so the grid, the sidebar
        // counts and the paging reflect the removal at once.
        _deleteDialog.OnYes = () =>
        {
            if (_pendingDelete != null)
                Ctx.CreatorRepository.Delete(_pendingDelete.Type, _pendingDelete.Id);
            _pendingDelete = null;
            RebuildDrafts();
        };
        // Declining only drops the pending draft; nothing is reloaded.
        _deleteDialog.OnNo = () => { _pendingDelete = null; Ctx.Audio.PlaySfx("ui_back", 1f); };

        _authPanel.OnSubmit = (mode, user, pin) => StartAuth(mode, user, pin);
        _authPanel.OnClosed = () => Ctx.Audio.PlaySfx("ui_back", 1f);

        _shell.Status.StateText = "Local drafts";
        _shell.Status.StatsText = "Create. Iterate. Descend.";
        // No bounds checks here: the buttons can only be clicked while enabled, and Update sets
        // that from the page range.
        _previousPage.OnClick = () => _draftPage--;
        _nextPage.OnClick = () => _draftPage++;
        // The Back action and the Escape key both call OnBackNavigate with the same argument.
        _shell.Status.AddAction("Back", () => OnBackNavigate?.Invoke(ReturnTo ?? this), "Return to title screen");

        _signOutBtn = new CreatorButton
        {
            Label = "Sign Out", OnClick = () => StartLogout(), Tooltip = "Sign out of your account",
        };
        _signInBtn = new CreatorButton
        {
            Label = "Sign In", OnClick = () => OpenAuth(CreatorAuthPanel.Mode.Login),
            Tooltip = "Sign in to publish and browse community",
        };
        _registerBtn = new CreatorButton
        {
            Label = "Create Account", OnClick = () => OpenAuth(CreatorAuthPanel.Mode.Register),
            Tooltip = "Create a new account to publish and browse community",
        };
        _recoverBtn = new CreatorButton
        {
            Label = "Recover", OnClick = () => OpenAuth(CreatorAuthPanel.Mode.Recover),
            Tooltip = "Set a new PIN with your recovery code",
        };
    }

    /// <summary>
    /// Splits the area between the shell's top and bottom bars into a fixed 480-wide hero column, a
    /// 400-high forge card row to its right, and below that the drafts panel and the sidebar.
    /// </summary>
    private void ComputeRegions(CreatorLayout layout)
    {
        var ws = layout.Workspace;
        var top = layout.TopBar.Bottom;
        var bottom = layout.BottomBar.Y;
        var workHeight = bottom - top;

        // Hero panel
        var heroWidth = 480;
        // Hero and main areas start at x 0 and at the hero width, not at the workspace's own X.
        var heroX = 0;
        _heroPanel = new Rectangle(heroX, top, heroWidth, workHeight);

        // Main area (right of hero)
        var mainX = heroWidth;
        var mainWidth = ws.Width - heroWidth;

        // Forge cards row
        var cardsHeight = 400;
        _cardsArea = new Rectangle(mainX, top, mainWidth, cardsHeight);

        // Drafts + sidebar below cards
        var lowerY = top + cardsHeight;
        var lowerHeight = bottom - lowerY;
        // The drafts panel takes 66% of the main width and the sidebar the rest; with a main width
        // of 1440, drafts get (int)(1440 * 0.66) = 950 and the sidebar 490.
        var draftsWidth = (int)(mainWidth * 0.66f);
        _draftsPanel = new Rectangle(mainX, lowerY, draftsWidth, lowerHeight);
        _sidebarPanel = new Rectangle(mainX + draftsWidth, lowerY, mainWidth - draftsWidth, lowerHeight);
    }

    // ─── Navigation ────────────────────────────────────────────────────────────

    private void NavigateToTab(int idx)
    {
        // Tab indices sit one higher than forge indices because tab 0 is the hub; index 0 and
        // anything out of range fall through and do nothing.
        switch (idx)
        {
            case 1: OnOpenRoomForge?.Invoke(); break;
            case 2: OnOpenEnemyForge?.Invoke(); break;
            case 3: OnOpenEncounterForge?.Invoke(); break;
            case 4: OnOpenRunForge?.Invoke(); break;
            case 5: OnOpenCommunity?.Invoke(); break;
        }
    }

    // ─── Forge Cards ───────────────────────────────────────────────────────────

    private void OpenForge(int index)
    {
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        // Forge indices follow the Forges array order; any other index plays the confirm sound and
        // does nothing else.
        switch (index)
        {
            case 0: OnOpenRoomForge?.Invoke(); break;
            case 1: OnOpenEnemyForge?.Invoke(); break;
            case 2: OnOpenEncounterForge?.Invoke(); break;
            case 3: OnOpenRunForge?.Invoke(); break;
        }
    }

    // ─── Lifecycle ─────────────────────────────────────────────────────────────

    public override void OnEnter()
    {
        // Reloads drafts on each entry, since a forge screen may have saved or created drafts
        // while the hub was hidden.
        RebuildDrafts();
        // Fire-and-forget refresh; the hero panel reads the connectivity state every frame, so the
        // result appears when it lands.
        if (Ctx.CreatorConnectivity.IsStale) _ = Ctx.CreatorConnectivity.CheckAsync();
        // A stored session is revalidated once on entry, unless an auth task is already running.
        if (Ctx.CreatorAuth.HasSession && _authTask == null)
        {
            _restoringSession = true;
            _authTask = RestoreAsResultAsync();
        }
    }

    /// <summary>
    /// Wraps the bool from RestoreSessionAsync into a CreatorAuthResult so a restore can share the
    /// _authTask slot with the other auth calls.
    /// </summary>
    private async System.Threading.Tasks.Task<CreatorAuthResult> RestoreAsResultAsync()
        => await Ctx.CreatorAuth.RestoreSessionAsync()
            ? CreatorAuthResult.Success("session restored")
            : new CreatorAuthResult(false, "session expired");

    /// <summary>
    /// Gathers drafts of every forge type, sorts them and reapplies the current filter; a
    /// repository change or a filter change both need this call.
    /// </summary>
    private void RebuildDrafts()
    {
        _allDrafts.Clear();
        foreach (var f in Forges)
            _allDrafts.AddRange(Ctx.CreatorRepository.List(f.Type));
        // Comparing b to a sorts by ModifiedUtc descending, so index 0 is the most recently
        // modified draft; the sidebar's recent activity depends on this.
        _allDrafts.Sort((a, b) => b.ModifiedUtc.CompareTo(a.ModifiedUtc));

        _filteredDrafts.Clear();
        foreach (var draft in _allDrafts)
        {
            // Filter 0 keeps everything; otherwise a draft stays only if its type maps to the
            // selected tab index.
            if (_draftFilter == 0 || _draftFilter == TypeToFilter(draft.Type))
                _filteredDrafts.Add(draft);
        }
        _draftPage = 0;
    }

    /// <summary>
    /// Returns the FilterLabels index for a content type; unknown types map to 0, which only the
    /// All tab shows.
    /// </summary>
    private static int TypeToFilter(CreatorContentType type) =>
        type switch
        {
            CreatorContentType.Room => 1,
            CreatorContentType.Enemy => 2,
            CreatorContentType.Encounter => 3,
            CreatorContentType.Run => 4,
            _ => 0
        };

    /// <summary>
    /// Opens a draft with the editor callback for its type; types outside the four forges do
    /// nothing beyond the confirm sound.
    /// </summary>
    private void OpenDraft(ContentSummary draft)
    {
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        switch (draft.Type)
        {
            case CreatorContentType.Room:      OnOpenRoom?.Invoke(draft.Id); break;
            case CreatorContentType.Enemy:     OnOpenEnemy?.Invoke(draft.Id); break;
            case CreatorContentType.Encounter: OnOpenEncounter?.Invoke(draft.Id); break;
            case CreatorContentType.Run:       OnOpenRun?.Invoke(draft.Id); break;
        }
    }

    // ─── Update ────────────────────────────────────────────────────────────────

    public override void Update(float dt)
    {
        // Builds the transform between window pixels and the reference layout, scaled by the UI
        // scale setting, for every hit test this frame.
        var vp = Ctx.Graphics.Viewport;
        var uiT = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);

        var intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, intensity);
        // Polled before the modal checks so a login or restore can finish while the auth panel is
        // open.
        PollAuthTask();
        // While the auth panel or the delete dialog is open, the rest of the screen gets no input,
        // including Escape and the shell tabs.
        if (_authPanel.Open)
        {
            _authPanel.Update(dt, Ctx.Input, uiT);
            return;
        }
        if (_deleteDialog.Open)
        {
            _deleteDialog.Update(dt, Ctx.Input, uiT);
            return;
        }

        _shell.Update(uiT, dt);
        // Button rectangles are assigned here before their Update, so hit testing and the later
        // Draw use this frame's layout.
        LayoutForgeButtons();

        foreach (var btn in _newButtons) btn.Update(Ctx.Input, uiT);
        foreach (var btn in _openButtons) btn.Update(Ctx.Input, uiT);

        // Filter tab click handling
        LayoutFilterTabs();
        // Converts the mouse to reference coordinates, matching the space of the filter, card and
        // region rectangles.
        var wm = uiT.WindowToRef(Ctx.Input.MousePosition);
        for (var i = 0; i < _filterRects.Length; i++)
        {
            // The first tab containing the pressed mouse wins; RebuildDrafts then refilters and
            // moves back to page 0.
            if (_filterRects[i].Contains(wm) && Ctx.Input.MouseLeftPressed)
            {
                _draftFilter = i;
                RebuildDrafts();
                Ctx.Audio.PlaySfx("ui_navigate", 1f);
                break;
            }
        }

        // Page buttons sit at the bottom corners of the drafts panel, 54 units above its bottom
        // edge.
        _previousPage.Rect = new Rectangle(_draftsPanel.X + 20, _draftsPanel.Bottom - 54, 150, 38);
        _nextPage.Rect = new Rectangle(_draftsPanel.Right - 170, _draftsPanel.Bottom - 54, 150, 38);
        // Paging controls appear only when the filtered list needs more than one page of 8.
        _previousPage.Visible = _nextPage.Visible = _filteredDrafts.Count > DraftsPerPage;
        _previousPage.Enabled = _draftPage > 0;
        // Next is enabled while drafts lie beyond this page: with 17 drafts, page 1 gives 16 < 17
        // so Next is on; page 2 gives 24 < 17 so Next is off.
        _nextPage.Enabled = (_draftPage + 1) * DraftsPerPage < _filteredDrafts.Count;
        // A click here runs OnClick and changes _draftPage during this Update.
        _previousPage.Update(Ctx.Input, uiT);
        _nextPage.Update(Ctx.Input, uiT);
        // Reapplies enabled state after the clicks, so the buttons drawn this frame match the page
        // just selected.
        _previousPage.Enabled = _draftPage > 0;
        _nextPage.Enabled = (_draftPage + 1) * DraftsPerPage < _filteredDrafts.Count;

        // Draft card clicks
        for (var i = 0; i < Math.Min(DraftsPerPage, _filteredDrafts.Count - _draftPage * DraftsPerPage); i++)
        {
            // Slot i on the page maps to the list entry at page * 8 + i; with 17 drafts on page 2
            // the loop runs only for i = 0, which is entry 16.
            var cardRect = GetDraftCardRect(i);
            // A left click is tested first and breaks, so a card cannot be opened and marked for
            // deletion in the same frame.
            if (cardRect.Contains(wm) && Ctx.Input.MouseLeftPressed)
            {
                OpenDraft(_filteredDrafts[_draftPage * DraftsPerPage + i]);
                break;
            }
            // Right-click or Delete on a card asks before deleting that draft.
            if (cardRect.Contains(wm) && (Ctx.Input.MouseRightPressed || Ctx.Input.WasKeyPressed(Keys.Delete)))
            {
                // Delete needs the mouse over the card as well; the key alone does nothing.
                _pendingDelete = _filteredDrafts[_draftPage * DraftsPerPage + i];
                _deleteDialog.Show("DELETE DRAFT?", $"Delete \"{_pendingDelete.Name}\"? This cannot be undone.", "Delete", "Keep");
                break;
            }
        }

        // Auth buttons
        var authBtn = Ctx.CreatorAuth.HasSession ? _signOutBtn : _signInBtn;
        // The sign-out button goes right of the username drawn at the hero's bottom-left; when
        // signed out the width is 0, so the button sits 16 units from the hero's text margin.
        var heroBtnX = _heroPanel.X + 40;
        var usernameText = Ctx.CreatorAuth.HasSession ? Ctx.CreatorAuth.Session!.Username : "";
        var usernameWidth = Ctx.CreatorAuth.HasSession ? Ctx.Theme.Small.MeasureString(usernameText).X : 0;
        // Example: a username 120 wide puts the button at hero X + 40 + 120 + 16 = hero X + 176.
        var btnX = heroBtnX + (int)usernameWidth + 16;
        var btnY = _heroPanel.Bottom - 52;
        var btnH = Ctx.Theme.Small.LineSpacing + 12;
        var tSz = Ctx.Theme.Small.MeasureString(authBtn.Label);
        authBtn.Rect = new Rectangle(btnX, btnY, (int)tSz.X + 24, btnH);
        authBtn.Update(Ctx.Input, uiT);

        // Register and Recover are laid out in a row right of Sign In with 12-unit gaps, and only
        // while no session exists.
        if (!Ctx.CreatorAuth.HasSession)
        {
            var rTSz = Ctx.Theme.Small.MeasureString(_registerBtn.Label);
            _registerBtn.Rect = new Rectangle(btnX + authBtn.Rect.Width + 12, btnY, (int)rTSz.X + 24, btnH);
            _registerBtn.Update(Ctx.Input, uiT);
            _recoverBtn.Rect = new Rectangle(_registerBtn.Rect.Right + 12, btnY, (int)Ctx.Theme.Small.MeasureString(_recoverBtn.Label).X + 24, btnH);
            _recoverBtn.Update(Ctx.Input, uiT);
        }

        // Escape is checked last, so it still navigates back on a frame where a card or button was
        // clicked.
        if (Ctx.Input.WasKeyPressed(Keys.Escape))
            OnBackNavigate?.Invoke(ReturnTo ?? this);
    }

    /// <summary>
    /// Repeats the card geometry from DrawForgeCards; the two must change together or buttons drift
    /// off their cards.
    /// </summary>
    private void LayoutForgeButtons()
    {
        const int padding = 24;
        const int gap = 16;
        var numForges = Forges.Length;
        // Four cards share the row width minus padding and gaps: with a 1440 width, (1440 - 48 -
        // 48) / 4 = 336, and cardH is 400 - 48 = 352.
        var cardW = (_cardsArea.Width - padding * 2 - gap * (numForges - 1)) / numForges;
        var cardH = _cardsArea.Height - padding * 2;
        for (var i = 0; i < numForges; i++)
        {
            var x = _cardsArea.X + padding + i * (cardW + gap);
            var y = _cardsArea.Y + padding;
            var btnW = cardW - 32;
            var btnX = x + 16;
            // New sits 100 units above the card's bottom and Open 54 above it, both 38 high and
            // inset 16 on each side.
            _newButtons[i].Rect = new Rectangle(btnX, y + cardH - 100, btnW, 38);
            _openButtons[i].Rect = new Rectangle(btnX, y + cardH - 54, btnW, 38);
        }
    }

    /// <summary>
    /// Sizes each tab to its label plus 20 units and packs them left to right with 8-unit gaps, 84
    /// units below the drafts panel's top.
    /// </summary>
    private void LayoutFilterTabs()
    {
        var labels = FilterLabels;
        var x = _draftsPanel.X + 20;
        var y = _draftsPanel.Y + 84;
        var font = Ctx.Theme.Small;
        for (var i = 0; i < labels.Length; i++)
        {
            var size = font.MeasureString(labels[i]);
            var w = (int)size.X + 20;
            _filterRects[i] = new Rectangle(x, y, w, font.LineSpacing + 10);
            x += w + 8;
        }
    }

    /// <summary>
    /// Maps a slot on the current page to a rectangle in a 4-column grid starting 144 units into
    /// the drafts panel; 8 slots fill two rows.
    /// </summary>
    private Rectangle GetDraftCardRect(int index)
    {
        const int padding = 20;
        const int gap = 12;
        const int cols = 4;
        // With a 950 panel width: (950 - 40 - 36) / 4 = 218 wide; slot 5 is column 1, row 1, at y
        // offset 144 + 192 = 336.
        var cardW = (_draftsPanel.Width - padding * 2 - gap * (cols - 1)) / cols;
        const int cardH = 180;
        const int y = 144;
        var col = index % cols;
        var row = index / cols;
        return new Rectangle(_draftsPanel.X + padding + col * (cardW + gap), _draftsPanel.Y + y + row * (cardH + gap), cardW, cardH);
    }

    // ─── Auth ──────────────────────────────────────────────────────────────────

    private void StartAuth(CreatorAuthPanel.Mode mode, string user, string pin)
    {
        // Marks the panel busy and clears its message; the result is applied later by
        // PollAuthTask, not here.
        _pendingMode = mode;
        _authPanel.Working = true;
        _authPanel.StatusMessage = "";
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        // Registration also sends the machine name; any mode other than Register or Recover is
        // treated as a login.
        _authTask = mode switch
        {
            CreatorAuthPanel.Mode.Register => Ctx.CreatorAuth.RegisterAsync(user, pin, System.Environment.MachineName),
            CreatorAuthPanel.Mode.Recover  => Ctx.CreatorAuth.RecoverAsync(user, pin),
            _                              => Ctx.CreatorAuth.LoginAsync(user, pin),
        };
    }

    /// <summary>
    /// Logout reuses the auth task; setting the mode to Login makes a successful result take the
    /// plain dismiss-and-reload path in PollAuthTask.
    /// </summary>
    private void StartLogout()
    {
        _pendingMode = CreatorAuthPanel.Mode.Login;
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        _authTask = Ctx.CreatorAuth.LogoutAsync();
    }

    /// <summary>
    /// Shows the auth panel in the given mode with an empty status message.
    /// </summary>
    private void OpenAuth(CreatorAuthPanel.Mode mode)
    {
        Ctx.Audio.PlaySfx("ui_navigate", 1f);
        _authPanel.Show(mode, "");
    }

    /// <summary>
    /// Called every frame; it does nothing until the pending task has completed, then applies the
    /// result exactly once.
    /// </summary>
    private void PollAuthTask()
    {
        var task = _authTask;
        if (task == null || !task.IsCompleted) return;
        // The slot is cleared before handling so a new auth action can start from the handlers
        // below.
        _authTask = null;

        CreatorAuthResult result;
        // Reading Result on a faulted task rethrows its exception; any failure becomes a generic
        // failed result.
        try { result = task.Result; }
        catch (System.Exception) { result = new CreatorAuthResult(false, "Something went wrong."); }

        // A restore gives no panel feedback; on failure only the drafts are reloaded.
        if (_restoringSession)
        {
            _restoringSession = false;
            if (!result.Ok)
                RebuildDrafts();
            return;
        }

        // Failures leave the panel open and show the server's message, and turn off the busy state
        // so the user can retry.
        if (!result.Ok)
        {
            if (_authPanel.Open)
            {
                _authPanel.Working = false;
                _authPanel.StatusMessage = result.Message;
            }
            return;
        }

        // A non-empty recovery code takes priority: the panel stays open to display it, while
        // drafts reload underneath.
        if (result.RecoveryCode is { Length: > 0 })
        {
            if (_authPanel.Open) _authPanel.ShowRecovery(result.RecoveryCode);
            RebuildDrafts();
            return;
        }

        // A successful recovery switches the panel to login mode with the result message rather
        // than closing it, so the user signs in with the new PIN.
        if (_pendingMode == CreatorAuthPanel.Mode.Recover)
        {
            if (_authPanel.Open)
                _authPanel.Show(CreatorAuthPanel.Mode.Login, result.Message);
            return;
        }

        // Remaining successes (login and logout) close the panel, reload drafts and refresh
        // connectivity for the new session state.
        _authPanel.Dismiss();
        RebuildDrafts();
        Ctx.Audio.PlaySfx("ui_confirm", 1f);
        _ = Ctx.CreatorConnectivity.CheckAsync();
    }

    // ─── Draw ──────────────────────────────────────────────────────────────────

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        var scale = Ctx.Settings.Current.UiScale;
        var intensity = Ctx.Settings.Current.ParticleEffectsIntensity;

        // Later draws cover earlier ones, so panels go first, buttons next and the dialogs last to
        // stay on top.
        Ctx.Canvas.Begin(true);
        _backdrop.Draw(Ctx.Canvas.Sb, intensity);
        // Deferred sorting keeps the draw order as submitted; LinearClamp keeps filtering smooth
        // when the canvas is scaled to the viewport.
        Ctx.Canvas.Sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null);

        var theme = Ctx.Theme;

        // Shell background
        _shell.DrawBackground(sb);

        // Hero panel
        DrawHeroPanel(sb, theme);

        // Forge cards
        DrawForgeCards(sb, theme);

        // Drafts panel
        DrawDraftsPanel(sb, theme);

        // Creator stats sidebar
        DrawSidebar(sb, theme);

        // Auth buttons
        var authBtn = Ctx.CreatorAuth.HasSession ? _signOutBtn : _signInBtn;
        // Draws the same buttons Update positioned this frame, chosen by the same session check.
        authBtn.Draw(sb, theme, theme.Small);
        if (!Ctx.CreatorAuth.HasSession)
        {
            _registerBtn.Draw(sb, theme, theme.Small);
            _recoverBtn.Draw(sb, theme, theme.Small);
        }

        // Forge card buttons
        foreach (var btn in _newButtons) btn.Draw(sb, theme, theme.Small);
        foreach (var btn in _openButtons) btn.Draw(sb, theme, theme.Small);

        // Dialogs
        _shell.DrawOverlay(sb);
        // The dialogs draw after the shell overlay so they sit above everything else on the
        // screen.
        _deleteDialog.Draw(sb, theme);
        _authPanel.Draw(sb, theme);

        Ctx.Canvas.Sb.End();
        Ctx.Canvas.End(vp.Width, vp.Height, scale);
    }

    /// <summary>
    /// Draws the dark hero column with its title, tagline, quote, connection status dot and
    /// signed-in username.
    /// </summary>
    private void DrawHeroPanel(SpriteBatch sb, UiTheme theme)
    {
        // Dark overlay
        var overlay = new Color(14, 16, 24, 250);
        UiTextures.FillRect(sb, _heroPanel, overlay);

        // Right border
        var border = new Rectangle(_heroPanel.Right - 1, _heroPanel.Top, 1, _heroPanel.Height);
        UiTextures.FillRect(sb, border, UiTheme.PanelBorder);

        // Title "Build New Worlds"
        var x = _heroPanel.X + 40;
        var y = _heroPanel.Y + 80;

        sb.DrawString(theme.Title, "BUILD NEW", new Vector2(x, y), UiTheme.Text, 0f, Vector2.Zero, 0.82f, SpriteEffects.None, 0f);
        // Advances by the title line height at the 0.82 draw scale, rounded up so scaled lines
        // never overlap.
        y += (int)System.Math.Ceiling(theme.Title.LineSpacing * 0.82f);

        sb.DrawString(theme.Title, "WORLDS", new Vector2(x, y), UiTheme.Text, 0f, Vector2.Zero, 0.82f, SpriteEffects.None, 0f);
        y += (int)System.Math.Ceiling(theme.Title.LineSpacing * 0.82f) + 24;

        // Supporting lines (wrapped)
        var line1 = "Create rooms, enemies, encounters and runs. Shape the fall.";
        DrawWrappedText(sb, theme.Small, line1, x, y, _heroPanel.Width - 80, 3, UiTheme.TextDim);
        // Advances by three full wrapped lines whether or not the text used them, so the quote's
        // position does not depend on the wrap.
        y += (theme.Small.LineSpacing + 6) * 3 + 36;

        var line2 = "\"Same bones. Different deaths.\"";
        DrawWrappedText(sb, theme.Small, line2, x, y, _heroPanel.Width - 80, 2, UiTheme.TextDim);
        y += (theme.Small.LineSpacing + 6) * 2;
        sb.DrawString(theme.Small, "- MELREREN", new Vector2(x, y), UiTheme.TextDim);

        // Online status
        var conn = Ctx.CreatorConnectivity;
        // Online is shown in the OK colour, server-unavailable and offline in the danger colour,
        // any other state dimmed.
        var dotColor = conn.State switch
        {
            CreatorConnectionState.Online => UiTheme.Ok,
            CreatorConnectionState.ServerUnavailable or CreatorConnectionState.Offline => UiTheme.Danger,
            _ => UiTheme.TextDim,
        };
        // The dot and status text sit above the username row, which Update aligns the sign-out
        // button with.
        var dotRect = new Rectangle(x, _heroPanel.Bottom - 80, 8, 8);
        UiTextures.FillRect(sb, dotRect, dotColor);
        sb.DrawString(theme.Small, conn.StatusText, new Vector2(x + 16, _heroPanel.Bottom - 88), UiTheme.TextDim);

        // Signed-in username
        if (Ctx.CreatorAuth.HasSession)
        {
            sb.DrawString(theme.Small, FitText(theme.Small, Ctx.CreatorAuth.Session!.Username, _heroPanel.Width - 80), new Vector2(x, _heroPanel.Bottom - 48), UiTheme.TextDim);
        }
    }

    /// <summary>
    /// Draws each forge card with a tinted title gradient, accent line, title and wrapped
    /// description; buttons are drawn separately.
    /// </summary>
    private void DrawForgeCards(SpriteBatch sb, UiTheme theme)
    {
        const int padding = 24;
        const int gap = 16;
        var numForges = Forges.Length;
        // Same formula as LayoutForgeButtons, so the buttons land inside these cards.
        var cardW = (_cardsArea.Width - padding * 2 - gap * (numForges - 1)) / numForges;
        var cardH = _cardsArea.Height - padding * 2;

        for (var i = 0; i < numForges; i++)
        {
            var x = _cardsArea.X + padding + i * (cardW + gap);
            var y = _cardsArea.Y + padding;
            var rect = new Rectangle(x, y, cardW, cardH);
            // A card highlights while either of its buttons is hovered, using hover state from
            // this frame's Update.
            var anyHover = _newButtons[i].IsHovered || _openButtons[i].IsHovered;

            var accent = CardAccents[i];
            var bgColor = anyHover ? new Color(28, 30, 44, 245) : new Color(20, 22, 34, 240);
            var borderColor = anyHover ? accent : UiTheme.PanelBorder;

            UiTextures.FillRect(sb, rect, bgColor);
            UiTextures.OutlineRect(sb, rect, 1, borderColor);

            // Title area with gradient
            const int titleH = 80;
            var titleRect = new Rectangle(rect.X + 8, rect.Y + 8, rect.Width - 16, titleH);
            // The gradient runs from a quarter to an eighth of the accent's channels, a dark tint
            // of the card colour.
            var gradTop = new Color(accent.R / 4, accent.G / 4, accent.B / 4, (byte)200);
            var gradBot = new Color(accent.R / 8, accent.G / 8, accent.B / 8, (byte)180);
            DrawVerticalGradient(sb, titleRect, gradTop, gradBot);

            var accentLine = new Rectangle(rect.X + 8, rect.Y + 8 + titleH, rect.Width - 16, 2);
            UiTextures.FillRect(sb, accentLine, new Color(accent.R, accent.G, accent.B, (byte)100));

            // Title text
            var tyy = rect.Y + 8 + titleH + 16;
            sb.DrawString(theme.Small, Forges[i].Title.ToUpperInvariant(), new Vector2(rect.X + 16, tyy), UiTheme.Text);
            tyy += theme.Small.LineSpacing + 12;

            // Description (wrapped)
            DrawWrappedText(sb, theme.Small, Forges[i].Desc, rect.X + 16, tyy, rect.Width - 32, 3, UiTheme.TextDim);
        }
    }

    /// <summary>
    /// Draws the drafts panel header, filter tabs, the current page of draft cards and the paging
    /// controls.
    /// </summary>
    private void DrawDraftsPanel(SpriteBatch sb, UiTheme theme)
    {
        // Panel
        var panelColor = new Color(18, 20, 30, 245);
        UiTextures.FillRect(sb, _draftsPanel, panelColor);
        UiTextures.OutlineRect(sb, _draftsPanel, 1, UiTheme.PanelBorder);

        // Title row
        var tx = _draftsPanel.X + 20;
        var ty = _draftsPanel.Y + 16;
        sb.DrawString(theme.Body, "RECENT DRAFTS", new Vector2(tx, ty), UiTheme.Text);
        sb.DrawString(theme.Small, "Your latest creations", new Vector2(tx, ty + theme.Body.LineSpacing + 2), UiTheme.TextDim);

        // Filter tabs
        var labels = FilterLabels;
        // Uses the rectangles LayoutFilterTabs stored during Update and centres each label inside
        // its tab.
        for (var i = 0; i < _filterRects.Length; i++)
        {
            var isActive = i == _draftFilter;
            var rect = _filterRects[i];
            if (isActive) UiTextures.FillRect(sb, rect, UiTheme.Accent * 0.16f);
            UiTextures.OutlineRect(sb, rect, 1, isActive ? UiTheme.Accent : UiTheme.PanelBorder);
            var tSize = theme.Small.MeasureString(labels[i]);
            sb.DrawString(theme.Small, labels[i], new Vector2(rect.X + (rect.Width - tSize.X) / 2, rect.Y + (rect.Height - tSize.Y) / 2), isActive ? UiTheme.SoulGlow : UiTheme.TextDim);
        }

        // With no drafts under the current filter, only the empty message is drawn; paging
        // controls are skipped.
        if (_filteredDrafts.Count == 0)
        {
            DrawWrappedText(sb, theme.Small, "No drafts yet. Open a forge to create your first asset.", _draftsPanel.X + 20, _draftsPanel.Y + 144, _draftsPanel.Width - 40, 2, UiTheme.TextDim);
            return;
        }

        // Same slot range and index mapping as the click loop in Update, so the cards drawn are
        // the cards clicked.
        for (var i = 0; i < Math.Min(DraftsPerPage, _filteredDrafts.Count - _draftPage * DraftsPerPage); i++)
        {
            var rect = GetDraftCardRect(i);
            DrawDraftCard(sb, theme, rect, _filteredDrafts[_draftPage * DraftsPerPage + i]);
        }

        _previousPage.Draw(sb, theme, theme.Small);
        _nextPage.Draw(sb, theme, theme.Small);
        if (_filteredDrafts.Count > DraftsPerPage)
        {
            // Page count rounds up: 17 drafts give (17 + 7) / 8 = 3 pages.
            var pageText = $"Page {_draftPage + 1} of {((_filteredDrafts.Count + DraftsPerPage - 1) / DraftsPerPage)}";
            var size = theme.Small.MeasureString(pageText);
            sb.DrawString(theme.Small, pageText, new Vector2(_draftsPanel.Center.X - size.X / 2, _draftsPanel.Bottom - 48), UiTheme.TextDim);
        }
    }

    /// <summary>
    /// Draws one draft card: a type-tinted strip, a type badge, the name cut to width and the time
    /// since its last change.
    /// </summary>
    private void DrawDraftCard(SpriteBatch sb, UiTheme theme, Rectangle rect, ContentSummary draft)
    {
        var cardColor = new Color(24, 26, 38, 240);
        UiTextures.FillRect(sb, rect, cardColor);
        UiTextures.OutlineRect(sb, rect, 1, UiTheme.PanelBorder);

        const int thumbH = 48;
        var thumbRect = new Rectangle(rect.X + 6, rect.Y + 6, rect.Width - 12, thumbH);
        var typeAccent = TypeAccent(draft.Type);
        // The strip uses a fifth of the accent's channels, a darker variant of the badge colour.
        UiTextures.FillRect(sb, thumbRect, new Color(typeAccent.R / 5, typeAccent.G / 5, typeAccent.B / 5, (byte)200));

        var badgeY = rect.Y + 6 + thumbH + 8;
        var badgeLabel = TypeLabel(draft.Type);
        var badgeSize = theme.Small.MeasureString(badgeLabel);
        var badgeW = (int)badgeSize.X + 12;
        var badgeRect = new Rectangle(rect.X + 8, badgeY, badgeW, theme.Small.LineSpacing + 4);
        UiTextures.FillRect(sb, badgeRect, typeAccent * 0.18f);
        sb.DrawString(theme.Small, badgeLabel, new Vector2(rect.X + 14, badgeY + 2), typeAccent);

        var nameY = badgeY + theme.Small.LineSpacing + 10;
        // Blank or whitespace names display as "Unnamed" here and in the activity list.
        var name = string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed" : draft.Name;
        name = FitText(theme.Small, name, rect.Width - 24);
        sb.DrawString(theme.Small, name, new Vector2(rect.X + 12, nameY), UiTheme.Text);

        var timeStr = TimeAgo(draft.ModifiedUtc);
        sb.DrawString(theme.Small, timeStr, new Vector2(rect.X + 12, nameY + theme.Small.LineSpacing + 4), UiTheme.TextDim);
    }

    /// <summary>
    /// Draws per-type draft counts in a 2x2 grid and up to five most recent drafts as an activity
    /// list.
    /// </summary>
    private void DrawSidebar(SpriteBatch sb, UiTheme theme)
    {
        UiTextures.FillRect(sb, _sidebarPanel, new Color(18, 20, 30));
        UiTextures.OutlineRect(sb, _sidebarPanel, 1, UiTheme.PanelBorder);

        var tx = _sidebarPanel.X + 20;
        var ty = _sidebarPanel.Y + 16;
        sb.DrawString(theme.Body, "CREATOR STATS", new Vector2(tx, ty), UiTheme.Text);
        sb.DrawString(theme.Small, $"{_allDrafts.Count} local drafts", new Vector2(tx, ty + theme.Body.LineSpacing + 2), UiTheme.TextDim);

        // Stat cards
        ty += 80;
        const int statGap = 12;
        // Two columns split the width less 40 units of margin and one 12-unit gap.
        var statW = (_sidebarPanel.Width - 40 - statGap) / 2;
        var statH = theme.Body.LineSpacing + theme.Small.LineSpacing + 20;
        // Counts each type by scanning the whole draft list, once per forge.
        for (var i = 0; i < Forges.Length; i++)
        {
            var count = 0;
            foreach (var d in _allDrafts)
                if (d.Type == Forges[i].Type) count++;

            // Index i puts the card at column i % 2 and row i / 2, so Room and Enemy share the
            // first row.
            var x = tx + (i % 2) * (statW + statGap);
            var y = ty + (i / 2) * (statH + 8);
            var rect = new Rectangle(x, y, statW, statH);
            UiTextures.FillRect(sb, rect, new Color(24, 26, 38));
            UiTextures.OutlineRect(sb, rect, 1, UiTheme.PanelBorder);
            sb.DrawString(theme.Body, count.ToString(), new Vector2(rect.X + 12, rect.Y + 8), UiTheme.Text);
            // FilterLabels is offset by one because slot 0 is All; the remaining labels follow the
            // Forges order.
            sb.DrawString(theme.Small, FilterLabels[i + 1], new Vector2(rect.X + 12, rect.Y + 10 + theme.Body.LineSpacing), UiTheme.TextDim);
        }

        // Activity
        ty += statH * 2 + 28;
        sb.DrawString(theme.Body, "RECENT ACTIVITY", new Vector2(tx, ty), UiTheme.Text);
        ty += theme.Body.LineSpacing + 12;

        if (_allDrafts.Count == 0)
        {
            sb.DrawString(theme.Small, "No recent activity.", new Vector2(tx, ty), UiTheme.TextDim);
            return;
        }

        // Each activity row holds the name line and an "Updated" line plus spacing.
        var rowH = theme.Small.LineSpacing * 2 + 12;
        for (var i = 0; i < Math.Min(_allDrafts.Count, 5); i++)
        {
            // Stops early when a row would cross within 16 units of the sidebar bottom, so at most
            // five rows appear and fewer on short panels.
            if (ty + rowH > _sidebarPanel.Bottom - 16) break;
            var draft = _allDrafts[i];
            var typeAccent = TypeAccent(draft.Type);
            var dot = new Rectangle(tx, ty + 10, 6, 6);
            UiTextures.FillRect(sb, dot, typeAccent);
            var name = string.IsNullOrWhiteSpace(draft.Name) ? "Unnamed" : draft.Name;
            var actText = FitText(theme.Small, TypeLabel(draft.Type) + ": " + name, _sidebarPanel.Width - 56);
            sb.DrawString(theme.Small, actText, new Vector2(tx + 16, ty), UiTheme.Text);
            sb.DrawString(theme.Small, "Updated " + TimeAgo(draft.ModifiedUtc), new Vector2(tx + 16, ty + theme.Small.LineSpacing + 2), UiTheme.TextDim);
            ty += rowH;
        }
    }

    // ─── Helpers ───────────────────────────────────────────────────────────────

    public static string FitText(SpriteFont font, string text, float maxWidth)
    {
        // Returns the text unchanged if it fits; otherwise it trims characters from the end until
        // the text plus "..." fits.
        if (font.MeasureString(text).X <= maxWidth) return text;
        // When even the ellipsis is too wide, an empty string is returned instead.
        if (font.MeasureString("...").X > maxWidth) return "";
        var length = text.Length;
        // Linear search from the full length down; at length 0 the result is just "...".
        while (length > 0 && font.MeasureString(text[..length] + "...").X > maxWidth)
            length--;
        return text[..length] + "...";
    }

    /// <summary>
    /// Approximates a vertical gradient with 8 flat strips, each one unit taller than its spacing
    /// so adjacent strips overlap and leave no gaps.
    /// </summary>
    private static void DrawVerticalGradient(SpriteBatch sb, Rectangle rect, Color top, Color bottom)
    {
        const int steps = 8;
        // Strip height is the rect height divided by 8 with a floor of 1: an 80-high title area
        // gives strips of 10.
        var strip = System.Math.Max(1, rect.Height / steps);
        for (var i = 0; i < steps; i++)
        {
            // t goes from 0 on the first strip to 1 on the last, so both end colours are reached
            // exactly.
            var t = (float)i / (steps - 1);
            var c = Color.Lerp(top, bottom, t);
            var r = new Rectangle(rect.X, rect.Y + i * strip, rect.Width, strip + 1);
            UiTextures.FillRect(sb, r, c);
        }
    }

    /// <summary>
    /// Greedy word wrap on single spaces, drawing at most maxLines lines spaced LineSpacing + 6
    /// apart.
    /// </summary>
    private static void DrawWrappedText(SpriteBatch sb, SpriteFont font, string text, int x, int y, int maxW, int maxLines, Color color)
    {
        var words = text.Split(' ');
        var line = "";
        var lineCount = 0;
        foreach (var w in words)
        {
            var test = line.Length == 0 ? w : line + " " + w;
            // A line breaks only if it already holds a word, so one word wider than maxW stays on
            // its own line and FitText trims it.
            if (font.MeasureString(test).X > maxW && line.Length > 0)
            {
                // On the last allowed line the overflowing text is drawn with an ellipsis and
                // drawing stops, dropping any remaining words.
                if (lineCount >= maxLines - 1)
                {
                    sb.DrawString(font, FitText(font, test + "...", maxW), new Vector2(x, y), color);
                    return;
                }
                sb.DrawString(font, FitText(font, line, maxW), new Vector2(x, y), color);
                y += font.LineSpacing + 6;
                lineCount++;
                line = w;
            }
            else
            {
                line = test;
            }
        }
        // Draws the last partial line if the line budget was not used up.
        if (line.Length > 0 && lineCount < maxLines)
            sb.DrawString(font, FitText(font, line, maxW), new Vector2(x, y), color);
    }

    /// <summary>
    /// Per-type colours matching CardAccents; unknown types use the theme accent.
    /// </summary>
    private static Color TypeAccent(CreatorContentType type) => type switch
    {
        CreatorContentType.Room => new Color(60, 140, 180),
        CreatorContentType.Enemy => new Color(180, 100, 50),
        CreatorContentType.Encounter => new Color(100, 160, 120),
        CreatorContentType.Run => new Color(160, 130, 60),
        _ => UiTheme.Accent
    };

    private static string TypeLabel(CreatorContentType type) => type switch
    {
        CreatorContentType.Run => "Run",
        CreatorContentType.Room => "Room",
        CreatorContentType.Enemy => "Enemy",
        CreatorContentType.Encounter => "Encounter",
        _ => "?"
    };

    /// <summary>
    /// Takes a forge index rather than a type, so it relies on the Forges order; out-of-range
    /// indices give "Asset".
    /// </summary>
    private static string TypeNoun(int forgeIndex) => forgeIndex switch
    {
        0 => "Room",
        1 => "Enemy",
        2 => "Encounter",
        3 => "Run",
        _ => "Asset"
    };

    /// <summary>
    /// Formats elapsed time in the largest whole unit that fits, truncating rather than rounding.
    /// </summary>
    private static string TimeAgo(System.DateTime utc)
    {
        // A timestamp in the future gives a negative span, which falls under one minute and reads
        // "just now".
        var span = System.DateTime.UtcNow - utc;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // 90 minutes: TotalMinutes is 90, so the minute branch is skipped; TotalHours is 1.5,
        // truncated to 1, giving "1 hour ago".
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} hour{((int)span.TotalHours == 1 ? "" : "s")} ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} day{((int)span.TotalDays == 1 ? "" : "s")} ago";
        // Beyond 7 days, whole weeks: 10 days gives "1 week ago", 15 days gives "2 weeks ago".
        return $"{(int)(span.TotalDays / 7)} week{((int)(span.TotalDays / 7) == 1 ? "" : "s")} ago";
    }
}
