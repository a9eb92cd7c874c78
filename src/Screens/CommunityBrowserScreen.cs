/*
 * Runs a full-screen browser for community creator content that has four modes: a card grid with
 * filters and paging, a tag picker, an item detail view, and a report-reason menu. Update first
 * polls each pending network task without blocking and applies any finished result. It then sends
 * input to the handler for the current mode. Draw renders the same mode. The type, sort and tag
 * filters, the search text and the page offset are all fed into BuildQuery, and every filter
 * change resets the offset and starts a new fetch. The detail view loads a thumbnail, downloads
 * content into the cache, toggles favorites and files reports, while playing cached content is
 * handed back to the host through the On* callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Core;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Creator.Runtime;
using Melreren.Creator.Services;
using Melreren.Creator.UI;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Screens
{
    /// <summary>
    /// Full-screen community browser: browse, tag filter, search, and detail with download.
    /// </summary>
    public partial class CommunityBrowserScreen : Screen
    {
        /// <summary>
        /// Browse shows the card grid. TagPicker and Report both reuse the single _menu, which is
        /// rebuilt on entry. Detail shows one item with its action buttons.
        /// </summary>
        private enum Mode { Browse, TagPicker, Detail, Report }

        /// <summary>
        /// The shell supplies the workspace rectangle that every layout helper here derives from,
        /// plus the status line and the tab callback.
        /// </summary>
        private readonly CreatorShell _shell;
        /// <summary>
        /// Shared by the tag picker and the report menu. Each Rebuild method clears its items and
        /// replaces OnBack, so only the menu built most recently is live.
        /// </summary>
        private readonly MenuList _menu = new MenuList();
        private readonly MenuBackdrop _backdrop = new MenuBackdrop();

        /// <summary>
        /// Back in browse mode passes ReturnTo to OnBackNavigate, or this screen itself when
        /// ReturnTo is null.
        /// </summary>
        public Screen? ReturnTo { get; set; }
        public Action<Screen>? OnBackNavigate { get; set; }
        public Action<int>? OnTabNavigate { get; set; }
        /// <summary>
        /// These callbacks are invoked by PlayDetail only after the content has been found in the
        /// download cache. The screen never switches away by itself.
        /// </summary>
        public Action<IReadOnlyList<Creator.Runtime.CreatorRunRuntime.Stage>>? OnPlayRun { get; set; }
        public Action<Creator.Domain.RoomDocument>? OnPlayRoom { get; set; }
        public Action<Creator.Domain.RoomDocument, IReadOnlyList<Creator.Domain.EnemyPlacement>>? OnPlayEncounter { get; set; }
        public Action<Creator.Domain.EnemyDocument>? OnPlayEnemy { get; set; }

        /// <summary>
        /// Index into _items of the highlighted card. It is reset to 0 whenever a page arrives, and
        /// arrow keys clamp it to the range 0 to _items.Count - 1.
        /// </summary>
        private int _cardSelected;
        private readonly CreatorScroller _browseScroll = new CreatorScroller();
        private Mode _mode = Mode.Browse;
        /// <summary>
        /// Null means all content types.
        /// </summary>
        private CreatorContentType? _typeFilter;
        /// <summary>
        /// An empty string means no tag filter. The same holds for _searchText, which means no
        /// search when empty.
        /// </summary>
        private string _tagFilter = "";
        private string _searchText = "";
        private CommunitySort _sortFilter = CommunitySort.Newest;
        private const int ChipRowHeight = 40;
        private const int RowHeight = 44;
        /// <summary>
        /// Serves as the page size sent in the query and as the step for _offset, so the offset
        /// stays a multiple of 10 and the page number shown is _offset / 10 + 1.
        /// </summary>
        private const int PageLimit = 10;
        private const int DescMaxLines = 6;
        private int _offset;
        /// <summary>
        /// Taken from the last page result. Only this enables the next-page button.
        /// </summary>
        private bool _hasMore;
        private List<CommunityItemDto> _items = new List<CommunityItemDto>();
        private string _browseError = "";
        /// <summary>
        /// A null task field means no request is pending. Each poll method reads only the task
        /// currently in its field, so starting a new fetch over a pending one means the older
        /// result is never applied.
        /// </summary>
        private Task<CommunityPage>? _browseTask;
        private List<TagCountDto> _tags = new List<TagCountDto>();
        private Task<CommunityTagsResult>? _tagsTask;
        /// <summary>
        /// While true, the search field takes all keyboard input. The draft only becomes
        /// _searchText when Enter commits it, so Escape leaves the active search unchanged.
        /// </summary>
        private bool _searchEditing;
        private string _searchDraft = "";
        private const int MaxSearchLength = 64;
        private const int SearchFieldWidth = 360;

        private CommunityItemDto? _detailItem;
        /// <summary>
        /// Recomputed by RefreshDetailState. The detail buttons' enabled states and labels are read
        /// from these two flags.
        /// </summary>
        private bool _isCached;
        private bool _isFavorite;
        /// <summary>
        /// Kept across OnEnter: it is loaded only while empty and signed in, and after that
        /// PollFavoriteTask adds or removes single ids after each successful toggle.
        /// </summary>
        private HashSet<Guid> _favoriteIds = new HashSet<Guid>();
        private Task<DownloadResult>? _downloadTask;
        private Task<CommunityActionResult>? _favoriteTask;
        private Task<FavoritesResult>? _favoritesTask;
        /// <summary>
        /// Copied from the detail item when the report menu opens, so SubmitReport still has its
        /// target. GoToBrowse clears it.
        /// </summary>
        private CommunityItemDto? _reportItem;
        private Task<CommunityActionResult>? _reportTask;
        /// <summary>
        /// Owned by this screen. It is disposed whenever the detail item changes or the view
        /// returns to browse.
        /// </summary>
        private Texture2D? _thumbnail;
        private Task<(bool ok, byte[]? data, string? error)>? _thumbnailTask;
        private string _toast = "";
        /// <summary>
        /// Counts down in seconds in Update. Toast sets it to 2.5, and the toast is drawn while it
        /// stays above zero.
        /// </summary>
        private float _toastTimer;
        /// <summary>
        /// Total elapsed time, used only to blink the search caret.
        /// </summary>
        private float _time;

        /// <summary>
        /// Built once in the constructor with fixed rectangles. Their Enabled flags are reset every
        /// frame in UpdateDetail.
        /// </summary>
        private Button _downloadBtn;
        private Button _playBtn;
        private Button _favoriteBtn;
        private Button _reportBtn;
        private Button _backBtn;

        public CommunityBrowserScreen(GameContext ctx) : base(ctx)
        {
            _backdrop.Init();
            // The layout is built for a 1920 by 1080 reference size. The toast centring at x 960
            // in Draw relies on the same reference width.
            _shell = new CreatorShell(ctx, CreatorLayout.BuildFullWidth(1920, 1080, 48, RowHeight));
            // The callback reads OnTabNavigate when the tab is clicked, so a handler assigned
            // after construction still runs.
            _shell.Setup(5, tab => { OnTabNavigate?.Invoke(tab); });
            Rectangle area = ContentArea();
            // The menu panel is at most 760 wide, keeps 24 px free on each side and is centred.
            // For example, an area 1000 wide gives panelWidth 760 and X = area.X + 120. Its height
            // is at most 660.
            int panelWidth = Math.Min(760, area.Width - 48);
            _menu.RowHeight = RowHeight;
            _menu.Bounds = new Rectangle(area.X + (area.Width - panelWidth) / 2, area.Y + 10, panelWidth, Math.Min(660, area.Height - 20));
            _menu.OnSelectionChanged = _ => ctx.Audio.PlaySfx("ui_navigate");
            _menu.OnActivate = _ => ctx.Audio.PlaySfx("ui_confirm");

            // Buttons stack in the right panel starting 64 px below its top, each 50 high at 56 px
            // steps. The btnY += 56 inside each argument advances before the rectangle is made, so
            // the five buttons start at offsets 64, 120, 176, 232 and 288.
            Rectangle detail = DetailPanels().right;
            int btnY = detail.Y + 64;
            _downloadBtn = new Button(new Rectangle(detail.X + 20, btnY, detail.Width - 40, 50), "download", () => StartDownload());
            _playBtn = new Button(new Rectangle(detail.X + 20, btnY += 56, detail.Width - 40, 50), "play", () => PlayDetail());
            _favoriteBtn = new Button(new Rectangle(detail.X + 20, btnY += 56, detail.Width - 40, 50), "favorite", () => ToggleFavorite());
            _reportBtn = new Button(new Rectangle(detail.X + 20, btnY += 56, detail.Width - 40, 50), "report", () => StartReport());
            _backBtn = new Button(new Rectangle(detail.X + 20, btnY += 56, detail.Width - 40, 50), "back", () => GoToBrowse());
        }

        private Rectangle ContentArea()
        {
            // Insets the workspace by 24 on the left, right and bottom and by 76 at the top,
            // leaving room for the heading drawn at +8 and the subtitle drawn at +50.
            Rectangle ws = _shell.Layout.Workspace;
            return new Rectangle(ws.X + 24, ws.Y + 76, ws.Width - 48, ws.Height - 76 - 24);
        }

        private (Rectangle left, Rectangle right) DetailPanels()
        {
            Rectangle area = ContentArea();
            // The right panel takes 30% of the width, capped at 420. An area 1800 wide gives a
            // right panel of 420 and a left panel of 1356, while an area 1200 wide gives 360 and
            // 816.
            int rightWidth = Math.Min(420, (int)(area.Width * 0.3f));
            int gap = 24;
            int leftWidth = area.Width - rightWidth - gap;
            return (
                new Rectangle(area.X, area.Y, leftWidth, area.Height),
                new Rectangle(area.X + leftWidth + gap, area.Y, rightWidth, area.Height)
            );
        }

        public override void OnEnter()
        {
            // Returns to browse mode and clears the pending task fields so results from a previous
            // visit are not applied. Filters, search text, offset and favorites carry over between
            // visits.
            _mode = Mode.Browse;
            _searchEditing = false;
            _browseTask = null;
            _downloadTask = null;
            _favoriteTask = null;
            _reportTask = null;
            _detailItem = null;

            // The connectivity check is only started when the state is stale, and it is not
            // awaited. Update copies the resulting status text each frame.
            if (Ctx.CreatorConnectivity.IsStale)
            {
                Ctx.CreatorConnectivity.CheckAsync();
            }
            StartBrowseFetch();
            StartTagsFetch();
            // Favorites are requested only when signed in and no ids are held yet.
            if (Ctx.CreatorAuth.HasSession && _favoriteIds.Count == 0)
            {
                _favoritesTask = Ctx.CreatorCommunity.LoadFavoritesAsync();
            }
        }

        private CommunityQuery BuildQuery()
        {
            // Carries every filter together with the page size and the current offset. Each filter
            // change zeroes _offset first, so a new filter always starts on the first page.
            return new CommunityQuery(_typeFilter, _searchText, _tagFilter, _sortFilter, PageLimit, _offset);
        }

        private void StartBrowseFetch()
        {
            _browseTask = Ctx.CreatorCommunity.BrowseAsync(BuildQuery());
        }

        private void StartTagsFetch()
        {
            _tagsTask = Ctx.CreatorCommunity.GetTagsAsync();
        }

        private (Rectangle typeRect, Rectangle sortRect, Rectangle tagRect) FilterChipRects()
        {
            UiTheme theme = Ctx.Theme;
            Rectangle area = ContentArea();
            int x = area.X;

            // Chips are laid out left to right from area.X. The labels here must match those drawn
            // in DrawBrowse, otherwise the hit rectangles would not line up with the drawn chips.
            Rectangle typeRect = Chip(theme, $"type: {TypeFilterLabel()}", ref x, area);
            Rectangle sortRect = Chip(theme, $"sort: {_sortFilter.ToString().ToLowerInvariant()}", ref x, area);
            // A long tag name is ellipsized to 200 px, which also bounds the width of the tag
            // chip.
            string tagLabel = _tagFilter.Length == 0 ? "tag: none" : UiTheme.Ellipsize(theme.Body, $"tag: {_tagFilter}", 200);
            Rectangle tagRect = Chip(theme, tagLabel, ref x, area);

            return (typeRect, sortRect, tagRect);
        }

        private Rectangle SearchFieldRect()
        {
            Rectangle area = ContentArea();
            // Right-aligned on the chip row, 360 wide and as tall as the chips.
            return new Rectangle(area.Right - SearchFieldWidth, area.Y, SearchFieldWidth, ChipRowHeight);
        }

        private Rectangle GridArea()
        {
            Rectangle area = ContentArea();
            // The grid starts 16 px below the chip row. Its height leaves 52 px at the bottom for
            // the page buttons, which sit at area.Bottom - 44 and are 36 high.
            int top = area.Y + ChipRowHeight + 16;
            return new Rectangle(area.X, top, area.Width, area.Height - ChipRowHeight - 16 - 52);
        }

        private (Rectangle prev, bool prevEnabled, Rectangle next, bool nextEnabled) PagedRects()
        {
            Rectangle area = ContentArea();
            Rectangle prev = new Rectangle(area.X, area.Bottom - RowHeight, 120, 36);
            Rectangle next = new Rectangle(area.Right - 120, area.Bottom - RowHeight, 120, 36);
            // Prev is enabled whenever the offset is past the first page. Next is enabled only
            // when the server reported more items.
            return (prev, _offset > 0, next, _hasMore);
        }

        /// <summary>
        /// Column count for cards 300 wide with 16 px gaps across the current grid width.
        /// </summary>
        private int BrowseCols() => CreatorGrid.Columns(GridArea().Width, 300, 16);

        private Rectangle CardRect(int index)
        {
            // An out-of-range index gives an empty rectangle, which contains no point and so never
            // matches a hit test.
            if (index < 0 || index >= _items.Count) return default;
            // Cells are 300 by 140 with 16 px gaps and are shifted by the scroll offset. The same
            // rectangles serve for hit testing, culling and drawing.
            return CreatorGrid.Cell(index, BrowseCols(), 300, 140, 16, GridArea(), _browseScroll.Offset);
        }

        private static Color TypeBadgeColor(string type)
        {
            // A null type is treated as empty, and names are compared without regard to case.
            // Unknown types get a neutral grey.
            switch ((type ?? "").ToLowerInvariant())
            {
                case "run":
                    return new Color(45, 35, 75);
                case "room":
                    return new Color(25, 50, 70);
                case "enemy":
                    return new Color(70, 30, 30);
                case "encounter":
                    return new Color(30, 60, 40);
                default:
                    return new Color(40, 40, 45);
            }
        }

        private string TypeFilterLabel()
        {
            // Null, and any value not listed, is shown as "all".
            switch (_typeFilter)
            {
                case CreatorContentType.Run: return "run";
                case CreatorContentType.Room: return "room";
                case CreatorContentType.Enemy: return "enemy";
                case CreatorContentType.Encounter: return "encounter";
                default: return "all";
            }
        }

        private void CycleTypeFilter()
        {
            Ctx.Audio.PlaySfx("ui_navigate");
            // Cycles null, Run, Room, Enemy, Encounter and back to null, assuming those enum
            // members hold 0 to 3: each type's index is its value + 1, so the next is value + 2,
            // and Encounter (3) gives (3 + 2) % 5 = 0, back to null.
            int idx = (_typeFilter.HasValue ? (int)_typeFilter.Value + 2 : 1) % 5;
            _typeFilter = idx switch
            {
                0 => (CreatorContentType?)null,
                1 => CreatorContentType.Run,
                2 => CreatorContentType.Room,
                3 => CreatorContentType.Enemy,
                4 => CreatorContentType.Encounter,
                _ => null,
            };
            // A new type filter always restarts at the first page and fetches.
            _offset = 0;
            StartBrowseFetch();
        }

        private void CycleSortFilter()
        {
            Ctx.Audio.PlaySfx("ui_navigate");
            // Wraps through values 0 to 3 of CommunitySort, so 3 steps back to 0.
            _sortFilter = (CommunitySort)(((int)_sortFilter + 1) % 4);
            _offset = 0;
            StartBrowseFetch();
        }

        private void GoPrevPage()
        {
            // Clamps at zero, so on the first page no fetch is started at all.
            int newOffset = Math.Max(0, _offset - PageLimit);
            if (newOffset != _offset)
            {
                _offset = newOffset;
                StartBrowseFetch();
            }
        }

        private void GoNextPage()
        {
            // _hasMore is not checked here. The click handler calls this only when the next button
            // is enabled.
            _offset += PageLimit;
            StartBrowseFetch();
        }

        private void StartSearchEdit()
        {
            _searchEditing = true;
            _searchDraft = _searchText;
            Ctx.Audio.PlaySfx("ui_navigate");
        }

        private void CommitSearch()
        {
            // The trimmed draft is compared with the current search and fetched only when it
            // differs, so Enter on unchanged text just closes editing.
            string trimmed = _searchDraft.Trim();
            _searchEditing = false;
            if (trimmed != _searchText)
            {
                _searchText = trimmed;
                _offset = 0;
                StartBrowseFetch();
            }
        }

        private void CancelSearch()
        {
            _searchEditing = false;
            Ctx.Audio.PlaySfx("ui_back");
        }

        private void UpdateSearchEdit(UiTransform tf, float dt)
        {
            InputManager input = Ctx.Input;
            // Typed text since the last frame is filtered to printable ASCII 32 to 126, which
            // keeps control characters delivered as text out of the draft.
            string typed = input.ConsumeText();
            if (typed.Length > 0)
            {
                var filtered = new StringBuilder(typed.Length);
                foreach (char c in typed)
                {
                    if (c >= 32 && c <= 126) filtered.Append(c);
                }
                typed = filtered.ToString();
            }
            if (typed.Length > 0 && _searchDraft.Length < MaxSearchLength)
            {
                // Appends only what fits under 64 characters. For example, a 60-character draft
                // with "abcdef" typed gains "abcd".
                _searchDraft += typed.Substring(0, Math.Min(typed.Length, MaxSearchLength - _searchDraft.Length));
            }

            // Removes one character per key press.
            if (input.WasKeyPressed(Keys.Back) && _searchDraft.Length > 0)
            {
                _searchDraft = _searchDraft.Substring(0, _searchDraft.Length - 1);
            }

            // Checked after the typed text and backspace so that the commit includes this frame's
            // typing.
            if (input.WasKeyPressed(Keys.Enter))
            {
                CommitSearch();
                return;
            }

            // The Back action cancels only when the Backspace key was not pressed this frame, so
            // if Back is bound to Backspace, deleting a character does not also close the field.
            if (input.WasKeyPressed(Keys.Escape) || (input.WasPressed(InputAction.Back) && !input.WasKeyPressed(Keys.Back)))
            {
                CancelSearch();
                return;
            }

            // still editing; do not process list navigation
        }

        private void OpenTagPicker()
        {
            // The mode is set before rebuilding. While the tag fetch is pending the menu shows a
            // loading row, and PollTagsTask rebuilds the menu when the tags arrive.
            _mode = Mode.TagPicker;
            RebuildTagMenu();
            Ctx.Audio.PlaySfx("ui_navigate");
        }

        private void RebuildTagMenu()
        {
            // OnBack is replaced on every rebuild because the report menu installs its own handler
            // on the same menu.
            _menu.OnBack = () => GoToBrowse();
            _menu.Items.Clear();
            _menu.AddHeader("Filter by tag");
            if (_tagsTask != null)
            {
                _menu.Add("loading tags...", null, null, false);
            }
            else if (_tags.Count == 0)
            {
                _menu.Add("no tags available", null, null, false);
            }
            else
            {
                foreach (TagCountDto tag in _tags)
                {
                    string label = $"{tag.Name} ({tag.Count})";
                    _menu.Add(label, () => SelectTag(tag.Name));
                }
            }
            // These two rows are added whatever the tag state, so the menu has selectable rows
            // even while loading or when no tags exist.
            _menu.Add("(no tag)", ClearTagFilter);
            _menu.Add("Back", () => GoToBrowse());
            _menu.SelectFirst();
        }

        private void SelectTag(string tag)
        {
            // Both SelectTag and ClearTagFilter leave through GoToBrowse, which starts the fetch
            // with the new filter.
            _tagFilter = tag;
            _offset = 0;
            GoToBrowse();
        }

        private void ClearTagFilter()
        {
            _tagFilter = "";
            _offset = 0;
            GoToBrowse();
        }

        // ---- Detail view ----------------------------------------------------

        private void OpenDetail(CommunityItemDto item)
        {
            _detailItem = item;
            _mode = Mode.Detail;
            // The previous texture is disposed before a cached or fetched thumbnail replaces it.
            _thumbnail?.Dispose();
            _thumbnail = null;
            RefreshDetailState();

            // A thumbnail is fetched only for a non-blank URL. Otherwise DrawDetail fills the
            // preview box with the type's badge colour.
            if (!string.IsNullOrWhiteSpace(item.ThumbnailUrl))
            {
                StartThumbnailFetch(item.ThumbnailUrl!);
            }
            Ctx.Audio.PlaySfx("ui_confirm");
        }

        private void GoToBrowse()
        {
            // Drops the detail and report targets and disposes the texture. It nulls the thumbnail
            // task so a late result is not loaded, and always refetches the current page even if
            // nothing changed.
            _mode = Mode.Browse;
            _detailItem = null;
            _reportItem = null;
            _thumbnail?.Dispose();
            _thumbnail = null;
            _thumbnailTask = null;
            StartBrowseFetch();
        }

        private void GoToDetail()
        {
            // Keeps _detailItem and only re-reads its cache and favorite state. This is how the
            // report menu returns to the detail view.
            _mode = Mode.Detail;
            RefreshDetailState();
        }

        private void RefreshDetailState()
        {
            var item = _detailItem;
            if (item == null) return;

            // An unknown wire type is checked against the downloaded runs.
            var type = CommunityService.TryFromWire(item.Type, out var ct) ? ct : CreatorContentType.Run;
            // Cached means the item's id appears in the downloaded list for its type.
            bool cached = type switch
            {
                CreatorContentType.Run => Ctx.CreatorDownload.ListDownloadedRuns().Any(d => d.Id == item.Id),
                CreatorContentType.Room => Ctx.CreatorDownload.ListDownloadedRooms().Any(d => d.Id == item.Id),
                CreatorContentType.Encounter => Ctx.CreatorDownload.ListDownloadedEncounters().Any(d => d.Id == item.Id),
                CreatorContentType.Enemy => Ctx.CreatorDownload.ListDownloadedEnemies().Any(d => d.Id == item.Id),
                _ => false,
            };
            _isCached = cached;
            _isFavorite = _favoriteIds.Contains(item.Id);
        }

        private void StartDownload()
        {
            var item = _detailItem;
            // Only one download runs at a time. An unknown type returns without a sound or a
            // toast.
            if (item == null || _downloadTask != null) return;
            if (!CommunityService.TryFromWire(item.Type, out var type)) return;

            Ctx.Audio.PlaySfx("ui_confirm");
            Toast("Downloading...");

            // PollDownloadTask picks up the result. The default arm yields an already completed
            // failed result.
            _downloadTask = type switch
            {
                CreatorContentType.Run => Ctx.CreatorDownload.FetchRunAsync(item.Id),
                CreatorContentType.Room => Ctx.CreatorDownload.FetchRoomAsync(item.Id),
                CreatorContentType.Encounter => Ctx.CreatorDownload.FetchEncounterAsync(item.Id),
                CreatorContentType.Enemy => Ctx.CreatorDownload.FetchEnemyAsync(item.Id),
                _ => Task.FromResult(new DownloadResult(false, "Unsupported content type.", null, null, null, null)),
            };
        }

        private void PlayDetail()
        {
            var item = _detailItem;
            // Play requires a cached item. Each case looks up the downloaded document by id and
            // shows a toast if it is missing.
            if (item == null || !_isCached) return;
            if (!CommunityService.TryFromWire(item.Type, out var type)) return;

            switch (type)
            {
                case CreatorContentType.Run:
                {
                    var run = Ctx.CreatorDownload.ListDownloadedRuns().FirstOrDefault(d => d.Id == item.Id);
                    if (run == null) { Toast("Could not load that run."); return; }
                    // Resolve is given loaders for cached encounters and rooms. A null Stages
                    // means the run could not be resolved, and then its Error, or a generic
                    // message, is shown.
                    var resolved = CreatorRunRuntime.Resolve(run,
                        id => Ctx.CreatorDownload.LoadCachedEncounter(id),
                        id => Ctx.CreatorDownload.LoadCachedRoom(id));
                    if (resolved.Stages == null) { Toast(resolved.Error ?? "Could not play that run."); return; }
                    OnPlayRun?.Invoke(resolved.Stages);
                    break;
                }
                case CreatorContentType.Room:
                {
                    var room = Ctx.CreatorDownload.ListDownloadedRooms().FirstOrDefault(d => d.Id == item.Id);
                    if (room == null) { Toast("Could not load that room."); return; }
                    OnPlayRoom?.Invoke(room);
                    break;
                }
                case CreatorContentType.Encounter:
                {
                    var encounter = Ctx.CreatorDownload.ListDownloadedEncounters().FirstOrDefault(d => d.Id == item.Id);
                    if (encounter == null) { Toast("Could not load that encounter."); return; }
                    // An encounter also needs its room, which must be in the cache separately
                    // under RoomId.
                    var room = Ctx.CreatorDownload.LoadCachedRoom(encounter.RoomId);
                    if (room == null) { Toast("The encounter's room is missing from the cache."); return; }
                    OnPlayEncounter?.Invoke(room, encounter.Placements);
                    break;
                }
                case CreatorContentType.Enemy:
                {
                    var enemy = Ctx.CreatorDownload.ListDownloadedEnemies().FirstOrDefault(d => d.Id == item.Id);
                    if (enemy == null) { Toast("Could not load that enemy."); return; }
                    OnPlayEnemy?.Invoke(enemy);
                    break;
                }
            }
        }

        private void ToggleFavorite()
        {
            var item = _detailItem;
            // Only one toggle can be in flight. A signed-out user gets a toast instead.
            if (item == null || _favoriteTask != null) return;
            if (!Ctx.CreatorAuth.HasSession) { Toast("Sign in to favorite community content."); return; }

            Ctx.Audio.PlaySfx("ui_confirm");
            // The requested state is the opposite of the current one. _isFavorite itself is
            // flipped only after success, in PollFavoriteTask.
            bool addFavorite = !_isFavorite;
            // An unknown wire type is sent as Run.
            _favoriteTask = CommunityService.TryFromWire(item.Type, out var ct) ? Ctx.CreatorCommunity.SetFavoriteAsync(ct, item.Id, addFavorite) : Ctx.CreatorCommunity.SetFavoriteAsync(CreatorContentType.Run, item.Id, addFavorite);
        }

        private void StartReport()
        {
            var item = _detailItem;
            // Returns silently without a session. The report button is also disabled in that case.
            if (item == null || !Ctx.CreatorAuth.HasSession) return;
            _reportItem = item;
            _mode = Mode.Report;
            RebuildReportMenu();
            Ctx.Audio.PlaySfx("ui_navigate");
        }

        private void RebuildReportMenu()
        {
            _menu.OnBack = () => GoToDetail();
            _menu.Items.Clear();
            _menu.AddHeader("Why are you reporting this?");
            // Each entry pairs a wire value with a label. The label is shown and the wire value is
            // sent.
            foreach (var (wire, label) in ReportReasons.All)
            {
                string reason = wire;
                _menu.Add(label, () => SubmitReport(reason));
            }
            _menu.Add("Back", () => GoToDetail());
            _menu.SelectFirst();
        }

        private void SubmitReport(string reason)
        {
            var item = _reportItem;
            // Only one report can be in flight.
            if (item == null || _reportTask != null) return;
            Ctx.Audio.PlaySfx("ui_confirm");
            // The report is sent with no comment. An unknown wire type is sent as Run.
            _reportTask = CommunityService.TryFromWire(item.Type, out var ct) ? Ctx.CreatorCommunity.ReportAsync(ct, item.Id, reason, null) : Ctx.CreatorCommunity.ReportAsync(CreatorContentType.Run, item.Id, reason, null);
        }

        // ---- Async polling --------------------------------------------------

        private void PollBrowseTask()
        {
            // Each poll checks completion without blocking and clears the field before reading
            // Result. A faulted task throws from Result, and here that becomes a page carrying the
            // error text.
            var task = _browseTask;
            if (task == null || !task.IsCompleted) return;
            _browseTask = null;
            CommunityPage page;
            try { page = task.Result; }
            catch (Exception ex) { page = new CommunityPage(Array.Empty<CommunityItemDto>(), false, "Browse failed: " + ex.Message); }
            // The page is applied only in browse mode. Any return to browse goes through
            // GoToBrowse, which fetches again.
            if (_mode != Mode.Browse) return;
            // The page's items are copied, and the selection goes back to the first card on every
            // new page.
            _items = new List<CommunityItemDto>(page.Items);
            _hasMore = page.HasMore;
            _browseError = page.Error ?? "";
            _cardSelected = 0;
        }

        private void PollTagsTask()
        {
            var task = _tagsTask;
            if (task == null || !task.IsCompleted) return;
            _tagsTask = null;
            CommunityTagsResult result;
            try { result = task.Result; }
            catch { return; }
            _tags = new List<TagCountDto>(result.Tags);
            if (_mode == Mode.TagPicker)
            {
                RebuildTagMenu();
            }
        }

        private void PollFavoritesTask()
        {
            var task = _favoritesTask;
            if (task == null || !task.IsCompleted) return;
            _favoritesTask = null;
            FavoritesResult result;
            try { result = task.Result; }
            catch { return; }
            // A failed load leaves the set unchanged. If the set is still empty, the next OnEnter
            // tries again.
            if (result.Ok)
            {
                _favoriteIds = new HashSet<Guid>(result.FavoriteIds);
            }
        }

        private void PollDownloadTask()
        {
            var task = _downloadTask;
            if (task == null || !task.IsCompleted) return;
            _downloadTask = null;
            DownloadResult result;
            try { result = task.Result; }
            catch (Exception ex) { result = new DownloadResult(false, "Download failed: " + ex.Message, null, null, null, null); }
            // The message is shown as a toast on success and on failure alike.
            Toast(result.Message);
            if (result.Ok && _mode == Mode.Detail)
            {
                // Refreshing flips _isCached, which enables Play and disables Download.
                RefreshDetailState();
            }
        }

        private void PollFavoriteTask()
        {
            var task = _favoriteTask;
            if (task == null || !task.IsCompleted) return;
            _favoriteTask = null;
            CommunityActionResult result;
            try { result = task.Result; }
            catch (Exception ex) { result = new CommunityActionResult(false, "Action failed: " + ex.Message); }
            Toast(result.Message);
            if (result.Ok)
            {
                var item = _detailItem;
                if (item != null)
                {
                    // Updates local state instead of reloading the favorites, adding or removing
                    // this item's id.
                    _isFavorite = !_isFavorite;
                    if (_isFavorite) _favoriteIds.Add(item.Id);
                    else _favoriteIds.Remove(item.Id);
                }
            }
        }

        private void PollReportTask()
        {
            var task = _reportTask;
            if (task == null || !task.IsCompleted) return;
            _reportTask = null;
            CommunityActionResult result;
            try { result = task.Result; }
            catch (Exception ex) { result = new CommunityActionResult(false, "Report failed: " + ex.Message); }
            Toast(result.Message);
            // Returns to the detail view only if the report menu is still showing.
            if (_mode == Mode.Report)
            {
                GoToDetail();
            }
        }

        private void StartThumbnailFetch(string thumbnailUrl)
        {
            // The cache key is the last path segment, so "x/y/thumb.png/" gives "thumb.png". A URL
            // made only of slashes gives an empty name and skips the cache.
            string fileName = thumbnailUrl.TrimEnd('/').Split('/').LastOrDefault() ?? "";
            if (fileName.Length > 0)
            {
                byte[]? cached = Ctx.CreatorDownload.LoadCachedAsset(fileName);
                if (cached != null)
                {
                    // A cache hit loads synchronously and starts no task.
                    _thumbnail = LoadTexture(cached);
                    return;
                }
            }

            _thumbnailTask = Ctx.CreatorDownload.FetchAssetAsync(thumbnailUrl);
        }

        private void PollThumbnailTask()
        {
            var task = _thumbnailTask;
            if (task == null || !task.IsCompleted) return;
            _thumbnailTask = null;
            try
            {
                // The error text is ignored. A failure leaves _thumbnail null, so the placeholder
                // is drawn.
                var (ok, data, _) = task.Result;
                if (ok && data != null)
                {
                    _thumbnail = LoadTexture(data);
                }
            }
            catch
            {
                // thumbnail is optional; ignore failures.
            }
        }

        private Texture2D? LoadTexture(byte[] pngBytes)
        {
            try
            {
                // The stream is disposed once FromStream returns. A decode failure returns null
                // instead of throwing.
                using var stream = new System.IO.MemoryStream(pngBytes);
                return Texture2D.FromStream(Ctx.Graphics, stream);
            }
            catch
            {
                return null;
            }
        }

        // ---- Update ---------------------------------------------------------

        public override void Update(float dt)
        {
            var vp = Ctx.Graphics.Viewport;
            // Rebuilt each frame from the viewport and UI scale. It maps the mouse into reference
            // coordinates for every hit test.
            var tf = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
            float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
            _backdrop.Update(dt, intensity);
            _shell.Update(tf, dt);
            _time += dt;

            var conn = Ctx.CreatorConnectivity;
            _shell.Status.StateText = conn.StatusText;
            // Ok colour when online, Danger when the server is unavailable or offline, and dim
            // text for any other state.
            _shell.Status.StateColor = conn.State switch
            {
                CreatorConnectionState.Online => UiTheme.Ok,
                CreatorConnectionState.ServerUnavailable => UiTheme.Danger,
                CreatorConnectionState.Offline => UiTheme.Danger,
                _ => UiTheme.TextDim,
            };
            // Counts only the items on the current page. With _offset 20 this shows page 3.
            _shell.Status.StatsText = $"{_items.Count} items | page {_offset / PageLimit + 1}";

            if (_toastTimer > 0f) _toastTimer -= dt;

            // Every poll runs in every mode and before any input, so a result that arrives is
            // applied in the same frame.
            PollBrowseTask();
            PollTagsTask();
            PollFavoritesTask();
            PollDownloadTask();
            PollFavoriteTask();
            PollReportTask();
            PollThumbnailTask();

            if (_mode == Mode.Browse)
            {
                // While editing, the search field takes all input, and shortcuts, Back navigation
                // and card selection are skipped.
                if (_searchEditing)
                {
                    UpdateSearchEdit(tf, dt);
                    return;
                }

                InputManager input = Ctx.Input;
                Vector2 p = tf.WindowToRef(input.MousePosition);

                // At most one shortcut fires per frame: T cycles the type, N the sort, G opens the
                // tag picker, and the / key (OemQuestion) starts a search.
                if (input.WasKeyPressed(Keys.T)) { CycleTypeFilter(); }
                else if (input.WasKeyPressed(Keys.N)) { CycleSortFilter(); }
                else if (input.WasKeyPressed(Keys.G)) { OpenTagPicker(); }
                else if (input.WasKeyPressed(Keys.OemQuestion)) { StartSearchEdit(); }

                if (input.WasPressed(InputAction.Back))
                {
                    OnBackNavigate?.Invoke(ReturnTo ?? this);
                    return;
                }

                // A click is tested against the chips, then the search field, then the page
                // buttons. The first hit wins and ends the frame.
                if (input.MouseLeftPressed)
                {
                    var (typeRect, sortRect, tagRect) = FilterChipRects();
                    if (typeRect.Contains(p)) { CycleTypeFilter(); return; }
                    if (sortRect.Contains(p)) { CycleSortFilter(); return; }
                    if (tagRect.Contains(p)) { OpenTagPicker(); return; }
                    if (SearchFieldRect().Contains(p)) { StartSearchEdit(); return; }

                    var (prevRect, prevEnabled, nextRect, nextEnabled) = PagedRects();
                    if (prevEnabled && prevRect.Contains(p)) { GoPrevPage(); return; }
                    if (nextEnabled && nextRect.Contains(p)) { GoNextPage(); return; }
                }

                int cols = BrowseCols();
                // Maximum scroll is the content height of all cards minus the visible grid height,
                // never below zero.
                _browseScroll.MaxOffset = Math.Max(0, CreatorGrid.RequiredHeight(_items.Count, cols, 140, 16) - GridArea().Height);
                _browseScroll.Update(input);
                if (_items.Count > 0)
                {
                    // The arrow keys move through the list by index, not by row: Right or Down
                    // moves forward and Left or Up moves back, clamped at both ends.
                    if (input.WasKeyPressed(Keys.Right) || input.WasKeyPressed(Keys.Down)) _cardSelected = Math.Min(_items.Count - 1, _cardSelected + 1);
                    else if (input.WasKeyPressed(Keys.Left) || input.WasKeyPressed(Keys.Up)) _cardSelected = Math.Max(0, _cardSelected - 1);
                    else if (input.WasPressed(InputAction.Confirm))
                    {
                        Ctx.Audio.PlaySfx("ui_confirm");
                        OpenDetail(_items[_cardSelected]);
                        return;
                    }

                    // Hovering over a card selects it and clicking opens it. While the mouse rests
                    // on a card, that card overrides the keyboard selection every frame.
                    for (int i = 0; i < _items.Count; i++)
                    {
                        if (CardRect(i).Contains(p))
                        {
                            _cardSelected = i;
                            if (!input.MouseLeftPressed) break;
                            Ctx.Audio.PlaySfx("ui_confirm");
                            OpenDetail(_items[i]);
                            return;
                        }
                    }

                    // The backdrop is pulled toward the selected card. With no items it is
                    // released.
                    _backdrop.AttractTo(CardRect(_cardSelected));
                }
                else
                {
                    _backdrop.AttractTo(null);
                }
                return;
            }

            if (_mode == Mode.TagPicker || _mode == Mode.Report)
            {
                // The tag picker and the report menu share one update path. The backdrop follows
                // the menu's active row.
                _backdrop.AttractTo(_menu.ActiveRowRect());
                _menu.Update(dt, Ctx.Input, tf);
                return;
            }

            if (_mode == Mode.Detail)
            {
                _backdrop.AttractTo(null);
                UpdateDetail(tf, dt);
            }
        }

        private void UpdateDetail(UiTransform tf, float dt)
        {
            InputManager input = Ctx.Input;

            // Update enabled state dynamically.
            _downloadBtn.Enabled = _downloadTask == null && !_isCached;
            // Re-evaluated each frame. Download is off while downloading or once cached. Play
            // needs a cached item and no running download. Favorite and report need a session and
            // no pending request.
            _playBtn.Enabled = _isCached && _downloadTask == null;
            _favoriteBtn.Enabled = Ctx.CreatorAuth.HasSession && _favoriteTask == null;
            _reportBtn.Enabled = Ctx.CreatorAuth.HasSession && _reportTask == null;

            Vector2 p = tf.WindowToRef(input.MousePosition);
            if (input.MouseLeftPressed)
            {
                // The order matches DrawDetail's labels. The first enabled button under the cursor
                // gets the click.
                var buttons = new[] { _downloadBtn, _playBtn, _favoriteBtn, _reportBtn, _backBtn };
                foreach (var b in buttons)
                {
                    if (b.Enabled && b.Rect.Contains(p))
                    {
                        Ctx.Audio.PlaySfx("ui_confirm");
                        b.OnClick?.Invoke();
                        break;
                    }
                }
            }

            // Back always returns to browse, and this check runs even on a frame that also clicked
            // a button.
            if (input.WasPressed(InputAction.Back))
            {
                GoToBrowse();
            }
        }

        // ---- Draw -----------------------------------------------------------

        public override void Draw(SpriteBatch sb)
        {
            var vp = Ctx.Graphics.Viewport;
            float ui = Ctx.Settings.Current.UiScale;
            float intensity = Ctx.Settings.Current.ParticleEffectsIntensity;
            // The backdrop is drawn through the canvas's own batch before the screen batch begins.
            // The canvas is ended last with the viewport size and UI scale.
            Ctx.Canvas.Begin(true);
            _backdrop.Draw(Ctx.Canvas.Sb, intensity);
            sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            UiTheme t = Ctx.Theme;
            _shell.DrawBackground(sb);

            Rectangle ws = _shell.Layout.Workspace;
            sb.DrawString(t.Heading, "COMMUNITY", new Vector2(ws.X + 24, ws.Y + 8), UiTheme.Text);
            string subtitle = _mode switch
            {
                Mode.Browse => "browse content from other players   [T] type  [N] sort  [G] tag  [/] search",
                Mode.TagPicker => "filter by tag",
                Mode.Detail => "content details",
                Mode.Report => "report this content",
                _ => "",
            };
            sb.DrawString(t.Small, subtitle, new Vector2(ws.X + 24, ws.Y + 50), UiTheme.TextDim);

            switch (_mode)
            {
                case Mode.Browse:
                    DrawBrowse(sb, t);
                    break;
                case Mode.Detail:
                    DrawDetail(sb, t);
                    break;
                // The tag picker and the report mode both draw the shared menu.
                default:
                    _menu.Draw(sb, t);
                    break;
            }

            if (_toastTimer > 0f && _toast.Length > 0)
            {
                // The toast is centred on x 960, half the 1920 reference width, 36 px above the
                // bottom bar.
                sb.DrawString(t.Body, _toast, new Vector2(960 - (t.Body.MeasureString(_toast).X / 2f), _shell.Layout.BottomBar.Y - 36), UiTheme.Accent);
            }

            _shell.DrawOverlay(sb);
            sb.End();
            Ctx.Canvas.End(vp.Width, vp.Height, ui);
        }

        /// <summary>The browse view: filter chips and search, then the loading, error or empty
        /// state, or the visible cards and the page buttons.</summary>
        private void DrawBrowse(SpriteBatch sb, UiTheme theme)
        {
            var (typeRect, sortRect, tagRect) = FilterChipRects();
            DrawChip(sb, theme, typeRect, $"type: {TypeFilterLabel()}", _typeFilter.HasValue);
            DrawChip(sb, theme, sortRect, $"sort: {_sortFilter.ToString().ToLowerInvariant()}", _sortFilter != CommunitySort.Newest);
            DrawChip(sb, theme, tagRect, _tagFilter.Length == 0 ? "tag: none" : UiTheme.Ellipsize(theme.Body, $"tag: {_tagFilter}", 200), _tagFilter.Length > 0);
            DrawSearchField(sb, theme);

            // "loading..." appears only when there is nothing to show. During a refetch the old
            // cards stay visible until the new page replaces them.
            if (_browseTask is { IsCompleted: false } && _items.Count == 0)
                DrawCenteredState(sb, theme, "loading...", UiTheme.TextDim);
            else if (_browseError.Length > 0)
                DrawCenteredState(sb, theme, _browseError, UiTheme.Danger);
            else if (_items.Count == 0)
                DrawCenteredState(sb, theme, "nothing here yet", UiTheme.TextDim);
            else
            {
                Rectangle grid = GridArea();
                for (int i = 0; i < _items.Count; i++)
                {
                    Rectangle r = CardRect(i);
                    // Cards that lie wholly above or below the grid are skipped.
                    if (r.Bottom > grid.Y && r.Y < grid.Bottom) DrawItemCard(sb, theme, i);
                }
            }
            DrawPagination(sb, theme);
        }

        private void DrawCenteredState(SpriteBatch sb, UiTheme theme, string text, Color color)
        {
            Rectangle gridArea = GridArea();
            Vector2 size = theme.Body.MeasureString(text);
            // Centred horizontally, 60 px below the top of the grid.
            sb.DrawString(theme.Body, text, new Vector2(gridArea.X + (gridArea.Width - size.X) / 2f, gridArea.Y + 60), color);
        }

        private void DrawChip(SpriteBatch sb, UiTheme theme, Rectangle r, string label, bool active)
        {
            UiTextures.FillRect(sb, r, new Color(24, 26, 36));
            UiTextures.OutlineRect(sb, r, 1, active ? UiTheme.Accent : UiTheme.PanelBorder);
            // The text is inset 14 px, half of Chip's 28 px padding, and centred vertically on the
            // font's line spacing.
            sb.DrawString(theme.Body, label, new Vector2(r.X + 14, r.Y + (r.Height - theme.Body.LineSpacing) / 2f), active ? UiTheme.Text : UiTheme.TextDim);
        }

        private void DrawSearchField(SpriteBatch sb, UiTheme theme)
        {
            Rectangle r = SearchFieldRect();
            UiTextures.FillRect(sb, r, new Color(20, 22, 30));
            UiTextures.OutlineRect(sb, r, _searchEditing ? 2 : 1, _searchEditing ? UiTheme.Accent : UiTheme.PanelBorder);

            // Shows the draft while editing and the committed text otherwise. The placeholder is
            // dimmed only when not editing.
            string shown = _searchEditing ? _searchDraft : _searchText;
            string label = shown.Length == 0 ? "search:" : shown;
            Color color = (shown.Length == 0 && !_searchEditing) ? UiTheme.TextDim : UiTheme.Text;
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, label, r.Width - 28), new Vector2(r.X + 14, r.Y + (r.Height - theme.Body.LineSpacing) / 2f), color);

            // |sin(5t)| repeats every π/5 ≈ 0.63 s and is above 0.25 for about 84% of that time,
            // so the caret blinks with short gaps. It sits 3 px after the measured text.
            if (_searchEditing && MathF.Abs(MathF.Sin(_time * 5f)) > 0.25f)
            {
                float caretX = r.X + 14 + theme.Body.MeasureString(shown).X + 3f;
                UiTextures.FillRect(sb, new Rectangle((int)caretX, r.Y + 8, 2, r.Height - 16), UiTheme.Text);
            }
        }

        private void DrawItemCard(SpriteBatch sb, UiTheme theme, int index)
        {
            CommunityItemDto item = _items[index];
            Rectangle r = CardRect(index);
            bool selected = index == _cardSelected;

            Color fill = selected ? new Color(32, 34, 46) : UiTheme.Panel;
            Color border = selected ? UiTheme.Accent : UiTheme.PanelBorder;
            UiTextures.FillRect(sb, r, fill);
            UiTextures.OutlineRect(sb, r, selected ? 2 : 1, border);

            // The badge text is the lowercase type, or "unknown" for a null type. The badge is the
            // text width plus 16 px wide.
            string badge = (item.Type ?? "unknown").ToLowerInvariant();
            Vector2 badgeSize = theme.Small.MeasureString(badge);
            Rectangle badgeRect = new Rectangle(r.X + 14, r.Y + 12, (int)badgeSize.X + 16, 22);
            UiTextures.FillRect(sb, badgeRect, TypeBadgeColor(item.Type));
            sb.DrawString(theme.Small, badge, new Vector2(badgeRect.X + 8, badgeRect.Y + 2), UiTheme.Text);

            // Inside the 140 px card, the name sits at y 44 and the owner line at 78, with 100 px
            // reserved on the right for the download count. The date sits at 104.
            sb.DrawString(theme.Body, UiTheme.Ellipsize(theme.Body, item.Name, r.Width - 28), new Vector2(r.X + 14, r.Y + RowHeight), UiTheme.Text);
            string by = "by " + (string.IsNullOrWhiteSpace(item.OwnerUsername) ? "unknown" : item.OwnerUsername);
            sb.DrawString(theme.Small, UiTheme.Ellipsize(theme.Small, by, r.Width - 100), new Vector2(r.X + 14, r.Y + 78), UiTheme.TextDim);

            string dl = $"{item.DownloadCount} dl";
            Vector2 dlSize = theme.Small.MeasureString(dl);
            sb.DrawString(theme.Small, dl, new Vector2(r.Right - 14 - dlSize.X, r.Y + 78), UiTheme.TextDim);

            string date = item.CreatedAt.ToString("yyyy-MM-dd");
            sb.DrawString(theme.Small, date, new Vector2(r.X + 14, r.Y + 104), new Color(90, 96, 110));

            if (selected)
            {
                // The selected card also gets a 3 px accent bar on its left edge.
                UiTextures.FillRect(sb, new Rectangle(r.X, r.Y, 3, r.Height), UiTheme.Accent);
            }
        }

        private void DrawPagination(SpriteBatch sb, UiTheme theme)
        {
            var (prev, prevEnabled, next, nextEnabled) = PagedRects();
            DrawPageButton(sb, theme, prev, "< prev", prevEnabled);
            DrawPageButton(sb, theme, next, "next >", nextEnabled);
        }

        private static void DrawPageButton(SpriteBatch sb, UiTheme theme, Rectangle r, string label, bool enabled)
        {
            UiTextures.FillRect(sb, r, new Color(24, 26, 36));
            // Disabled page buttons are still drawn, only in darker colours. The enabled flags
            // come from PagedRects, just as the click handling does.
            UiTextures.OutlineRect(sb, r, 1, enabled ? UiTheme.PanelBorder : new Color(30, 32, 42));
            Vector2 size = theme.Small.MeasureString(label);
            sb.DrawString(theme.Small, label, new Vector2(r.X + (r.Width - size.X) / 2f, r.Y + (r.Height - size.Y) / 2f), enabled ? UiTheme.TextDim : new Color(70, 74, 86));
        }

        private void DrawDetail(SpriteBatch sb, UiTheme theme)
        {
            var item = _detailItem;
            if (item == null) return;
            var (left, right) = DetailPanels();

            UiTextures.Panel(sb, left, UiTheme.Panel, UiTheme.PanelBorder);
            // Thumbnail preview.
            Rectangle thumbRect = new Rectangle(left.Right - 212, left.Y + 20, 192, 108);
            var thumb = _thumbnail;
            if (thumb != null)
            {
                sb.Draw(thumb, thumbRect, Color.White);
                UiTextures.OutlineRect(sb, thumbRect, 2, UiTheme.PanelBorder);
            }
            else
            {
                UiTextures.FillRect(sb, thumbRect, TypeBadgeColor(item.Type));
                UiTextures.OutlineRect(sb, thumbRect, 2, UiTheme.PanelBorder);
            }

            sb.DrawString(theme.Heading, "DETAILS", new Vector2(left.X + 20, left.Y + 20), UiTheme.Accent);
            string title = string.IsNullOrWhiteSpace(item.Name) ? "Unnamed content" : item.Name;
            sb.DrawString(theme.Heading, title, new Vector2(left.X + 20, left.Y + 65), UiTheme.Text);

            string badge = (item.Type ?? "unknown").ToLowerInvariant();
            string by = "[" + badge + "]  by " + item.OwnerUsername;
            sb.DrawString(theme.Body, by, new Vector2(left.X + 20, left.Y + 115), UiTheme.TextDim);

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                string desc = item.Description!;
                // Wrapped to the panel width minus 60 and limited to six lines by WrapText. Lines
                // step by the line spacing plus 4 from y + 150.
                var wrapped = WrapText(desc, theme.Small, left.Width - 60);
                float dy = left.Y + 150;
                foreach (string line in wrapped)
                {
                    sb.DrawString(theme.Small, line, new Vector2(left.X + 20, dy), UiTheme.TextDim);
                    dy += theme.Small.LineSpacing + 4;
                }
            }

            // The stats, creation date and tags are anchored to the panel bottom rather than
            // flowing after the description.
            string stats = $"downloads {item.DownloadCount}   plays {item.PlayCount}   clears {item.ClearCount}";
            sb.DrawString(theme.Small, stats, new Vector2(left.X + 20, left.Bottom - 120), UiTheme.TextDim);
            string created = $"created {item.CreatedAt:yyyy-MM-dd}";
            sb.DrawString(theme.Small, created, new Vector2(left.X + 20, left.Bottom - 95), UiTheme.TextDim);
            if (item.Tags is { Count: > 0 })
            {
                string tags = string.Join(", ", item.Tags!);
                sb.DrawString(theme.Small, $"tags: {tags}", new Vector2(left.X + 20, left.Bottom - 70), UiTheme.AccentSoft);
            }

            UiTextures.Panel(sb, right, UiTheme.Panel, UiTheme.PanelBorder);
            sb.DrawString(theme.Heading, "ACTIONS", new Vector2(right.X + 20, right.Y + 20), UiTheme.Accent);

            var buttons = new[] { _downloadBtn, _playBtn, _favoriteBtn, _reportBtn, _backBtn };
            // Kept in the same order as the buttons array. Each label reflects the download, cache
            // and session state.
            string[] labels = {
                _downloadTask != null ? "Downloading..." : (_isCached ? "Downloaded" : "Download"),
                _isCached ? "Play" : "Play (download first)",
                Ctx.CreatorAuth.HasSession ? (_isFavorite ? "Favorited" : "Favorite") : "Sign in to favorite",
                Ctx.CreatorAuth.HasSession ? "Report..." : "Sign in to report",
                "Back",
            };
            for (int i = 0; i < buttons.Length; i++)
            {
                var b = buttons[i];
                Rectangle rr = b.Rect;
                bool enabled = b.Enabled;
                // Disabled buttons get a darker fill and border and dimmed text.
                UiTextures.Panel(sb, rr, enabled ? UiTheme.Panel : new Color(18, 19, 26), enabled ? UiTheme.PanelBorder : new Color(30, 31, 40));
                sb.DrawString(theme.Body, labels[i], new Vector2(rr.X + 16, rr.Y + 11), enabled ? UiTheme.Text : UiTheme.TextDim);
            }
        }

        private static List<string> WrapText(string text, SpriteFont font, float maxWidth)
        {
            var lines = new List<string>();
            string[] paragraphs = text.Split('\n');
            foreach (string para in paragraphs)
            {
                // Stops once six lines exist. Each paragraph from '\n' is wrapped on its own, and
                // words are split on single spaces.
                if (lines.Count >= 6) break;
                string[] words = para.Split(' ');
                var current = new System.Text.StringBuilder();
                foreach (string word in words)
                {
                    string test = current.Length == 0 ? word : current + " " + word;
                    // A word joins the current line while it fits. When adding it would pass
                    // maxWidth, the line is emitted and the word starts the next one. A word too
                    // wide on its own still gets its own line. For example, if "aa bb" fits but
                    // "aa bb cc" does not, the result is "aa bb" then "cc".
                    if (font.MeasureString(test).X > maxWidth && current.Length > 0)
                    {
                        lines.Add(current.ToString());
                        if (lines.Count >= 6) break;
                        current.Clear();
                        current.Append(word);
                    }
                    else
                    {
                        if (current.Length > 0) current.Append(' ');
                        current.Append(word);
                    }
                }
                if (current.Length > 0) lines.Add(current.ToString());
            }
            // This final trim keeps at most six lines, whatever the loops added.
            if (lines.Count > 6) lines.RemoveRange(6, lines.Count - 6);
            return lines;
        }

        private void Toast(string message)
        {
            _toast = message;
            // A new toast replaces the current one and restarts the 2.5 s timer.
            _toastTimer = 2.5f;
        }

        private static Rectangle Chip(UiTheme t, string label, ref int x, Rectangle area)
        {
            // The width is the text plus 28 px (14 on each side). x advances by the width plus a
            // 12 px gap for the next chip.
            int width = (int)t.Body.MeasureString(label).X + 28;
            Rectangle r = new Rectangle(x, area.Y, width, ChipRowHeight);
            x += width + 12;
            return r;
        }

        /// <summary>
        /// The rectangle and click action are fixed at construction. Enabled is set each frame by
        /// UpdateDetail, and UpdateDetail and DrawDetail both walk the same five buttons in the
        /// same order.
        /// </summary>
        private sealed class Button
        {
            public readonly Rectangle Rect;
            public readonly string Id;
            public readonly Action? OnClick;
            public bool Enabled = true;

            public Button(Rectangle rect, string id, Action? onClick)
            {
                Rect = rect;
                Id = id;
                OnClick = onClick;
            }
        }
    }
}
