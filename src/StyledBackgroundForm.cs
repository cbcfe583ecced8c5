namespace TorroRel;

/// <summary>
/// Base of the shell and portal windows: navy, double-buffered, painting the Shared face behind
/// its children and never letting Windows erase it to white.
/// </summary>
public class StyledBackgroundForm : Form
{
    public StyledBackgroundForm()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = UiTheme.Navy;
        ForeColor = UiTheme.TextPrimary;
        BackgroundImage = null;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(e.Graphics, ClientRectangle))
            {
                SafeGdi.FillNavy(e.Graphics);
                return;
            }

            BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(e.Graphics);
        });
    }

    protected override void WndProc(ref Message m)
    {
        if (StartupPaint.SuppressesEraseWhite && StartupPaint.SwallowErase(m.Msg, out var handled))
        {
            m.Result = handled;
            return;
        }

        base.WndProc(ref m);
    }
}
