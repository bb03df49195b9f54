using Serilog.Events;
using Gartetix.Services.Recording.Interop;
using Gartetix.Utilities;
using SharpDX;
using SharpDX.MediaFoundation;
using System;
using System.Runtime.InteropServices;

namespace Gartetix.Services.Recording.Management
{
    /// <summary>
    /// Video encoder properties manager for Media Foundation
    ///
    /// WHAT THIS DOES:
    /// - Builds encoder parameters (rate control, bitrates, GOP size, B-frames) as IMFAttributes
    /// - Uses ICodecAPI on the live encoder to check and correct settings and to force keyframes
    /// </summary>
    public static class EncoderPropertiesManager
    {
        /// <summary>
        /// Create attributes for Media Foundation encoding parameters through IMFAttributes:
        /// peak-constrained VBR with mean and peak bitrate, GOP size and no B-frames.
        /// </summary>
        public static MediaAttributes CreateEncodingParameters(int gopFrames, int avgBitrate, int peakBitrate)
        {
            // The initial size 5 matches the five values set below.
            var parameters = new MediaAttributes(5);

            // Request peak-constrained VBR: sets the mean bitrate target and a higher peak
            // ceiling so the encoder may spend bits on complex frames.
            parameters.Set(CodecApiGuids.AVEncCommonRateControlMode, (int)AVEncCommonRateControlMode.PeakConstrainedVBR);
            // Bitrates are bits per second; callers pass the peak at or above the mean for
            // peak-constrained VBR.
            parameters.Set(CodecApiGuids.AVEncCommonMeanBitRate, avgBitrate);       // Average bitrate (bps)
            parameters.Set(CodecApiGuids.AVEncCommonMaxBitRate, peakBitrate);        // Peak ceiling (bps)
            parameters.Set(CodecApiGuids.AVEncMPVGOPSize, gopFrames);
            // Zero B-frames keeps the output order equal to capture order.
            parameters.Set(CodecApiGuids.AVEncMPVDefaultBPictureCount, 0);

            return parameters;
        }

        /// <summary>
        /// Checks the live encoder's rate control right after the encoder is created. If it didn't
        /// take peak-constrained VBR, GOP size, B-frames and VBR are set through ICodecAPI, with CBR
        /// as the fallback. Then logs what the encoder reports.
        /// </summary>
        public static void EnsureRateControl(
            SharpDX.MediaFoundation.SinkWriter sinkWriter,
            int streamIndex,
            string stream,
            int gopFrames,
            int avgBitrate,
            int peakBitrate)
        {
            var codecApi = TryGetCodecApi(sinkWriter, streamIndex);
            if (codecApi == null)
            {
                Logger.Warning("[ENCODER_PROPS:{Stream}] No ICodecAPI on the encoder: its settings can't be checked", stream);
                return;
            }

            try
            {
                // An unreadable mode yields null, which also counts as not peak-constrained VBR
                // and triggers the reapply path.
                var currentMode = GetValue(codecApi, CodecApiGuids.AVEncCommonRateControlMode);

                if (currentMode != (uint)AVEncCommonRateControlMode.PeakConstrainedVBR)
                {
                    Logger.Warning("[ENCODER_PROPS:{Stream}] The encoder didn't take peak-constrained VBR at creation; setting it through ICodecAPI", stream);

                    // GOP and B-frame settings are reapplied first, since failures there are only
                    // logged and must not block the rate-control attempt.
                    SetGOPSize(codecApi, gopFrames);
                    SetBFrameCount(codecApi, 0);

                    // Short-circuits: once one setter fails, the remaining VBR setters are skipped
                    // and CBR is used with the mean bitrate only.
                    if (!SetRateControlMode(codecApi, AVEncCommonRateControlMode.PeakConstrainedVBR) ||
                        !SetMeanBitrate(codecApi, avgBitrate) ||
                        !SetPeakBitrate(codecApi, peakBitrate))
                    {
                        Logger.Warning("[ENCODER_PROPS:{Stream}] Peak-constrained VBR refused - falling back to CBR", stream);
                        SetRateControlMode(codecApi, AVEncCommonRateControlMode.CBR);
                        SetMeanBitrate(codecApi, avgBitrate);
                    }
                }

                LogReportedSettings(codecApi, stream);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ENCODER_PROPS:{Stream}] Checking the encoder settings failed - using what it has", stream);
            }
        }

        /// <summary>
        /// Ask the encoder what it's actually running with - the attributes we hand it may not be
        /// the ones it keeps.
        /// </summary>
        private static void LogReportedSettings(ICodecAPI codecApi, string stream)
        {
            // A value the encoder won't report is shown as "?" instead of failing the log line.
            static string Show(uint? value, Func<uint, string> format) => value.HasValue ? format(value.Value) : "?";

            var mode = GetValue(codecApi, CodecApiGuids.AVEncCommonRateControlMode);

            Logger.Info("[ENCODER_PROPS:{Stream}] Encoder reports: rate control {Mode}, mean {Mean} kbps, max {Max} kbps, GOP {Gop} frames, B-frames {B}",
                stream,
                Show(mode, v => Enum.IsDefined(typeof(AVEncCommonRateControlMode), v) ? ((AVEncCommonRateControlMode)v).ToString() : v.ToString()),
                Show(GetValue(codecApi, CodecApiGuids.AVEncCommonMeanBitRate), v => (v / 1000).ToString()),
                Show(GetValue(codecApi, CodecApiGuids.AVEncCommonMaxBitRate), v => (v / 1000).ToString()),
                Show(GetValue(codecApi, CodecApiGuids.AVEncMPVGOPSize), v => v.ToString()),
                Show(GetValue(codecApi, CodecApiGuids.AVEncMPVDefaultBPictureCount), v => v.ToString()));
        }

        private static uint? GetValue(ICodecAPI codecApi, Guid api)
        {
            try
            {
                codecApi.GetValue(ref api, out var value);
                // vt 0 (VT_EMPTY) means the encoder holds no value for that property.
                return value.vt == 0 ? null : value.ulVal;
            }
            catch
            {
                return null;
            }
        }

        // Asks the sink writer for a service on the stream's encoder: first with GUID_NULL as the
        // service GUID, then with MF_SINK_WRITER_CODECAPI.
        private static int GetEncoderService(nint imfSinkWriter, int streamIndex, Guid iid, out nint ppv)
        {
            // Primary: service GUID = GUID_NULL.
            var hr = MediaFoundationInterop.GetServiceForStream(imfSinkWriter, streamIndex, Guid.Empty, iid, out ppv);
            if (hr == 0 && ppv != IntPtr.Zero)
                return hr;
            // Fallback: service GUID = MF_SINK_WRITER_CODECAPI.
            return MediaFoundationInterop.GetServiceForStream(imfSinkWriter, streamIndex, MediaFoundationInterop.MF_SINK_WRITER_CODECAPI, iid, out ppv);
        }

        /// <summary>
        /// Retrieve the live encoder's ICodecAPI through IMFSinkWriter::GetServiceForStream.
        /// Returns null when the encoder doesn't expose it.
        /// </summary>
        public static ICodecAPI TryGetCodecApi(SharpDX.MediaFoundation.SinkWriter sinkWriter, int streamIndex)
        {
            // Query the sink writer's native pointer for IMFSinkWriter, then ask its encoder for ICodecAPI.
            try
            {
                // Marshal.QueryInterface adds a reference to the returned IMFSinkWriter, which is
                // released after use.
                var sinkWriterPointer = sinkWriter.NativePointer;
                var sinkWriterIid = new Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d");
                Marshal.QueryInterface(sinkWriterPointer, in sinkWriterIid, out var imfSinkWriter);
                if (imfSinkWriter == IntPtr.Zero)
                    return null;

                var codecApiIid = typeof(ICodecAPI).GUID;
                var hr = GetEncoderService(imfSinkWriter, streamIndex, codecApiIid, out var encoderCodecApi);
                // Released before the result is checked so both return paths drop the reference.
                Marshal.Release(imfSinkWriter);
                if (hr != 0 || encoderCodecApi == IntPtr.Zero)
                    return null;

                // The runtime callable wrapper holds its own reference, so the raw pointer is
                // released here.
                var codecApi = Marshal.GetObjectForIUnknown(encoderCodecApi) as ICodecAPI;
                Marshal.Release(encoderCodecApi);
                return codecApi;
            }
            catch (Exception ex)
            {
                Logger.Warning("[ENCODER_PROPS] ICodecAPI unavailable: {Message}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Ask the encoder to emit the next frame as a keyframe (ICodecAPI.AVEncVideoForceKeyFrame).
        /// Returns false if the encoder refuses.
        /// </summary>
        public static bool ForceKeyFrame(ICodecAPI codecApi)
        {
            try
            {
                var keyFrameGuid = CodecApiGuids.AVEncVideoForceKeyFrame;
                // The value 1 requests the keyframe; only a throw from SetValue counts as refusal.
                var variant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4, ulVal = 1 };
                codecApi.SetValue(ref keyFrameGuid, ref variant);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool SetRateControlMode(ICodecAPI codecApi, AVEncCommonRateControlMode mode)
        {
            try
            {
                var modeGuid = CodecApiGuids.AVEncCommonRateControlMode;
                var modeVariant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4 };
                modeVariant.ulVal = (uint)mode;
                codecApi.SetValue(ref modeGuid, ref modeVariant);
                Logger.Debug("[ENCODER_PROPS] Set rate control mode: {Mode}", mode);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[ENCODER_PROPS] Failed to set rate control mode {Mode}", mode);
                return false;
            }
        }

        private static bool SetMeanBitrate(ICodecAPI codecApi, int bitrate)
        {
            try
            {
                var avgGuid = CodecApiGuids.AVEncCommonMeanBitRate;
                var avgVariant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4 };
                // A negative bitrate would wrap to a huge unsigned value; callers must pass values
                // at or above zero.
                avgVariant.ulVal = (uint)bitrate;
                codecApi.SetValue(ref avgGuid, ref avgVariant);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[ENCODER_PROPS] Failed to set mean bitrate");
                return false;
            }
        }

        private static bool SetPeakBitrate(ICodecAPI codecApi, int bitrate)
        {
            try
            {
                var peakGuid = CodecApiGuids.AVEncCommonMaxBitRate;
                var peakVariant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4 };
                peakVariant.ulVal = (uint)bitrate;
                codecApi.SetValue(ref peakGuid, ref peakVariant);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[ENCODER_PROPS] Failed to set peak bitrate");
                return false;
            }
        }

        /// <summary>
        /// Failure is only logged, so the caller cannot tell whether the GOP size was applied.
        /// </summary>
        private static void SetGOPSize(ICodecAPI codecApi, int gopSizeFrames)
        {
            try
            {
                var gopGuid = CodecApiGuids.AVEncMPVGOPSize;
                var gopVariant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4 };
                gopVariant.ulVal = (uint)gopSizeFrames;
                codecApi.SetValue(ref gopGuid, ref gopVariant);
                Logger.Debug($"[ENCODER_PROPS] Set GOP size: {gopSizeFrames} frames");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ENCODER_PROPS] Failed to set GOP size");
            }
        }

        private static void SetBFrameCount(ICodecAPI codecApi, int bFrameCount)
        {
            try
            {
                var bFrameGuid = CodecApiGuids.AVEncMPVDefaultBPictureCount;
                var bFrameVariant = new PROPVARIANT { vt = (int)VarEnum.VT_UI4 };
                bFrameVariant.ulVal = (uint)bFrameCount;
                codecApi.SetValue(ref bFrameGuid, ref bFrameVariant);
                Logger.Debug($"[ENCODER_PROPS] Set B-frame count: {bFrameCount}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ENCODER_PROPS] Failed to set B-frame count");
            }
        }
    }
}
