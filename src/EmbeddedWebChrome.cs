/*
 * Builds a fixed 52-pixel navy header holding a centered title and a back chevron, with a content
 * panel holding the web view beneath it. The header and content bounds follow the host form's
 * size. The local Layout function captures these controls and runs once immediately, then again on
 * every Resize and on HandleCreated.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>
/// Native chrome around an embedded portal WebView2: app header with a
/// back control pinned to the top-left, and content filling the rest of
/// the window.
/// </summary>
internal static class EmbeddedWebChrome
{
    public static void Attach(Form host, Control webView, string title, EventHandler onBack)
    {
        var header = new Panel
        {
            Height = 52,
            BackColor = UiTheme.Navy,
        };
        var titleLabel = new Label
        {
            Text = title,
            Font = UiTheme.HeadingSemi(14f),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        var back = new BackChevron
        {
            Location = new Point(16, 10),
        };
        back.Click += onBack;

        header.Controls.Add(titleLabel);
        header.Controls.Add(back);
        // The title label spans the whole header and was added first, so without this it would sit
        // over the chevron and take its clicks.
        back.BringToFront();

        var content = new Panel
        {
            BackColor = UiTheme.Navy,
            Padding = new Padding(0, 8, 0, 0),
        };

        webView.Dock = DockStyle.Fill;
        content.Controls.Add(webView);

        host.Controls.Add(content);
        host.Controls.Add(header);
        header.BringToFront();

        void Layout()
        {
            // Clamping to at least 1 keeps every bounds size positive when the client area is
            // zero, for example while minimized.
            var width = Math.Max(1, host.ClientSize.Width);
            var height = Math.Max(1, host.ClientSize.Height);
            var barHeight = 52;

            header.Bounds = new Rectangle(0, 0, width, barHeight);
            titleLabel.Bounds = new Rectangle(0, 0, width, barHeight);
            // Centres the chevron vertically: a chevron 32 pixels high gets (52 - 32) / 2 = 10.
            // Any chevron taller than 40 pixels is pinned at 6.
            back.Location = new Point(
                16,
                Math.Max(6, (barHeight - back.Height) / 2));
            back.BringToFront();
            content.Bounds = new Rectangle(0, barHeight, width, Math.Max(1, height - barHeight));
        }

        host.Resize += (_, _) => Layout();
        host.HandleCreated += (_, _) => Layout();
        Layout();
    }
}
