/*
 * Immutable record holding optional background and logo bitmaps plus a read-only list of warning
 * strings.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace PrireNex;

internal sealed record LauncherBrandingResult(
    BitmapSource? Background,
    BitmapSource? Logo,
    IReadOnlyList<string> Warnings);
