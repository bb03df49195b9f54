namespace Gartetix.Capture.Engine;


/// <summary>
/// One BGRA camera frame with its size, row stride and pixel bytes.
/// </summary>
public sealed record CameraFrame(int Width, int Height, int Stride, byte[] Pixels);
