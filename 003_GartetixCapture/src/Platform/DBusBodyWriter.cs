/*
 * Callback that writes a message body into a Tmds.DBus MessageWriter passed by ref.
 */
namespace Gartetix.Capture.Platform;

using Tmds.DBus.Protocol;

internal delegate void DBusBodyWriter(ref MessageWriter writer);
