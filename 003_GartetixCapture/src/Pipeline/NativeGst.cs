/*
 * Wraps the GStreamer, GLib and GObject C calls that capture code needs for bus messages, object
 * properties, pad probes and device listing, reading native structs through fixed byte offsets for
 * 64-bit layouts. Initialize caches the meta API types that the cursor and frame probes look up,
 * so it has to run before those probes see any buffer. The four unmanaged probes share state with
 * managed code only through the user pointer, which points to a ValveState, CursorState or
 * FrameProbeState. The property helpers build GValue structs by hand. The string helpers copy
 * native UTF-8 into managed strings and then free the native memory.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// Direct P/Invoke declarations for the GStreamer, GLib and GObject calls used on the pad-probe hot
/// paths and for device enumeration. Parameters are plain pointers and value types.
/// </summary>
[SupportedOSPlatform("linux")]
internal static partial class NativeGst
{
    /// <summary>
    /// Each constant names the versioned shared object, which the loader resolves on Linux, as the
    /// SupportedOSPlatform attribute requires.
    /// </summary>
    private const string Gst = "libgstreamer-1.0.so.0";
    private const string GstVideo = "libgstvideo-1.0.so.0";
    private const string GLib = "libglib-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";

    [LibraryImport(Gst)]
    private static partial IntPtr gst_object_get_name(IntPtr obj);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_buffer_get_meta(IntPtr buffer, nuint api);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_mini_object_make_writable(IntPtr obj);

    [LibraryImport(Gst)]
    private static partial void gst_mini_object_unref(IntPtr obj);

    [LibraryImport(Gst)]
    public static partial ulong gst_clock_get_time(IntPtr clock);

    [LibraryImport(Gst)]
    public static partial IntPtr gst_event_new_eos();

    [LibraryImport(GstVideo)]
    private static partial nuint gst_video_region_of_interest_meta_api_get_type();

    [LibraryImport(GstVideo)]
    private static partial nuint gst_video_crop_meta_api_get_type();

    [LibraryImport(GLib)]
    private static partial IntPtr g_quark_to_string(uint quark);

    [LibraryImport(GLib)]
    public static partial void g_error_free(IntPtr error);

    [LibraryImport(GLib)]
    public static partial void g_free(IntPtr p);

    [LibraryImport(Gst)]
    public static partial void gst_object_unref(IntPtr gstObject);

    [LibraryImport(Gst)]
    public static partial IntPtr gst_device_monitor_new();

    [LibraryImport(Gst)]
    public static partial void gst_device_monitor_stop(IntPtr monitor);

    [LibraryImport(Gst)]
    public static partial IntPtr gst_device_monitor_get_devices(IntPtr monitor);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_device_get_display_name(IntPtr device);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_device_get_device_class(IntPtr device);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_device_get_properties(IntPtr device);

    [LibraryImport(Gst)]
    private static partial int gst_structure_n_fields(IntPtr structure);

    [LibraryImport(Gst)]
    private static partial IntPtr gst_structure_nth_field_name(IntPtr structure, uint index);

    [LibraryImport(Gst)]
    private static partial void gst_structure_free(IntPtr structure);

    [LibraryImport(Gst)]
    private static unsafe partial int gst_buffer_map(IntPtr buffer, MapInfo* info, int flags);

    [LibraryImport(Gst)]
    private static unsafe partial void gst_buffer_unmap(IntPtr buffer, MapInfo* info);

    [LibraryImport(GObject)]
    public static partial void g_object_unref(IntPtr obj);

    [LibraryImport(GObject)]
    private static unsafe partial void g_value_unset(GValue* value);

    [LibraryImport(GLib)]
    private static partial void g_list_free(IntPtr list);

    /// <summary>GType of G_TYPE_STRING (fundamental 16 &lt;&lt; 2).</summary>
    private const nuint GTypeString = (nuint)(16 << 2);

    /// <summary>GstPadProbeType flags.</summary>
    public const int ProbeTypeBuffer = 1 << 4;
    /// <summary>
    /// The value is 64. Initialize also uses it as the byte offset of the event type field, which
    /// follows the 64-byte GstMiniObject header.
    /// </summary>
    public const int ProbeTypeEventDownstream = 1 << 6;

    /// <summary>
    /// Each probe in this class returns ProbeOk, so buffers are adjusted or observed but never
    /// dropped.
    /// </summary>
    private const int ProbeOk = 1;   // GST_PAD_PROBE_OK
    private const int ProbeDrop = 0; // GST_PAD_PROBE_DROP

    private const int BusPass = 1;
    private const int MessageError = 2;

    /// <summary>GST_CLOCK_TIME_NONE.</summary>
    public const ulong ClockTimeNone = ulong.MaxValue;

    /// <summary>
    /// Holds the GType followed by two 8-byte data slots. Data0 carries an int for SetInt, or a
    /// char pointer for SetString and StringProperty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GValue
    {
        public nuint GType;
        public long Data0;
        public long Data1;
    }

    /// <summary>
    /// Keeps the GstMapInfo field order. The fixed arrays keep the struct blittable, so it can be
    /// passed by pointer to gst_buffer_map and gst_buffer_unmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MapInfo
    {
        public IntPtr Memory;
        public int Flags;
        public IntPtr Data;
        public nuint Size;
        public nuint MaxSize;
        public fixed long UserData[4];
        public fixed long Reserved[4];
    }

    /// <summary>GType of the region-of-interest meta API.</summary>
    private static nuint _roiApi;

    /// <summary>GType of the crop meta API.</summary>
    private static nuint _cropApi;

    /// <summary>GQuark of the "cursor" ROI type, cached from the first matching meta.</summary>
    private static uint _cursorQuark;

    /// <summary>GstEventType of an EOS event, read at Initialize.</summary>
    private static int _eventEos = -1;

    /// <summary>
    /// Must be called before the probes run. Until then _roiApi and _cropApi are zero, and the meta
    /// lookups are made with that value.
    /// </summary>
    public static void Initialize()
    {
        // Both getters register the meta API on first call.
        _roiApi = gst_video_region_of_interest_meta_api_get_type();
        _cropApi = gst_video_crop_meta_api_get_type();

        // The EOS event is created only so its type field can be read, and it is released at once.
        IntPtr eos = gst_event_new_eos();
        _eventEos = Marshal.ReadInt32(eos, ProbeTypeEventDownstream); // GstEventType
        gst_mini_object_unref(eos);
    }

    [LibraryImport(Gst)]
    public static partial void gst_message_parse_error(IntPtr msg, out IntPtr error, out IntPtr debug);

    [LibraryImport(Gst)]
    public static partial void gst_message_parse_warning(IntPtr msg, out IntPtr error, out IntPtr debug);

    [LibraryImport(Gst)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial bool gst_pad_push_event(IntPtr pad, IntPtr ev);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial void g_object_set_property(IntPtr obj, string name, GValue* value);

    /// <summary>
    /// 6 &lt;&lt; 2 = 24 is the fundamental GType for int. Data0 holds the value sign-extended to
    /// 64 bits.
    /// </summary>
    public static unsafe void SetInt(IntPtr obj, string name, int value)
    {
        GValue gv = new() { GType = (nuint)(6 << 2), Data0 = value }; // G_TYPE_INT
        g_object_set_property(obj, name, &gv);
    }

    /// <summary>Name of the message's source object, or null.</summary>
    public static unsafe string? MessageSourceName(IntPtr message)
    {
        // GstMessage layout: a 64-byte mini object, the type, a timestamp at 72, then the source
        // pointer at 80.
        IntPtr src = *(IntPtr*)((byte*)message + 80); // GstMessage.src
        if (src == IntPtr.Zero)
        {
            return null;
        }
        // gst_object_get_name returns a copy, and TakeString frees it after converting.
        return TakeString(gst_object_get_name(src));
    }

    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial IntPtr gst_plugin_load_file(string filename, IntPtr* error);

    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint gst_device_monitor_add_filter(IntPtr monitor, string classes, IntPtr caps);

    [LibraryImport(Gst)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial bool gst_device_monitor_start(IntPtr monitor);

    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr gst_structure_get_string(IntPtr structure, string field);

    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial bool gst_structure_get_boolean(IntPtr structure, string field, out int value);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr g_object_class_find_property(IntPtr klass, string name);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial void g_object_get_property(IntPtr obj, string name, GValue* value);

    /// <summary>Frees the parsed error and debug strings itself.</summary>
    public static (string Message, string DebugInfo) ParseErrorOrWarning(IntPtr message, bool error)
    {
        // Both parsers fill the same pair of out pointers, so one local Finish handles either kind
        // of message.
        if (error)
        {
            gst_message_parse_error(message, out var err, out var debugPtr);
            return Finish(err, debugPtr);
        }
        else
        {
            gst_message_parse_warning(message, out var err, out var debugPtr);
            return Finish(err, debugPtr);
        }

        (string, string) Finish(IntPtr err, IntPtr debugPtr)
        {
            // Both results default to empty strings, so callers never get null even when a pointer
            // is missing.
            string message = string.Empty;
            string debugInfo = string.Empty;
            if (err != IntPtr.Zero)
            {
                // GError: this layout is glib's stable ABI (domain u32, code i32, then the message pointer).
                message = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(err, 8)) ?? string.Empty;
                g_error_free(err);
            }
            if (debugPtr != IntPtr.Zero)
            {
                debugInfo = Marshal.PtrToStringUTF8(debugPtr) ?? string.Empty;
                g_free(debugPtr);
            }
            return (message, debugInfo);
        }
    }

    /// <summary>
    /// The new event goes straight into the push call and no reference is kept here. The result is
    /// the push call's boolean.
    /// </summary>
    public static bool PushEos(IntPtr pad) => gst_pad_push_event(pad, gst_event_new_eos());

    /// <summary>GST_PAD_PROBE_INFO_DATA: the data pointer of a GstPadProbeInfo.</summary>
    private static unsafe IntPtr ProbeData(IntPtr info) => Marshal.ReadIntPtr(info + ProbeTypeBuffer);

    /// <summary>
    /// Records the first PTS that passes and shifts each buffer's PTS and DTS back by the state's
    /// shift value, clamped at zero.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int ValveProbe(IntPtr pad, IntPtr info, IntPtr user)
    {
        // user must point to a ValveState that stays at a fixed address for as long as the probe
        // is installed.
        ValveState* state = (ValveState*)user;
        // The data slot is 16 bytes into GstPadProbeInfo. It is kept as a pointer so that a
        // replacement buffer from make_writable can be written back into the probe info.
        IntPtr* infoData = (IntPtr*)(info + ProbeTypeBuffer);
        IntPtr buffer = *infoData;
        // The PTS lies at byte 72 of GstBuffer, after the 64-byte mini object and the pool
        // pointer. The DTS follows at 80.
        ulong ptsSlot = (ulong)(*(long*)(buffer + 9 * sizeof(long)));

        // The compare-exchange only succeeds while FirstPtsNs is still -1, so the first valid PTS
        // wins even if two streaming threads race. Buffers without a PTS are not recorded.
        if (Volatile.Read(ref state->FirstPtsNs) < 0 && ptsSlot != ClockTimeNone)
        {
            Interlocked.CompareExchange(ref state->FirstPtsNs, (long)ptsSlot, -1);
        }

        // With no shift the buffer passes untouched, which avoids a make_writable copy.
        ulong shift = (ulong)Volatile.Read(ref state->ShiftNs);
        if (shift == 0)
        {
            return ProbeOk;
        }

        // Copies the buffer if anything else holds a ref to it.
        buffer = gst_mini_object_make_writable(buffer);
        *infoData = buffer;
        // These pointers refer to the writable buffer that was stored back into the probe info, so
        // the shifted stamps travel downstream.
        ulong* pts = (ulong*)(buffer + 9 * sizeof(long));
        ulong* dts = (ulong*)(buffer + 10 * sizeof(long));
        // With a 2 s shift, a PTS of 5 s becomes 3 s and a PTS of 1.5 s clamps to 0. Stamps equal
        // to ClockTimeNone are left unchanged.
        if (*pts != ClockTimeNone)
        {
            *pts = *pts > shift ? *pts - shift : 0;
        }
        if (*dts != ClockTimeNone)
        {
            *dts = *dts > shift ? *dts - shift : 0;
        }
        return ProbeOk;
    }

    /// <summary>
    /// Reads the cursor position from a buffer's region-of-interest meta of type "cursor", relative
    /// to the state's origin, and records the buffer's PTS.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int CursorSourceProbe(IntPtr pad, IntPtr info, IntPtr user)
    {
        // user must point to a CursorState shared with CursorOverlayProbe, which reads the X, Y
        // and PtsNs values this probe writes.
        CursorState* state = (CursorState*)user;
        IntPtr buffer = ProbeData(info);

        // GstVideoRegionOfInterestMeta: the 16-byte GstMeta header, then the roi_type GQuark;
        // x and y sit at 28 and 32.
        IntPtr meta = gst_buffer_get_meta(buffer, _roiApi);
        // Buffers without region-of-interest meta leave the recorded position unchanged.
        if (meta == IntPtr.Zero)
        {
            return ProbeOk;
        }
        byte* m = (byte*)meta;
        // The roi_type GQuark sits right after the 16-byte GstMeta header.
        uint metaType = *(uint*)(m + 16);
        // The first meta whose quark names "cursor" fixes _cursorQuark for the whole process.
        // After that, each check is a plain integer compare instead of a string lookup. Until
        // then, each non-cursor meta pays for a string lookup.
        if (_cursorQuark == 0)
        {
            if (Marshal.PtrToStringUTF8(g_quark_to_string(metaType)) != "cursor")
            {
                return ProbeOk;
            }
            _cursorQuark = metaType;
        }
        else if (metaType != _cursorQuark)
        {
            return ProbeOk;
        }
        // X and Y are relative to the origin and can go negative. For example, x = 1500 with
        // OriginX = 1920 gives -420, which CursorOverlayProbe treats as no position.
        state->X = (int)*(uint*)(m + 28) - state->OriginX;
        state->Y = (int)*(uint*)(m + 32) - state->OriginY;
        // PtsNs is published with a release write after X and Y are stored. Metas counts each
        // cursor meta that was accepted.
        Volatile.Write(ref state->PtsNs, *(long*)((byte*)buffer + 9 * sizeof(long)));
        state->Metas++;
        return ProbeOk;
    }

    /// <summary>
    /// Moves the overlay to the scaled cursor position recorded by the source probe, or off-screen
    /// when there is no current position.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int CursorOverlayProbe(IntPtr pad, IntPtr info, IntPtr user)
    {
        CursorState* state = (CursorState*)user;
        // With no overlay element there is nothing to move, so frames pass unchanged.
        if (state->Overlay == 0)
        {
            return ProbeOk;
        }
        // The position counts as quiet when PtsNs is negative or either coordinate is negative,
        // and the overlay is then parked at 100000 on both axes. Otherwise the offsets are scaled
        // and truncated: X = 640 with Scale 0.5 gives offset-x 320.
        bool quiet = Volatile.Read(ref state->PtsNs) < 0 || state->X < 0 || state->Y < 0;
        // Off-screen sentinel instead of negative offsets.
        SetInt(state->Overlay, "offset-x", quiet ? 100_000 : (int)(state->X * state->Scale));
        SetInt(state->Overlay, "offset-y", quiet ? 100_000 : (int)(state->Y * state->Scale));
        // Drawn counts only the frames where the overlay was placed at a real position.
        if (!quiet)
        {
            state->Drawn++;
        }
        return ProbeOk;
    }

    /// <summary>
    /// Notes the negotiated crop from a buffer's crop meta when present and counts every frame.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int FrameProbe(IntPtr pad, IntPtr info, IntPtr user)
    {
        // user must point to a FrameProbeState that outlives the probe.
        FrameProbeState* state = (FrameProbeState*)user;
        IntPtr meta = gst_buffer_get_meta(ProbeData(info), _cropApi);
        if (meta != IntPtr.Zero)
        {
            // The crop fields are overwritten on each frame that carries the meta, so they reflect
            // the latest crop. HasCrop stays 1 once set.
            byte* m = (byte*)meta; // GstVideoCropMeta: 16-byte GstMeta, then x/y/width/height u32
            state->X = (int)*(uint*)(m + 4 * sizeof(int));
            state->Y = (int)*(uint*)(m + 5 * sizeof(int));
            state->Width = (int)*(uint*)(m + 6 * sizeof(int));
            state->Height = (int)*(uint*)(m + 7 * sizeof(int));
            state->HasCrop = 1;
        }
        // The frame count is atomic and covers each buffer, with or without crop meta.
        Interlocked.Increment(ref state->Frames);
        return ProbeOk;
    }

    /// <summary>Lists the monitor's devices with their class, display name, string and boolean properties, and "internal-name" property.</summary>
    public static unsafe IReadOnlyList<(string Class, string DisplayName, Dictionary<string, string> Properties, string InternalName)> ReadDevices(IntPtr monitor)
    {
        List<(string, string, Dictionary<string, string>, string)> devices = [];
        IntPtr list = gst_device_monitor_get_devices(monitor);
        // The GList node stores the device at offset 0 and the next pointer at offset 8. The loop
        // ends at a null next pointer or at a null list.
        for (IntPtr node = list; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node, 8))
        {
            IntPtr device = Marshal.ReadIntPtr(node);
            if (device == IntPtr.Zero)
            {
                continue;
            }
            try
            {
                string displayName = TakeString(gst_device_get_display_name(device)) ?? string.Empty;
                string deviceClass = TakeString(gst_device_get_device_class(device)) ?? string.Empty;
                Dictionary<string, string> properties = new(StringComparer.Ordinal);
                // String fields are stored as text and boolean fields as "true" or "false". Fields
                // of any other type are skipped, and a string lookup wins over a boolean one for
                // the same field.
                IntPtr structure = gst_device_get_properties(device);
                if (structure != IntPtr.Zero)
                {
                    for (int i = 0, n = gst_structure_n_fields(structure); i < n; i++)
                    {
                        string? name = Marshal.PtrToStringUTF8(gst_structure_nth_field_name(structure, (uint)i));
                        if (name == null)
                        {
                            continue;
                        }
                        IntPtr strPtr = gst_structure_get_string(structure, name);
                        if (strPtr != IntPtr.Zero)
                        {
                            properties[name] = Marshal.PtrToStringUTF8(strPtr) ?? string.Empty;
                            continue;
                        }
                        if (gst_structure_get_boolean(structure, name, out int b))
                        {
                            properties[name] = b != 0 ? "true" : "false";
                        }
                    }
                    // The properties structure is freed only after all field names and values have
                    // been copied into the dictionary.
                    gst_structure_free(structure);
                }
                // The tuple order is class, display name, properties, internal name.
                // StringProperty gives null when the device has no string property called
                // "internal-name".
                devices.Add((deviceClass, displayName, properties, StringProperty(device, "internal-name")!));
            }
            finally
            {
                // gst_device_monitor_get_devices refs each GstDevice; caller frees.
                g_object_unref(device);
            }
        }
        // The list nodes are freed after the loop. The devices themselves were released one by one
        // in the finally block.
        if (list != IntPtr.Zero)
        {
            g_list_free(list);
        }
        return devices;
    }

    private static unsafe string? StringProperty(IntPtr obj, string name)
    {
        // The first pointer of a GObject is its class, which is what g_object_class_find_property
        // expects. The value_type of GParamSpec sits at 3 pointers, or 24 bytes, so non-string
        // properties are rejected before any GValue is filled.
        IntPtr pspec = g_object_class_find_property(Marshal.ReadIntPtr(obj), name);
        if (pspec == IntPtr.Zero || (nuint)Marshal.ReadIntPtr(pspec, 3 * sizeof(nint)) != GTypeString)
        {
            return null;
        }
        // The GValue starts with the string GType and a zero data slot, as g_object_get_property
        // requires for an initialised value.
        GValue value = new() { GType = GTypeString };
        g_object_get_property(obj, name, &value);
        // The text is copied into a managed string before g_value_unset releases the native string
        // owned by the GValue.
        string? result = value.Data0 == 0 ? null : Marshal.PtrToStringUTF8((IntPtr)value.Data0);
        g_value_unset(&value);
        return result;
    }

    private static string? TakeString(IntPtr p)
    {
        // A null pointer maps to null without calling g_free.
        if (p == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUTF8(p);
        }
        finally
        {
            // The finally block frees the native string even if conversion throws, so each pointer
            // passed in is released exactly once.
            g_free(p);
        }
    }

    public static unsafe void SetString(IntPtr obj, string name, string value)
    {
        // The UTF-8 buffer is allocated from CoTaskMem and freed after the call returns. The
        // GValue borrows it only for the duration of g_object_set_property and is never unset.
        IntPtr p = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            GValue gv = new() { GType = GTypeString, Data0 = p };
            g_object_set_property(obj, name, &gv);
        }
        finally
        {
            Marshal.FreeCoTaskMem(p);
        }
    }
}
