/*
 * Carries the twelve values needed to start the encoding pipeline: output paths, main and AI frame
 * sizes and frame rates, and the Direct3D 11 device each stream is captured on. Every property is
 * required and init-only, so an object initializer must set all of them and none can change
 * afterward.
 */
using SharpDX.Direct3D11;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Parameters for starting the encoding pipeline once capture devices and paths are known.
    /// </summary>
    public sealed class EncodingPipelineInitializeRequest
    {
        public required string VideoPath { get; init; }
        public required string AiSourceVideoPath { get; init; }
        public required string AudioPath { get; init; }
        public required string MicrophoneAudioPath { get; init; }
        public required int MainWidth { get; init; }
        public required int MainHeight { get; init; }
        public required int AiWidth { get; init; }
        public required int AiHeight { get; init; }
        public required Device MainDevice { get; init; }
        public required Device AiDevice { get; init; }
        public required int TargetFps { get; init; }
        public required int AiTargetFps { get; init; }
    }
}
