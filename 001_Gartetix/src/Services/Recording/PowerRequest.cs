/*
 * Holds a Windows power request that keeps the system, and optionally the display, from sleeping
 * while the object lives. Acquire creates the request with a reason string, sets the
 * system-required type and, if asked, the display-required type. It returns null instead of
 * throwing when any step fails. Dispose clears the same types and closes the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording
{
   /// <summary>
   /// Keeps the machine, and optionally the display, awake while it is held.
   /// </summary>
   public sealed class PowerRequest: IDisposable
   {
      /// <summary>
      /// Request types and context values in the form the kernel32 power request functions take
      /// them.
      /// </summary>
      private const int PowerRequestDisplayRequired = 0;
      private const int PowerRequestSystemRequired = 1;
      private const uint PowerRequestContextVersion = 0;
      private const uint PowerRequestContextSimpleString = 0x1;

      private IntPtr _handle;
      /// <summary>
      /// Records whether the display type was set, so Dispose clears only what Acquire set.
      /// </summary>
      private readonly bool _display;

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct REASON_CONTEXT
      {
         public uint Version;
         public uint Flags;
         /// <summary>
         /// Marshalled as a pointer to a UTF-16 string, which matches the simple-string flag in
         /// Flags.
         /// </summary>
         [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
      }

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool PowerSetRequest(IntPtr powerRequest, int requestType);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool PowerClearRequest(IntPtr powerRequest, int requestType);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool CloseHandle(IntPtr handle);

      private PowerRequest(IntPtr handle, bool display)
      {
         _handle = handle;
         _display = display;
      }

      public static PowerRequest? Acquire(string reason, bool keepDisplayOn)
      {
         try
         {
            REASON_CONTEXT context = new REASON_CONTEXT
            {
               Version = PowerRequestContextVersion,
               Flags = PowerRequestContextSimpleString,
               SimpleReasonString = reason
            };

            IntPtr handle = PowerCreateRequest(ref context);
            // Both a zero handle and the all-ones handle value count as failure, and the last
            // Win32 error is logged.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
               Logger.Warning("[POWER] PowerCreateRequest failed ({Error})", Marshal.GetLastWin32Error());
               return null;
            }

            PowerSetRequest(handle, PowerRequestSystemRequired);
            if (keepDisplayOn)
            {
               PowerSetRequest(handle, PowerRequestDisplayRequired);
            }

            return new PowerRequest(handle, keepDisplayOn);
         }
         catch (Exception ex)
         {
            Logger.Warning("[POWER] Could not keep the PC awake: {Message}", ex.Message);
            return null;
         }
      }

      public void Dispose()
      {
         // Swapping in zero means a second or concurrent Dispose sees zero and returns, so
         // clearing and closing happen once.
         IntPtr handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
         if (handle == IntPtr.Zero)
         {
            return;
         }

         try
         {
            PowerClearRequest(handle, PowerRequestSystemRequired);
            if (_display)
            {
               PowerClearRequest(handle, PowerRequestDisplayRequired);
            }
         }
         finally
         {
            // Runs even if clearing throws, so the handle is still closed.
            CloseHandle(handle);
         }
      }
   }
}
