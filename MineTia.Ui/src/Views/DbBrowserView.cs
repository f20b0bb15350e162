/*
 * Renders a paged browser for one database table through the injected sink. BuildRenderTree builds
 * the markup by hand: a header, a filter bar, a grid, an optional column and statistics aside, and
 * a pager. OnParametersSet parses the tab key into schema and table, and a change of table resets
 * paging, filters, drafts and stats before it starts a load. Filter, pager and reload handlers
 * change the offset or filters and start LoadAsync without awaiting it, and most of them also
 * start LoadStatsAsync when a column is selected. Both loaders run their query in Task.Run on a
 * snapshot of the filters, and each uses its own sequence counter so that only the newest result
 * is stored and rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Paginated browser for one DuckDB table (captured FIX data) — tab type <c>db:schema.table</c>.
/// Page control, column headers, filter chips, schema &amp; statistics aside.
/// </summary>
public class DbBrowserView : ComponentBase
{
    /// <summary>
    /// The only data source here; this component uses its Enabled, InitError, Page and ColumnStats
    /// members.
    /// </summary>
    [Inject] private DuckDbSink Duck { get; set; } = null!;
    /// <summary>
    /// Parsed by ParseKey in OnParametersSet; only a change of the parsed schema or table resets
    /// the view.
    /// </summary>
    [Parameter] public string TabKey { get; set; } = "";

    /// <summary>
    /// Starts as "main", which is also what ParseKey returns for a key without a dot, so a key like
    /// "db:x" only differs from the defaults in its table part.
    /// </summary>
    private string Schema = "main";
    /// <summary>
    /// While this is empty, LoadAsync returns at once, so nothing is queried until a key names a
    /// table.
    /// </summary>
    private string Table = "";

    /// <summary>
    /// Zero-based; First, Prev and Next move it, and filter or page-size changes reset it to 0 so
    /// it cannot point past a smaller filtered total.
    /// </summary>
    private long _offset;   // OFFSET of the current page
    /// <summary>
    /// Must be one of PageSizes for the rows/page select to mark an option as selected; the default
    /// of 50 is one of them.
    /// </summary>
    private int _size = 50;
    /// <summary>
    /// Flipped by the header toggle; hiding the aside keeps _statsCol and _stats as they are.
    /// </summary>
    private bool _showAside = true;

    /// <summary>
    /// Null until the first load finishes; the header then shows 0 cols and 0 rows, and the body
    /// shows an empty grid.
    /// </summary>
    private DuckDbSink.DbPage? _page;
    /// <summary>Numbers of the newest page load and stats load; an older result is dropped.</summary>
    private int _loadSeq, _statsSeq;
    /// <summary>
    /// Filter chips in the order they were added; LoadAsync and LoadStatsAsync copy it before
    /// querying.
    /// </summary>
    private readonly List<DuckDbSink.DbFilter> _filters = new();
    /// <summary>
    /// Draft column from the column picker; while it is empty the add button is disabled and
    /// AddFilter does nothing.
    /// </summary>
    private string _draftCol = "";
    /// <summary>
    /// Starts at "=", the first entry of FilterOps, so the operator select and this field agree
    /// before any change.
    /// </summary>
    private string _draftOp = "=";
    /// <summary>
    /// Cleared after each added filter; the column and operator drafts are kept.
    /// </summary>
    private string _draftVal = "";

    /// <summary>Column whose statistics are shown in the aside (null = none chosen yet).</summary>
    private string? _statsCol;
    /// <summary>
    /// Null both when no column is chosen and while a stats load is running, so the aside shows the
    /// hint text in both cases.
    /// </summary>
    private DuckDbSink.DbColumnStats? _stats;

    /// <summary>
    /// Options of the rows/page select; OnSizeChange accepts any integer the select sends.
    /// </summary>
    private static readonly int[] PageSizes = { 25, 50, 100, 200 };
    /// <summary>
    /// Passed as-is as the Op of each new filter.
    /// </summary>
    private static readonly string[] FilterOps = { "=", "!=", "<", ">", "LIKE" };

    /// <summary>
    /// A new list from the current page's columns on each call; it is empty before the first page
    /// arrives, so the grid and the column picker show no columns until then.
    /// </summary>
    private List<DuckDbSink.DbColumn> Cols => _page?.Columns.ToList() ?? new();

    // ---------------------------------------------------------------- rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal and fixed, and each helper uses its own range (header 2–31,
        // filter bar 33–93, body 94–116, aside 117–198, pager 199–237), so the renderer's diff
        // stays stable; they must not be computed at run time.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dbb");

        RenderHeader(builder);
        builder.AddMarkupContent(32, "\n\n    ");
        RenderFilterBar(builder);

        // Body branches: a disabled store shows its init error, a failed page shows its error, and
        // otherwise the grid, aside and pager are shown, including before any page has loaded.
        if (!Duck.Enabled)
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "dbb-empty mono");
            builder.AddMarkupContent(96, "capture store disabled — ");
            builder.AddContent(97, Duck.InitError ?? "not initialised");
            builder.CloseElement();
        }
        else if (_page is not null && !_page.Ok)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "dbb-empty mono err");
            builder.AddContent(100, _page.Error);
            builder.CloseElement();
        }
        else
        {
            // Computed once so the grid and the aside use the same column list.
            var cols = Cols;
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "dbb-body");
            RenderGrid(builder, cols);
            if (_showAside) RenderAside(builder, cols);
            builder.CloseElement();
            RenderPager(builder);
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dbb-head");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dbb-tbl mono");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "sch");
        builder.AddContent(8, Schema);
        builder.AddContent(9, ".");
        builder.CloseElement();
        builder.AddContent(10, Table);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "dbb-meta mono");
        // Both counts come from the last loaded page, so they follow the filters used for it.
        builder.AddContent(14, _page?.Columns.Length ?? 0);
        builder.AddMarkupContent(15, " cols · ");
        // "n0" adds group separators in the current culture, e.g. 1234567 becomes "1,234,567"
        // under en-US.
        builder.AddContent(16, (_page?.Total ?? 0L).ToString("n0"));
        builder.AddContent(17, " rows");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "dbb-right");
        builder.OpenElement(21, "button");
        // The "on" class is added only while the aside is shown; a null concatenates as an empty
        // string.
        builder.AddAttribute(22, "class", "dbb-tgl " + (_showAside ? "on" : null));
        builder.AddAttribute(23, "title", "Schema & statistics");
        // Only flips the flag; an EventCallback bound to this component re-renders it after the
        // handler returns.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAside = !_showAside; }));
        builder.AddContent(25, Icons.Columns(13, null));
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n            ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "dbb-refresh");
        builder.AddAttribute(29, "title", "Reload page");
        // Reloads the current page at the same offset and, if a column is selected, its stats.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddContent(31, Icons.Refresh(14, null));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFilterBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "dbb-filters ring");
        builder.AddMarkupContent(35, "<span class=\"newpill\">NEW</span>\n        ");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "dbb-ficon");
        builder.AddContent(38, Icons.Filter(12, null));
        builder.CloseElement();

        for (var i = 0; i < _filters.Count; i++)
        {
            // Copying i into idx gives each remove handler its own index; the for variable is
            // shared, and after the loop it equals Count.
            var f = _filters[i];
            var idx = i;
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "dbb-chip mono");
            builder.OpenElement(41, "b");
            builder.AddContent(42, f.Column);
            builder.CloseElement();
            builder.AddContent(43, " ");
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "op");
            builder.AddContent(46, f.Op);
            builder.CloseElement();
            builder.AddContent(47, " ");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "val");
            builder.AddContent(50, f.Value);
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                ");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "dbb-chip-x");
            builder.AddAttribute(54, "title", "Remove");
            // RemoveFilter checks the index range, so a click that arrives after the list has
            // changed cannot throw.
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFilter(idx)));
            builder.AddContent(56, Icons.X(11, null));
            builder.CloseElement();
            builder.CloseElement();
        }

        // column picker
        builder.OpenElement(57, "select");
        builder.AddAttribute(58, "class", "dbb-fsel mono");
        // This value, the onchange binder and SetUpdatesAttributeName together do by hand what
        // @bind does for a select.
        builder.AddAttribute(59, "value", BindConverter.FormatValue(_draftCol));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => { _draftCol = v; }, _draftCol));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(61, "option");
        // The empty-valued first option is the placeholder; picking it sets _draftCol to "" and
        // disables the add button again.
        builder.AddAttribute(62, "value");
        builder.AddMarkupContent(63, "column…");
        builder.CloseElement();
        // Options come from the loaded page's columns, so the picker is empty until a page has
        // arrived.
        foreach (var col in Cols)
        {
            builder.OpenElement(64, "option");
            builder.AddAttribute(65, "value", col.Name);
            builder.AddContent(66, col.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");

        // operator picker
        builder.OpenElement(68, "select");
        builder.AddAttribute(69, "class", "dbb-fsel op mono");
        builder.AddAttribute(70, "value", BindConverter.FormatValue(_draftOp));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => { _draftOp = v; }, _draftOp));
        builder.SetUpdatesAttributeName("value");
        foreach (var op in FilterOps)
        {
            builder.OpenElement(72, "option");
            builder.AddAttribute(73, "value", op);
            builder.AddContent(74, op);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n        ");

        // value input
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "class", "dbb-fval mono");
        builder.AddAttribute(78, "placeholder", "value");
        // oninput updates _draftVal on each keystroke, so Enter adds the filter with the text
        // typed so far.
        builder.AddAttribute(79, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDraftKey));
        builder.AddAttribute(80, "value", BindConverter.FormatValue(_draftVal));
        // oninput instead of onchange keeps _draftVal current without the field losing focus.
        builder.AddAttribute(81, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => { _draftVal = v; }, _draftVal));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n        ");

        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "dbb-fadd mono");
        builder.AddAttribute(85, "title", "Add filter");
        // Blazor leaves a boolean attribute out when it is false, so the button is enabled once a
        // column is picked.
        builder.AddAttribute(86, "disabled", string.IsNullOrEmpty(_draftCol));
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFilter));
        builder.AddContent(88, Icons.Plus(14, null));
        builder.CloseElement();

        // The clear button is rendered only when there is at least one filter.
        if (_filters.Count > 0)
        {
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "class", "dbb-fclear mono");
            builder.AddAttribute(91, "title", "Clear all");
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            builder.AddContent(93, "clear");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderGrid(RenderTreeBuilder builder, List<DuckDbSink.DbColumn> cols)
    {
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "dbb-grid mono");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "dbb-row dbb-gh");
        foreach (var col in cols)
        {
            builder.OpenElement(107, "span");
            // Header and cells use the same AlignLeft test, so each column lines up; the column's
            // type is shown as a tooltip.
            builder.AddAttribute(108, "class", "dbb-c " + (AlignLeft(col) ? "l" : null));
            builder.AddAttribute(109, "title", col.Type);
            builder.AddContent(110, col.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        var rows = _page?.Rows;
        if (rows is not null && rows.Count > 0)
        {
            foreach (var row in rows)
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "dbb-row");
                for (var c = 0; c < cols.Count; c++)
                {
                    var col = cols[c];
                    // A row shorter than the column list is padded with empty cells, and values
                    // past the last column are not shown.
                    var val = c < row.Length ? row[c] : "";
                    builder.OpenElement(113, "span");
                    // Classes combine alignment and value styling, e.g. a VARCHAR column named
                    // side with value "BUY" gets "dbb-c l buy".
                    builder.AddAttribute(114, "class", "dbb-c " + (AlignLeft(col) ? "l" : null) + " " + CellClass(col, val));
                    builder.AddContent(115, val);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            // Shown both when no page is loaded and when the page has zero rows.
            builder.AddMarkupContent(116, "<div class=\"dbb-norows mono\">no rows on this page</div>");
        }

        builder.CloseElement();
    }

    private void RenderAside(RenderTreeBuilder builder, List<DuckDbSink.DbColumn> cols)
    {
        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "dbb-aside ring");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "dbb-aside-h mono");
        builder.OpenElement(121, "span");
        builder.AddContent(122, Icons.Columns(12, null));
        builder.AddContent(123, " Columns");
        builder.CloseElement();
        builder.AddMarkupContent(124, "<span class=\"newpill\">NEW</span>");
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                    ");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "dbb-cols");
        foreach (var col in cols)
        {
            var name = col.Name;
            builder.OpenElement(128, "div");
            // Marks the column whose stats are selected; clicking it again calls SelectColumn,
            // which deselects it.
            builder.AddAttribute(129, "class", "dbb-col " + (name == _statsCol ? "sel" : null));
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectColumn(name)));
            builder.OpenElement(131, "span");
            builder.AddAttribute(132, "class", "dbb-col-n mono");
            builder.AddContent(133, name);
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n                                ");
            builder.OpenElement(135, "span");
            builder.AddAttribute(136, "class", "dbb-col-t mono");
            builder.AddContent(137, col.Type);
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n                                ");
            builder.OpenElement(139, "span");
            // Non-nullable columns get the extra "notnull" class.
            builder.AddAttribute(140, "class", "dbb-col-null mono " + (col.Nullable ? null : "notnull"));
            builder.AddContent(141, col.Nullable ? "NULL" : "NOT NULL");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n                    ");

        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "dbb-aside-h mono");
        builder.OpenElement(145, "span");
        builder.AddContent(146, Icons.Sigma(12, null));
        builder.AddContent(147, " Statistics");
        builder.CloseElement();
        builder.CloseElement();

        // Three states: no result (nothing selected or still loading), a failed result with its
        // error, or the computed figures.
        if (_stats is null)
        {
            builder.AddMarkupContent(148, "<div class=\"dbb-stats-hint mono\">select a column to compute stats</div>");
        }
        else if (!_stats.Ok)
        {
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "dbb-stats-hint mono err");
            builder.AddContent(151, _stats.Error);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "dbb-stats mono");

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "dbb-stat");
            builder.AddMarkupContent(156, "<span>column</span>");
            builder.OpenElement(157, "b");
            builder.AddContent(158, _stats.Column);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n                            ");

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "dbb-stat");
            builder.AddMarkupContent(162, "<span>rows</span>");
            builder.OpenElement(163, "b");
            builder.AddContent(164, _stats.Rows.ToString("n0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, "\n                            ");

            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "dbb-stat");
            builder.AddMarkupContent(168, "<span>distinct</span>");
            builder.OpenElement(169, "b");
            builder.AddContent(170, _stats.Distinct.ToString("n0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n                            ");

            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "dbb-stat");
            builder.AddMarkupContent(174, "<span>nulls</span>");
            builder.OpenElement(175, "b");
            builder.AddContent(176, _stats.Nulls.ToString("n0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n                            ");

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "dbb-stat");
            builder.AddMarkupContent(180, "<span>min</span>");
            builder.OpenElement(181, "b");
            // The full value goes into the tooltip, and Trunc shortens the visible text to 22
            // characters plus an ellipsis, or shows ∅ when it is empty.
            builder.AddAttribute(182, "title", _stats.Min);
            builder.AddContent(183, Trunc(_stats.Min));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                            ");

            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "dbb-stat");
            builder.AddMarkupContent(187, "<span>max</span>");
            builder.OpenElement(188, "b");
            builder.AddAttribute(189, "title", _stats.Max);
            builder.AddContent(190, Trunc(_stats.Max));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n                            ");

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "dbb-stat foot");
            builder.AddMarkupContent(194, "<span>computed</span>");
            builder.OpenElement(195, "b");
            builder.AddContent(196, _stats.ElapsedMs.ToString("0.0"));
            builder.AddContent(197, " ms");
            // Uses the current filter list; every filter change starts a stats reload, so this
            // normally matches the filters used for the result.
            builder.AddContent(198, _filters.Count > 0 ? " · filtered" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder builder)
    {
        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "dbb-pager mono");

        builder.OpenElement(201, "button");
        // First and Prev are dimmed at offset 0, and their handlers also do nothing there.
        builder.AddAttribute(202, "class", "dbb-pbtn " + (_offset == 0 ? "off" : null));
        builder.AddAttribute(203, "title", "First");
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, First));
        builder.AddMarkupContent(205, "«");
        builder.CloseElement();
        builder.AddMarkupContent(206, "\n            ");

        builder.OpenElement(207, "button");
        builder.AddAttribute(208, "class", "dbb-pbtn " + (_offset == 0 ? "off" : null));
        builder.AddAttribute(209, "title", "Prev");
        builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Prev));
        builder.AddMarkupContent(211, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n            ");

        builder.OpenElement(213, "span");
        builder.AddAttribute(214, "class", "dbb-rng");
        builder.AddContent(215, RangeText);
        builder.CloseElement();
        builder.AddMarkupContent(216, "\n            ");

        builder.OpenElement(217, "button");
        // Next is dimmed when HasNext is false, and Next itself checks the same condition.
        builder.AddAttribute(218, "class", "dbb-pbtn " + (HasNext ? null : "off"));
        builder.AddAttribute(219, "title", "Next");
        builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddMarkupContent(221, "›");
        builder.CloseElement();
        builder.AddMarkupContent(222, "\n            ");

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "dbb-right");
        builder.AddMarkupContent(225, "<span>rows/page</span>\n                ");
        builder.OpenElement(226, "select");
        // Not a binder: OnSizeChange parses the sent value, and the selected attribute on each
        // option reflects _size.
        builder.AddAttribute(227, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSizeChange));
        foreach (var size in PageSizes)
        {
            builder.OpenElement(228, "option");
            builder.AddAttribute(229, "value", size);
            builder.AddAttribute(230, "selected", size == _size);
            builder.AddContent(231, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Query time of the last loaded page, shown only once a page exists.
        if (_page is not null)
        {
            builder.OpenElement(232, "span");
            builder.AddAttribute(233, "class", "dbb-ms");
            builder.AddMarkupContent(234, "· ");
            builder.OpenElement(235, "b");
            builder.AddContent(236, _page.ElapsedMs.ToString("0.0"));
            builder.AddContent(237, " ms");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    // ---------------------------------------------------------------- lifecycle

    protected override void OnParametersSet()
    {
        // TabKey is "db:schema.table"; schema defaults to main
        var (s, t) = ParseKey(TabKey);
        // Reloads only when schema or table change; if a parent re-renders with the same key after
        // a page has loaded, no new query is made.
        if (s != Schema || t != Table)
        {
            Schema = s;
            Table = t;
            _offset = 0;
            _filters.Clear();
            // The operator draft is kept; the column and value drafts are cleared because they may
            // not fit the new table.
            _draftCol = ""; _draftVal = "";
            _statsCol = null; _stats = null;
            // _page is not cleared here, so the previous table's page stays rendered until the new
            // load stores its result.
            _ = LoadAsync();
        }
        else if (_page is null)
        {
            // Covers the first render with a key equal to the defaults; with an empty table
            // LoadAsync returns at once.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Splits at the first dot after an optional "db:" prefix: "db:main.orders" gives (main,
    /// orders), "db:fills" gives (main, fills), "db:a.b.c" gives (a, b.c), and ".x" gives (main,
    /// .x) because the dot must be past index 0.
    /// </summary>
    private static (string Schema, string Table) ParseKey(string key)
    {
        // The prefix check is case-sensitive, and a key without the prefix is parsed the same way.
        if (key.StartsWith("db:")) key = key.Substring(3);
        int dot = key.IndexOf('.');
        return dot > 0 ? (key.Substring(0, dot), key.Substring(dot + 1)) : ("main", key);
    }

    private async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(Table)) return;
        // Snapshot, because handlers on the render thread can change _filters while the query runs
        // on the thread pool.
        var filters = _filters.ToList();
        // Each load takes a number, so a slower older load that ends last is dropped.
        var seq = ++_loadSeq;
        // Schema, Table, _size and _offset are read through this when the lambda runs on the pool
        // thread, while filters is the snapshot taken above.
        var page = await Task.Run(() => Duck.Page(Schema, Table, _size, _offset, filters, true));
        // E.g. two quick Next clicks take seq 1 and 2; if load 1 finishes last, 1 != 2 and its
        // page is dropped.
        if (seq != _loadSeq) return;
        _page = page;
        // The await may resume on a pool thread, so InvokeAsync moves the re-render back to the
        // renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    private void AddFilter()
    {
        if (string.IsNullOrEmpty(_draftCol)) return;
        // Duplicate filters are allowed; a null draft value is stored as "".
        _filters.Add(new DuckDbSink.DbFilter(_draftCol, _draftOp, _draftVal ?? ""));
        _draftVal = "";
        // The filtered total may be smaller, so paging restarts at the first row.
        _offset = 0;
        _ = LoadAsync();
        // Stats are recomputed so they follow the new filter list.
        if (_statsCol is not null) _ = LoadStatsAsync();
    }

    private void RemoveFilter(int i)
    {
        // An out-of-range index is ignored.
        if (i < 0 || i >= _filters.Count) return;
        _filters.RemoveAt(i);
        _offset = 0;
        _ = LoadAsync();
        if (_statsCol is not null) _ = LoadStatsAsync();
    }

    private void ClearFilters()
    {
        _filters.Clear();
        _offset = 0;
        _ = LoadAsync();
        if (_statsCol is not null) _ = LoadStatsAsync();
    }

    private void OnDraftKey(KeyboardEventArgs e)
    {
        // Any other key only edits the text through the oninput binder.
        if (e.Key == "Enter") AddFilter();
    }

    private void SelectColumn(string col)
    {
        // Clicking the selected column again deselects it; a stats load still running is then
        // dropped by the _statsCol check in LoadStatsAsync.
        if (_statsCol == col)
        {
            _statsCol = null;
            _stats = null;
            return;
        }
        _statsCol = col;
        // Cleared before the new load starts, so the hint shows in place of the old column's
        // figures.
        _stats = null;
        _ = LoadStatsAsync();
    }

    /// <summary>Computes min/max/null/distinct for the chosen column, honouring the live filters.</summary>
    private async Task LoadStatsAsync()
    {
        var col = _statsCol;
        if (col is null) return;
        var filters = _filters.ToList();
        // Filter changes restart the load for the same column, so the column check alone cannot
        // tell an old result from a new one; the counter can.
        var seq = ++_statsSeq;
        var result = await Task.Run(() => Duck.ColumnStats(Schema, Table, col, filters));
        // Selection or filters changed meanwhile — drop the stale result.
        if (_statsCol != col || seq != _statsSeq) return;
        // Only the newest load for the still-selected column gets here.
        _stats = result;
        await InvokeAsync(StateHasChanged);
    }

    private void Reload()
    {
        _ = LoadAsync();
        if (_statsCol is not null) _ = LoadStatsAsync();
    }

    // ---------------------------------------------------------------- pager

    private void First()  { if (_offset != 0) { _offset = 0; _ = LoadAsync(); } }
    /// <summary>
    /// Steps back one page size without going below 0, e.g. offset 100 with size 50 becomes 50, and
    /// offset 30 becomes 0.
    /// </summary>
    private void Prev()   { if (_offset > 0) { _offset = Math.Max(0, _offset - _size); _ = LoadAsync(); } }
    /// <summary>
    /// Moves forward by a full page size, only while HasNext is true.
    /// </summary>
    private void Next()   { if (HasNext)     { _offset += _size; _ = LoadAsync(); } }

    private void OnSizeChange(ChangeEventArgs e)
    {
        // A value that does not parse as an integer leaves the size and the offset unchanged.
        if (int.TryParse(e.Value?.ToString(), out var n))
        {
            _size = n;
            _offset = 0;
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// E.g. offset 100, 50 rows, total 180: 150 &lt; 180, so true; at offset 150 with 30 rows, 180
    /// &lt; 180 is false.
    /// </summary>
    private bool HasNext => _page is not null && _offset + _page.Rows.Count < _page.Total;

    private string RangeText
    {
        get
        {
            // An empty page shows "0–0 of 0" even when the total is non-zero.
            if (_page is null || _page.Rows.Count == 0) return "0–0 of 0";
            // E.g. offset 100, 50 rows, total 1234 gives "101–150 of 1,234".
            var from = _offset + 1;
            var to = _offset + _page.Rows.Count;
            return $"{from:n0}–{to:n0} of {_page.Total:n0}";
        }
    }

    // ---------------------------------------------------------------- formatting

    private static string Trunc(string s)
        => string.IsNullOrEmpty(s) ? "∅" : (s.Length > 22 ? s.Substring(0, 22) + "…" : s);

    /// <summary>
    /// A case-insensitive substring test, so "CHAR" also matches VARCHAR, "TIME" matches TIMESTAMP,
    /// and types such as INTEGER or DOUBLE stay right-aligned.
    /// </summary>
    private static bool AlignLeft(DuckDbSink.DbColumn c)
    {
        var t = c.Type.ToUpperInvariant();
        return t.Contains("VARCHAR") || t.Contains("CHAR") || t.Contains("TEXT")
            || t.Contains("TIMESTAMP") || t.Contains("DATE") || t.Contains("TIME") || t.Contains("BOOL");
    }

    /// <summary>
    /// Picks a value class from the lower-cased column name; only the side column looks at the
    /// value ("Buy" gives buy, "s" gives sell, anything else no class), and names like order_id get
    /// pk.
    /// </summary>
    private static string? CellClass(DuckDbSink.DbColumn c, string val)
    {
        var name = c.Name.ToLowerInvariant();
        if (name == "side")
            return val.StartsWith("B", StringComparison.OrdinalIgnoreCase) ? "buy"
                 : val.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? "sell" : null;
        if (name == "bid" || name == "h") return "up";
        if (name == "ask" || name == "l") return "dn";
        if (name.EndsWith("_id") || name == "id" || name == "cl_ord_id" || name == "exec_id" || name == "ticket") return "pk";
        return null;
    }
}
