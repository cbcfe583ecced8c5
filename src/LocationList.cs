/*
 * Flattens the bound servers into a list of rows, each with a fixed top and height in content
 * pixels, and keeps a scroll offset that subtracts from those tops when painting and adds to mouse
 * positions when hit-testing. Bind rebuilds the country groups and LayoutRows turns them into
 * rows, so any change to the open group, the filter, the selection or the size runs LayoutRows
 * again. The scroll bar holds the authoritative offset: every scroll path sets the bar, then
 * copies its value back into the offset. The accessibility objects read the same row list and
 * route their default action through the click handler.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// The home server list. Servers are grouped under their country (flag and name), groups sorted
/// by country and servers by name. Without a search one group is open at a time: clicking a
/// country opens it (and closes the others), clicking an open country closes it. While a search
/// is in force every matching group is open. Clicking a server raises ServerSelected with it.
/// </summary>
internal sealed class LocationList : WheelScrollPanel
{
    private const int GroupHeight = 52;
    private const int ServerHeight = 40;
    private const int BarWidth = 10;
    /// <summary>
    /// One wheel notch scrolls two server rows, 80 pixels.
    /// </summary>
    private const int WheelStep = ServerHeight * 2;

    /// <summary>
    /// Its value is the scroll offset; each path that sets it reads the value back into _offset so
    /// the two match.
    /// </summary>
    private readonly DarkScrollBar _bar = new();
    private readonly Font _groupFont = UiTheme.BodySemi(12f);
    private readonly Font _serverFont = UiTheme.Body(11f);
    private readonly List<Group> _groups = new();
    private readonly List<Row> _rows = new();
    private Func<string, Image?>? _flagFor;
    private string _filter = "";
    /// <summary>
    /// Display key of the one open group when no search is in force; null leaves every group
    /// closed. It is compared ignoring case.
    /// </summary>
    private string? _openKey;
    private Server? _selected;
    /// <summary>
    /// Content pixels scrolled above the top of the client area.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Index into _rows of the row under the mouse, or -1; LayoutRows resets it because rebuilding
    /// shifts the indices.
    /// </summary>
    private int _hot = -1;

    /// <summary>Raised when the user clicks a server row (never by Bind or SetSelected).</summary>
    public event EventHandler<Server>? ServerSelected;

    public LocationList()
    {
        AutoScroll = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Locations";
        // Dragging the bar moves the content without a relayout; only the offset and the paint
        // change.
        _bar.ScrollValueChanged += (_, _) =>
        {
            _offset = _bar.Value;
            Invalidate();
        };
        Controls.Add(_bar);
    }

    /// <summary>
    /// Shows the servers whose name or country contains the filter (any case), marking the
    /// selected one. Without a filter the selected server's country starts open.
    /// </summary>
    public void Bind(IEnumerable<Server> servers, string? filter, Func<string, Image?> flagFor, Server? selected)
    {
        _flagFor = flagFor;
        _filter = (filter ?? "").Trim();
        _selected = selected;
        // The selected server's country becomes the open group; while a search is in force IsOpen
        // ignores this key because every group is open.
        _openKey = selected is null ? null : LocationLabel.Country(selected.Country);
        _groups.Clear();
        // A null collection counts as empty, and null entries are dropped before matching.
        IEnumerable<Server> shown = (servers ?? Enumerable.Empty<Server>()).Where(s => s is not null && Matches(s, _filter));
        // Grouping uses the display country ignoring case, so "United_States" and "united states"
        // fall into one group under the key of the first server seen.
        foreach (var country in shown
            .GroupBy(s => LocationLabel.Country(s.Country), StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // RawCountry keeps the first server's unaltered country, which is what the flag lookup
            // receives when painting.
            _groups.Add(new Group(country.Key, country.First().Country ?? "",
                country.OrderBy(s => s.Name ?? "", StringComparer.CurrentCultureIgnoreCase).ToList()));
        }
        // Each Bind starts again at the top of the list.
        _offset = 0;
        LayoutRows();
    }

    /// <summary>Marks the server's row (opening its country when no search is in force) without raising ServerSelected.</summary>
    public void SetSelected(Server? server)
    {
        _selected = server;
        // During a search the open key is left as is, since all matching groups are already open.
        if (server is not null && _filter.Length == 0)
            _openKey = LocationLabel.Country(server.Country);
        LayoutRows();
        // The row is found by reference or by equal Id, so a server object from a fresh list still
        // matches.
        int index = _rows.FindIndex(r => r.Server is not null && Same(r.Server, server));
        if (index >= 0)
            ScrollIntoView(_rows[index]);
    }

    /// <summary>True when the server's name or country (underscores read as spaces) contains the filter, ignoring case.</summary>
    private static bool Matches(Server server, string filter)
    {
        if (filter.Length == 0)
            return true;
        return Contains(server.Name, filter) || Contains(server.Country, filter)
            || Contains(LocationLabel.Country(server.Country), filter);
    }

    private static bool Contains(string? text, string part) =>
        (text ?? "").IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private static bool Same(Server? a, Server? b) =>
        a is not null && b is not null && (ReferenceEquals(a, b) || (a.Id is int id && b.Id == id));

    private bool IsOpen(Group group) =>
        _filter.Length > 0 || string.Equals(group.Key, _openKey, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Tops accumulate in order; three groups with the second open on four servers give group tops
    /// 0, 52 and 264, server tops 104 to 224, and a content height of 316.
    /// </summary>
    private void LayoutRows()
    {
        _rows.Clear();
        int top = 0;
        foreach (Group group in _groups)
        {
            _rows.Add(new Row(group, null, top, GroupHeight));
            top += GroupHeight;
            if (!IsOpen(group))
                continue;
            foreach (Server server in group.Servers)
            {
                _rows.Add(new Row(group, server, top, ServerHeight));
                top += ServerHeight;
            }
        }
        _hot = -1;
        _bar.Bounds = new Rectangle(Math.Max(0, ClientSize.Width - BarWidth), 0, BarWidth, ClientSize.Height);
        _bar.Viewport = Math.Max(1, ClientSize.Height);
        // The maximum is at least the viewport, so a list shorter than the control has nothing to
        // scroll.
        _bar.Maximum = Math.Max(_bar.Viewport, top);
        // The old offset is reapplied to the new range, so collapsing a long group can leave the
        // bar at a smaller value, which is copied back.
        _bar.SetValueSilent(_offset);
        _offset = _bar.Value;
        _bar.BringToFront();
        // Accessibility clients are told the child rows changed, since the row list was rebuilt.
        AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
        Invalidate();
    }

    /// <summary>
    /// Scrolls the least distance that shows the whole row: with a 300 pixel viewport at offset 0,
    /// a row at 320 with height 40 sets the value to 60.
    /// </summary>
    private void ScrollIntoView(Row row)
    {
        int viewport = Math.Max(1, ClientSize.Height);
        if (row.Top < _offset)
            _bar.SetValueSilent(row.Top);
        else if (row.Top + row.Height > _offset + viewport)
            _bar.SetValueSilent(row.Top + row.Height - viewport);
        _offset = _bar.Value;
        Invalidate();
    }

    private int RowAt(int y)
    {
        // Client y becomes content y; a point above the first row or below the last gives -1.
        int content = y + _offset;
        return _rows.FindIndex(r => content >= r.Top && content < r.Top + r.Height);
    }

    /// <summary>A country row opens or closes its group; a server row is picked and reported.</summary>
    private void Activate(Row row)
    {
        if (row.Server is null)
        {
            if (_filter.Length > 0)
                return;
            // Opening one group closes the others because only one key is kept; clicking the open
            // group clears the key.
            _openKey = IsOpen(row.Group) ? null : row.Group.Key;
            LayoutRows();
            int index = _rows.FindIndex(r => r.Server is null && r.Group == row.Group);
            // After opening, the group's last server row, at the header index plus its server
            // count (header at 2 with three servers gives row 5), is scrolled into view; Min keeps
            // that index inside the list.
            if (index >= 0 && row.Group.Servers.Count > 0 && IsOpen(row.Group))
                ScrollIntoView(_rows[Math.Min(_rows.Count - 1, index + row.Group.Servers.Count)]);
            return;
        }
        // The selection is set and repainted before listeners run.
        _selected = row.Server;
        Invalidate();
        ServerSelected?.Invoke(this, row.Server);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        LayoutRows();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only the left button activates a row.
        int index = e.Button == MouseButtons.Left ? RowAt(e.Y) : -1;
        if (index >= 0)
            Activate(_rows[index]);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = RowAt(e.Y);
        if (index != _hot)
        {
            _hot = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Only the sign of Delta counts, so each event moves 80 pixels whatever its size;
        // scrolling up lowers the offset.
        _bar.SetValueSilent(_offset - Math.Sign(e.Delta) * WheelStep);
        _offset = _bar.Value;
        // The bar is shown while the wheel moves the list.
        _bar.Reveal();
        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ListAccessible(this);

    /// <summary>The background is painted in OnPaint, under the rows.</summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            Graphics g = e.Graphics;
            if (!SafeGdi.CanUse(g, ClientRectangle))
                return;
            SafeGdi.Clear(g, UiTheme.PaintBackdrop(this));
            UiTheme.EnableQuality(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Rows stop short of the bar, with a 2 pixel gap, whenever the bar is visible.
            int width = ClientSize.Width - (_bar.Visible ? BarWidth + 2 : 0);
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                var bounds = new Rectangle(0, row.Top - _offset, width, row.Height);
                // Rows wholly above or below the client area are skipped.
                if (bounds.Bottom < 0 || bounds.Top > ClientSize.Height)
                    continue;
                if (row.Server is null)
                    PaintGroup(g, bounds, row.Group, i == _hot);
                else
                    PaintServer(g, bounds, row.Server, i == _hot);
            }
        });
    }

    private void PaintGroup(Graphics g, Rectangle bounds, Group group, bool hot)
    {
        // The plate sits 2 pixels in from each side and 4 from top and bottom, never smaller than
        // 2 by 2.
        var plate = new Rectangle(bounds.X + 2, bounds.Y + 4, Math.Max(2, bounds.Width - 4), Math.Max(2, bounds.Height - 8));
        using (GraphicsPath path = UiTheme.RoundedRect(plate, 10))
        {
            using var fill = new SolidBrush(Global.clrBackgroundLight);
            g.FillPath(fill, path);
            if (hot)
            {
                using var wash = new SolidBrush(Color.FromArgb(24, 255, 255, 255));
                g.FillPath(wash, path);
            }
        }

        int size = ConnectHomeLayout.FlagSize;
        var flag = new Rectangle(plate.X + ConnectHomeLayout.FlagPad, plate.Y + (plate.Height - size) / 2, size, size);
        using (var ring = new SolidBrush(Color.White))
            g.FillEllipse(ring, Rectangle.Inflate(flag, 2, 2));
        Image? image = null;
        // A flag lookup that throws is treated as no flag, and the navy placeholder is drawn
        // instead.
        try { image = _flagFor?.Invoke(group.RawCountry); } catch { }
        if (image is not null && SafeGdi.IsAlive(image))
        {
            using var clip = new GraphicsPath();
            clip.AddEllipse(flag);
            // The saved state is restored after drawing so the round clip does not cut off the
            // caption and chevron that follow.
            GraphicsState state = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            g.DrawImage(image, flag);
            g.Restore(state);
        }
        else
        {
            using var blank = new SolidBrush(UiTheme.NavyLight);
            g.FillEllipse(blank, flag);
        }

        int textLeft = flag.Right + 14;
        // 30 pixels at the right are kept clear for the chevron.
        var text = new Rectangle(textLeft, plate.Y, Math.Max(1, plate.Right - textLeft - 30), plate.Height);
        TextRenderer.DrawText(g, group.Caption, _groupFont, text, UiTheme.TextPrimary,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // A chevron at the right points down when the group is open, right when it is closed.
        float cx = plate.Right - 18;
        float cy = plate.Y + plate.Height / 2f;
        using var pen = new Pen(UiTheme.TextMuted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        PointF[] points = IsOpen(group)
            ? new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) }
            : new[] { new PointF(cx - 2.5f, cy - 5), new PointF(cx + 2.5f, cy), new PointF(cx - 2.5f, cy + 5) };
        g.DrawLines(pen, points);
    }

    private void PaintServer(Graphics g, Rectangle bounds, Server server, bool hot)
    {
        bool selected = Same(server, _selected);
        // Server rows start at the flag's left edge, so their dot and text line up under the
        // country's flag column.
        int indent = 2 + ConnectHomeLayout.FlagPad;
        if (hot || selected)
        {
            var plate = new Rectangle(bounds.X + indent, bounds.Y + 3, Math.Max(2, bounds.Width - indent - 2), Math.Max(2, bounds.Height - 6));
            using GraphicsPath path = UiTheme.RoundedRect(plate, 8);
            // A selected row gets a stronger white wash (alpha 36) than a hovered one (alpha 20).
            using var wash = new SolidBrush(Color.FromArgb(selected ? 36 : 20, 255, 255, 255));
            g.FillPath(wash, path);
        }
        if (selected)
        {
            int dot = 8;
            // The gold dot is centred on the flag column.
            int cx = bounds.X + indent + ConnectHomeLayout.FlagSize / 2 + 2;
            using var gold = new SolidBrush(UiTheme.Gold);
            g.FillEllipse(gold, cx - dot / 2, bounds.Y + (bounds.Height - dot) / 2, dot, dot);
        }
        int textLeft = indent + ConnectHomeLayout.FlagSize + 16;
        var text = new Rectangle(textLeft, bounds.Y, Math.Max(1, bounds.Right - textLeft - 8), bounds.Height);
        TextRenderer.DrawText(g, server.Name ?? "", _serverFont, text, selected ? UiTheme.Gold : Color.Silver,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>One country: its grouping key, its name as the servers spell it, and its servers by name.</summary>
    private sealed class Group
    {
        public Group(string key, string rawCountry, List<Server> servers)
        {
            Key = key;
            RawCountry = rawCountry;
            Servers = servers;
        }

        public string Key { get; }
        public string RawCountry { get; }
        public List<Server> Servers { get; }
        /// <summary>
        /// Servers with a blank country are grouped under an empty key and shown as "Other".
        /// </summary>
        public string Caption => Key.Length == 0 ? "Other" : Key;
    }

    /// <summary>A painted row: a country (Server null) or one of its servers.</summary>
    private sealed class Row
    {
        public Row(Group group, Server? server, int top, int height)
        {
            Group = group;
            Server = server;
            Top = top;
            Height = height;
        }

        public Group Group { get; }
        public Server? Server { get; }
        public int Top { get; }
        public int Height { get; }
        public string Caption => Server is null ? Group.Caption : Server.Name ?? "";
    }

    /// <summary>Exposes the painted rows to accessibility tools; a row's default action clicks it.</summary>
    private sealed class ListAccessible : ControlAccessibleObject
    {
        private readonly LocationList _list;

        public ListAccessible(LocationList list) : base(list) => _list = list;

        public override int GetChildCount() => _list._rows.Count;

        /// <summary>
        /// A fresh accessible object is built on each call; an index outside the rows gives null.
        /// </summary>
        public override AccessibleObject? GetChild(int index) =>
            index >= 0 && index < _list._rows.Count ? new RowAccessible(_list, this, _list._rows[index]) : null;
    }

    private sealed class RowAccessible : AccessibleObject
    {
        private readonly LocationList _list;
        private readonly AccessibleObject _parent;
        private readonly Row _row;

        public RowAccessible(LocationList list, AccessibleObject parent, Row row)
        {
            _list = list;
            _parent = parent;
            _row = row;
        }

        public override string Name => _row.Caption;
        public override AccessibleObject Parent => _parent;
        public override AccessibleRole Role => _row.Server is null ? AccessibleRole.OutlineItem : AccessibleRole.ListItem;
        /// <summary>
        /// The action name follows the group's current open state, and during a search an open
        /// group still reads "Collapse" although clicking it does nothing.
        /// </summary>
        public override string DefaultAction => _row.Server is null ? (_list.IsOpen(_row.Group) ? "Collapse" : "Expand") : "Select";

        public override AccessibleStates State
        {
            get
            {
                AccessibleStates state = AccessibleStates.Selectable | AccessibleStates.Focusable;
                if (_row.Server is null)
                    return state | (_list.IsOpen(_row.Group) ? AccessibleStates.Expanded : AccessibleStates.Collapsed);
                return Same(_row.Server, _list._selected) ? state | AccessibleStates.Selected : state;
            }
        }

        /// <summary>
        /// Goes through the same path as a left click, so a server row raises ServerSelected and a
        /// country row toggles only when no search is in force.
        /// </summary>
        public override void DoDefaultAction() => _list.Activate(_row);
    }
}
