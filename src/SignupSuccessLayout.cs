/*
 * Centers a fixed block vertically in a page of the given height: title, body, then the Continue
 * button.
 */
using System;

namespace TorroRel;

/// <summary>
/// 460 column, vertically centered stack.
/// </summary>
internal static class SignupSuccessLayout
{
    public const int ColumnWidth = 460;
    public const float TitlePoints = 23f;
    public const float BodyPoints = 13f;
    public const int BodyAlpha = 166;
    public const int TitleToBody = 20;
    public const int BodyToButton = 32;
    public const int TitleHeight = 34;
    public const int BodyHeight = 80;
    public const int ButtonWidth = ColumnWidth;
    public const int ButtonHeight = 48;
    public const int ButtonRadius = 10;

    /// <summary>
    /// 34 + 20 + 80 + 32 + 48 = 214.
    /// </summary>
    public static int BlockHeight => TitleHeight + TitleToBody + BodyHeight + BodyToButton + ButtonHeight;

    /// <summary>
    /// For pageHeight 614, TitleTop = (614 - 214) / 2 = 200, BodyTop = 254 and ContinueTop = 366.
    /// Pages shorter than 214 clamp the top to 0, and the block runs past the bottom.
    /// </summary>
    public static int TitleTop(int pageHeight) => Math.Max(0, (pageHeight - BlockHeight) / 2);
    public static int BodyTop(int pageHeight) => TitleTop(pageHeight) + TitleHeight + TitleToBody;
    public static int ContinueTop(int pageHeight) => BodyTop(pageHeight) + BodyHeight + BodyToButton;
}
