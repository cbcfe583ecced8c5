/*
 * Shows a thin colored message strip docked at the top of its parent. ShowMessage sets the color
 * and text, opens the strip to 44 px, and restarts a 3-second timer. The timer tick and the ×
 * label both call HideToast, which stops the timer and collapses the strip to zero height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>
/// Native connected/failed strip under the title bar — replaces browser alert/toast.
/// </summary>
internal sealed class MenuToast : Panel
{
    private readonly Label _text;
    private readonly Label _close;
    private readonly Timer _timer;

    public MenuToast()
    {
        Dock = DockStyle.Top;
        // A zero height, together with being hidden, means the docked strip takes no room from the
        // parent until a message is shown.
        Height = 0;
        Visible = false;
        Padding = new Padding(12, 0, 4, 0);

        _text = new Label
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.BodySemi(11f),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _close = new Label
        {
            Text = "×",
            Dock = DockStyle.Right,
            Width = 28,
            Font = UiTheme.Heading(16f),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        _close.Click += (_, __) => HideToast();

        _timer = new Timer { Interval = 3000 };
        _timer.Tick += (_, __) => HideToast();

        Controls.Add(_text);
        Controls.Add(_close);
        _close.BringToFront();
    }

    public void ShowMessage(string text, bool ok)
    {
        // Green means success and red-brown means failure. Only the background changes; the text
        // stays white.
        BackColor = ok
            ? Color.FromArgb(27, 107, 69)
            : Color.FromArgb(138, 58, 42);
        _text.Text = text;
        Height = 44;
        Visible = true;
        // The timer is stopped and restarted, so each new message gets the full 3 seconds even
        // when one is already showing.
        _timer.Stop();
        _timer.Interval = 3000;
        _timer.Start();
    }

    public void HideToast()
    {
        // The timer is stopped first, so a pending tick cannot fire after the strip is hidden by
        // the close label.
        _timer.Stop();
        Visible = false;
        Height = 0;
    }
}
