namespace TorroRel;

/// <summary>
/// A scrolling panel that takes the mouse wheel while the pointer is over it, focused or not, and
/// keeps the native scroll bar out of sight so a DarkScrollBar can stand in for it.
/// </summary>
internal class WheelScrollPanel : Panel, IMessageFilter
{
    private const int WmMouseWheel = 0x020A;

    private bool _filtering;
    private bool _widened;

    public WheelScrollPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        AutoScroll = true;
    }

    /// <summary>
    /// Turns a wheel message anywhere in the application into this panel's MouseWheel when the
    /// pointer is over the panel and nothing in front of it, unless a focused text box or combo
    /// under the pointer wants the wheel itself.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmMouseWheel || IsDisposed || !Visible || !Enabled)
            return false;
        Control? hit = ControlUnderPointer();
        if (hit is null || !IsSelfOrAncestorOf(hit) || (hit.Focused && hit is TextBoxBase or ComboBox))
            return false;
        int delta = unchecked((short)((m.WParam.ToInt64() >> 16) & 0xFFFF));
        Point at = PointToClient(Cursor.Position);
        OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, delta));
        return true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (!_filtering)
        {
            Application.AddMessageFilter(this);
            _filtering = true;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (_filtering)
        {
            Application.RemoveMessageFilter(this);
            _filtering = false;
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Docked layout passes BoundsSpecified.None. While the native vertical bar shows, the panel
    /// is made wider by the bar's width, so the parent clips the bar off its right edge.
    /// </summary>
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        if (specified == BoundsSpecified.None && Dock == DockStyle.Fill && AutoScroll)
        {
            _widened = VScroll;
            if (_widened)
                width += SystemInformation.VerticalScrollBarWidth;
        }
        base.SetBoundsCore(x, y, width, height, specified);
    }

    /// <summary>
    /// When the native bar comes or goes, the parent docks the panel again at the matching width.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Mono sizes its scroll canvas before it docks the children, so a page just rebuilt would
        // scroll by its old height; a second pass measures the children where they now are.
        if (AutoScroll && Type.GetType("Mono.Runtime") is not null)
            base.OnLayout(levent);
        if (Dock == DockStyle.Fill && AutoScroll && VScroll != _widened)
            Parent?.PerformLayout();
    }

    private Control? ControlUnderPointer()
    {
        Control? top = TopLevelControl;
        if (top is null || !top.IsHandleCreated)
            return null;
        Point screen = Cursor.Position;
        if (!top.RectangleToScreen(top.ClientRectangle).Contains(screen))
            return null;
        Control hit = top;
        while (hit.GetChildAtPoint(hit.PointToClient(screen), GetChildAtPointSkip.Invisible) is Control child)
            hit = child;
        return hit;
    }

    private bool IsSelfOrAncestorOf(Control control)
    {
        for (Control? node = control; node is not null; node = node.Parent)
        {
            if (node == this)
                return true;
        }
        return false;
    }
}
