/*
 * Gives the current Unix time in seconds, and turns a 0–1 level into a whole percent.
 */
using System;

namespace Fader.Core;

public static class Fmt
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// The level is clamped first, so 1.2 gives 100 and 0.456 gives 46.
    /// </summary>
    public static int Pct(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 100f);
}
