/*
 * Holds the figures' fixed RGBA colours as static readonly fields, built once when the class is
 * first used. A Team helper builds a neutral grey from one brightness value, for example 0.5
 * giving (0.5, 0.5, 0.5, 0), with alpha always 0.
 */
using Godot;

namespace LORNEREX.Client.Character;

/// <summary>
/// Colour palette for the figures.
/// </summary>
internal static class Pal
{
    /// <summary>
    /// Steel, Iron and Gold carry alpha 0.6, while every other fixed colour here carries alpha 1.
    /// </summary>
    public static readonly Color Steel = new(0.78f, 0.80f, 0.84f, 0.6f);
    public static readonly Color Iron = new(0.22f, 0.22f, 0.24f, 0.6f);
    public static readonly Color Gold = new(0.88f, 0.68f, 0.26f, 0.6f);
    public static readonly Color Lacquer = new(0.070f, 0.065f, 0.065f, 1f);
    public static readonly Color Lacing = new(0.12f, 0.10f, 0.09f, 1.0f);
    public static readonly Color Cloth = new(0.055f, 0.060f, 0.085f, 1f);
    public static readonly Color Wrap = new(0.10f, 0.09f, 0.12f, 1f);
    public static readonly Color Ray = new(0.86f, 0.84f, 0.78f, 1f);
    public static readonly Color Wood = new(0.36f, 0.22f, 0.12f, 1f);
    public static readonly Color DarkWood = new(0.20f, 0.12f, 0.07f, 1f);
    public static readonly Color Mask = new(0.45f, 0.08f, 0.06f, 1f);
    public static readonly Color Straw = new(0.72f, 0.62f, 0.40f, 1f);
    public static readonly Color Red = new(0.75f, 0.08f, 0.08f, 1f);

    /// <summary>Team colour: neutral grey at the given brightness, alpha 0.</summary>
    public static Color Team(float brightness)
        => new(brightness, brightness, brightness, 0f);
}
