namespace Gartetix.Views.Overlays;

/// <summary>The three sizes of the camera bubble; CameraBubbleSizes gives each its diameter, settings code and labels.</summary>
public enum CameraBubbleSize
{
    Small,
    Medium,
    Large,
}
