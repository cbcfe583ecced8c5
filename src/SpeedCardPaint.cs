/*
 * Paints the home screen's download and upload readings as two rounded cards. Draw splits the
 * rectangle, puts the idle text in place of a blank reading and hands each half to Card. Card
 * fills the capsule, stacks the chevron image and draws the caption above the value. Nothing is
 * painted when SafeGdi.CanUse rejects the graphics or rectangle.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// Paints the two home speed cards side by side: Download with the down chevrons, Upload with
/// the up chevrons, each showing its reading (SpeedMeter's "0 Bytes" when idle).
/// </summary>
internal static class SpeedCardPaint
{
    private const string DownCaption = "Download";
    private const string UpCaption = "Upload";

    private const int ChevronSize = 18;
    private const int ChevronStep = 6;
    private const int ChevronLeft = 20;

    /// <summary>
    /// Splits rect into two capsule cards with ConnectHomeLayout.FooterGap between them and paints
    /// each card's chevrons, caption and value.
    /// </summary>
    public static void Draw(Graphics g, Rectangle rect, string down, string up)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(g, rect))
                return;
            UiTheme.EnableQuality(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Each card gets half of the width the gap leaves, never under 1 px. For example, a
            // width of 400 and a gap of 10 give 195 px cards at 0–195 and 205–400. Because the
            // right card is anchored to rect.Right, an odd leftover pixel widens the gap.
            int cardW = Math.Max(1, (rect.Width - ConnectHomeLayout.FooterGap) / 2);
            var left = new Rectangle(rect.X, rect.Y, cardW, rect.Height);
            var right = new Rectangle(rect.Right - cardW, rect.Y, cardW, rect.Height);
            using Image downIcon = MenuIcons.SpeedDown();
            using Image upIcon = MenuIcons.SpeedUp();
            // Both icons are disposed only after both cards are drawn.
            Card(g, left, downIcon, DownCaption, string.IsNullOrWhiteSpace(down) ? SpeedMeter.Idle : down);
            Card(g, right, upIcon, UpCaption, string.IsNullOrWhiteSpace(up) ? SpeedMeter.Idle : up);
        });
    }

    private static void Card(Graphics g, Rectangle card, Image chevron, string caption, string value)
    {
        // Width and height lose a pixel so the 1 px edge pen stays inside the card.
        var shape = new Rectangle(card.X, card.Y, Math.Max(2, card.Width - 1), Math.Max(2, card.Height - 1));
        using (GraphicsPath path = UiTheme.RoundedRect(shape, ConnectHomeLayout.CapsuleRadius(shape.Height)))
        {
            using var fill = new SolidBrush(Color.FromArgb(200, UiTheme.NavyLight));
            g.FillPath(fill, path);
            using var edge = new Pen(Color.FromArgb(40, 255, 255, 255), 1f);
            g.DrawPath(edge, path);
        }

        // The chevrons stack into one arrow, centred on the card's height.
        int stackH = ChevronSize + (ConnectHomeLayout.SpeedChevrons - 1) * ChevronStep;
        // The same image is drawn SpeedChevrons times, each 6 px lower. With three copies the
        // stack is 18 + 2×6 = 30 px tall.
        int top = card.Y + (card.Height - stackH) / 2;
        for (int i = 0; i < ConnectHomeLayout.SpeedChevrons; i++)
            g.DrawImage(chevron, new Rectangle(card.X + ChevronLeft, top + i * ChevronStep, ChevronSize, ChevronSize));

        int textLeft = card.X + ConnectHomeLayout.SpeedValueLeft;
        // The text stops 12 px short of the right edge, and EndEllipsis trims whatever does not
        // fit.
        int textW = Math.Max(1, card.Right - textLeft - 12);
        int mid = card.Y + card.Height / 2;
        TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        Font captionFont = UiTheme.Body(10f);
        Font valueFont = UiTheme.BodySemi(14f);
        // The caption is bottom-aligned in a box ending at mid and the value is top-aligned from
        // mid, so the two meet on the centre line.
        TextRenderer.DrawText(g, caption, captionFont,
            new Rectangle(textLeft, mid - captionFont.Height - 2, textW, captionFont.Height + 2),
            UiTheme.TextMuted, flags | TextFormatFlags.Bottom);
        TextRenderer.DrawText(g, value, valueFont,
            new Rectangle(textLeft, mid, textW, valueFont.Height + 4),
            UiTheme.TextPrimary, flags | TextFormatFlags.Top);
    }
}
