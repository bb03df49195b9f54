/*
 * Decides whether to record system audio by checking whether the default playback device looks
 * like private listening gear, judged only by its friendly name. With private output, the
 * microphone cannot pick up playback, so capture follows the user preference alone. On speakers,
 * capture happens only when the microphone is off. SkipReason explains that last skip to the user.
 * Each call queries the device again.
 */
using System;
using NAudio.CoreAudioApi;

namespace Gartetix.Utilities;

public static class AudioOutputDeviceClassifier
{
    public static AudioOutputRouteKind CurrentOutputRouteKind()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Queries the default render endpoint for the Multimedia role. The enumerator and the
            // device are disposed when the method returns.
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            return IsPrivateListeningDevice(device) ? AudioOutputRouteKind.Private : AudioOutputRouteKind.SharedSpeakers;
        }
        catch
        {
            // Any failure is treated as speakers, which means system audio is then captured only
            // when the microphone is off.
            return AudioOutputRouteKind.SharedSpeakers;
        }
    }

    public static bool ShouldCaptureSystemAudio(bool userPreferenceEnabled, bool microphoneEnabled)
    {
        if (!userPreferenceEnabled)
        {
            return false;
        }

        if (CurrentOutputRouteKind() == AudioOutputRouteKind.Private)
        {
            return true;
        }

        // Example: preference on, speakers, microphone on gives false, because the microphone
        // already hears the speakers.
        return !microphoneEnabled;
    }

    public static string? SkipReason(bool userPreferenceEnabled, bool microphoneEnabled)
    {
        if (!userPreferenceEnabled)
        {
            return null;
        }

        if (ShouldCaptureSystemAudio(userPreferenceEnabled, microphoneEnabled))
        {
            return null;
        }

        // The device is queried again here, so if the output changes between the two queries the
        // result can be null even though capture was skipped.
        return CurrentOutputRouteKind() == AudioOutputRouteKind.SharedSpeakers && microphoneEnabled
            ? "System audio skipped — you're on speakers with the mic on, so your mic already captures those sounds."
            : null;
    }

    private static bool IsPrivateListeningDevice(MMDevice device)
    {
        // Substring match on the lowercased name. Any name without one of these words counts as
        // speakers.
        var friendly = (device.FriendlyName ?? string.Empty).ToLowerInvariant();
        return friendly.Contains("headphone")
            || friendly.Contains("headset")
            || friendly.Contains("earbud")
            || friendly.Contains("airpods")
            || friendly.Contains("beats");
    }
}
