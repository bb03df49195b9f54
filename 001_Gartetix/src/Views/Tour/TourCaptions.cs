/*
 * Holds the timed caption script for the overview tour: 33 cues in speaking order, each with a
 * start and end second and a localized line. Start times rise strictly and no window overlaps the
 * next one. Several cues end exactly where the following one begins, and some leave short gaps
 * with no caption, such as 4.12 to 4.17 seconds.
 */
using Gartetix.Localization;

namespace Gartetix.Views.Tour;

// Die 33 Überblick-Beschriftungen, je ein Eintrag mit dem
// Anzeige-Zeitfenster in Sekunden. Reihenfolge = Sprechreihenfolge.
internal static class TourCaptions
{
    /// <summary>
    /// Expression-bodied, so each read builds a new list and reads every S.Tour_Line value again; a
    /// list fetched after a language switch carries the strings current at that moment.
    /// </summary>
    public static IReadOnlyList<TourCue> All =>
    [
        new(1.6d, 4.12d, S.Tour_Line01),
        new(4.17d, 11.31d, S.Tour_Line02),
        new(12.51d, 14.18d, S.Tour_Line03),
        new(14.18d, 18.68d, S.Tour_Line04),
        new(18.68d, 21.44d, S.Tour_Line05),
        new(21.44d, 26.29d, S.Tour_Line06),
        new(27.09d, 31.96d, S.Tour_Line07),
        new(31.96d, 37.61d, S.Tour_Line08),
        new(37.81d, 39.65d, S.Tour_Line09),
        new(39.77d, 42.47d, S.Tour_Line10),
        new(42.47d, 48.23d, S.Tour_Line11),
        new(48.23d, 50.8d, S.Tour_Line12),
        new(51d, 57.22d, S.Tour_Line13),
        new(57.42d, 64.44d, S.Tour_Line14),
        new(64.5d, 66.96d, S.Tour_Line15),
        new(66.96d, 75.13d, S.Tour_Line16),
        new(75.21d, 78.20d, S.Tour_Line17),
        new(78.55d, 88.13d, S.Tour_Line18),
        new(88.63d, 91.71d, S.Tour_Line19),
        new(91.99d, 99.82d, S.Tour_Line20),
        new(100.97d, 107.88d, S.Tour_Line21),
        new(107.88d, 114.20d, S.Tour_Line22),
        new(114.20d, 118.30d, S.Tour_Line23),
        new(118.30d, 122.04d, S.Tour_Line24),
        new(122.04d, 126.59d, S.Tour_Line25),
        new(127.19d, 129.78d, S.Tour_Line26),
        new(129.97d, 139.36d, S.Tour_Line27),
        new(139.36d, 145.25d, S.Tour_Line28),
        new(145.80d, 152.71d, S.Tour_Line29),
        new(152.91d, 156.35d, S.Tour_Line30),
        new(156.35d, 166.53d, S.Tour_Line31),
        new(167.13d, 172.44d, S.Tour_Line32),
        new(172.48d, 173.97d, S.Tour_Line33)
    ];
}

/// <summary>
/// One caption: Start and End are seconds into the tour, and Text is the line shown between them.
/// </summary>
public sealed record TourCue(double Start, double End, string Text);
