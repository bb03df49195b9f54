/*
 * Registers, checks and removes a per-user custom URL protocol under
 * HKEY_CURRENT_USER\Software\Classes, so that links using the scheme launch this executable with
 * the link as its argument. RegisterURLScheme first resolves the current executable. It compares
 * that path with what GetRegisteredExecutablePath reads back from the open command, and rewrites
 * the keys only when they are missing or point elsewhere. It then reads the keys back and logs the
 * result. Every public method catches its own exceptions and reports failure through logging and,
 * for the queries, a false or null return.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using Gartetix.Utilities;

namespace Gartetix.Services.SystemIntegration
{
    /// <summary>
    /// URL Scheme Registration for Gartetix Windows deep linking
    /// </summary>
    public static class URLSchemeRegistration
    {
        /// <summary>
        /// URL Scheme to register for deep linking
        /// </summary>
        private const string URL_SCHEME = "gartetix-windows";
        
        /// <summary>
        /// URL Scheme protocol name
        /// </summary>
        private const string URL_PROTOCOL_NAME = "URL:Gartetix Windows Protocol";
        
        /// <summary>
        /// Registers the gartetix-windows:// URL scheme with Windows
        /// </summary>
        public static void RegisterURLScheme()
        {
            try
            {
                // Packaged installs get no registry entries from here; the method returns before
                // touching the registry.
                if (StorePackageHelper.IsPackaged)
                {
                    Logger.Info("[URL_SCHEME] Skipping registry protocol registration for packaged/MSIX install");
                    return;
                }

                Logger.Info("[URL_SCHEME] Attempting to register gartetix-windows:// URL scheme...");
                
                // Get the current executable path
                string executablePath = Process.GetCurrentProcess().MainModule?.FileName;
                
                if (string.IsNullOrEmpty(executablePath))
                {
                    Logger.Error("[URL_SCHEME] Could not determine executable path");
                    return;
                }
                
                Logger.Info("[URL_SCHEME] Current process path resolved for protocol registration");
                
                // Handle .dll fallback (when running via "dotnet run")
                if (executablePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    // Try to find the .exe in the same directory
                    var exePath = executablePath.Replace(".dll", ".exe");
                    if (File.Exists(exePath))
                    {
                        executablePath = exePath;
                        Logger.Info("[URL_SCHEME] Resolved .exe equivalent for protocol registration");
                    }
                    else
                    {
                        Logger.Warning("[URL_SCHEME] .exe not found, using .dll path (may not work for protocol activation)");
                    }
                }
                
                // Check for existing registration
                var existingPath = GetRegisteredExecutablePath();
                if (!string.IsNullOrEmpty(existingPath))
                {
                    Logger.Info("[URL_SCHEME] URL scheme already registered");
                    
                    // Check if it points to the current executable
                    if (existingPath.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Success("[URL_SCHEME] Registration is up to date");
                        return; // Already registered correctly
                    }
                    else
                    {
                        Logger.Warning("[URL_SCHEME] Registration points to a different executable, updating");
                        // Will be overwritten below
                    }
                }
                
                // Create registry entries
                using (var protocolKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{URL_SCHEME}"))
                {
                    if (protocolKey != null)
                    {
                        protocolKey.SetValue("", URL_PROTOCOL_NAME);
                        protocolKey.SetValue("URL Protocol", "");
                    }
                }
                
                // CreateSubKey opens the key if it already exists, so this overwrites an older
                // command rather than failing.
                using (var commandKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{URL_SCHEME}\shell\open\command"))
                {
                    if (commandKey != null)
                    {
                        // The value has the form "<exe>" "%1". Windows substitutes the full link
                        // for %1, and the quotes keep paths and links containing spaces as single
                        // arguments.
                        commandKey.SetValue("", $"\"{executablePath}\" \"%1\"");
                        Logger.Info("[URL_SCHEME] Command registered for current executable");
                    }
                }
                
                
                Logger.Success($"[URL_SCHEME] Successfully registered {URL_SCHEME}://");
                
                // Verify the registration
                var path = GetRegisteredExecutablePath();
                if (!string.IsNullOrEmpty(path))
                {
                    Logger.Success("[URL_SCHEME] Verified protocol registration");
                    if (path.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Success("[URL_SCHEME] Registration path matches current executable");
                    }
                    else
                    {
                        Logger.Warning("[URL_SCHEME] Registration path differs from current executable!");
                        Logger.Warning("[URL_SCHEME] Registered executable path differs from current executable");
                    }
                }
                else
                {
                    Logger.Warning("[URL_SCHEME] Could not verify registration");
                }
                
                // Check that the registered command value can be read back
                try
                {
                    using (var checkKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{URL_SCHEME}\shell\open\command"))
                    {
                        if (checkKey != null)
                        {
                            var registeredPath = checkKey.GetValue("")?.ToString();
                            Logger.Info("[URL_SCHEME] Registered command value is present");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[URL_SCHEME] Could not read registered command");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error(ex, "[URL_SCHEME] Access denied - unable to register URL scheme. Try running as administrator.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[URL_SCHEME] Failed to register URL scheme");
            }
        }
        
        /// <summary>
        /// Checks if the URL scheme is registered for Gartetix Windows
        /// </summary>
        /// <returns>True if registered, false otherwise</returns>
        public static bool IsURLSchemeRegistered()
        {
            try
            {
                using var gartetixKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{URL_SCHEME}");
                if (gartetixKey == null) return false;
                
                // Check if it has the URL Protocol marker
                return gartetixKey.GetValue("URL Protocol") != null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[URL_SCHEME] Error checking URL scheme registration");
                return false;
            }
        }
        
        /// <summary>
        /// Unregisters the URL scheme
        /// </summary>
        public static void UnregisterURLScheme()
        {
            try
            {
                // Nothing is deleted when the marker is absent, so a scheme key without it is left
                // in place.
                if (!IsURLSchemeRegistered())
                {
                    Logger.Info("[URL_SCHEME] URL scheme is not registered");
                    return;
                }
                
                Logger.Info("[URL_SCHEME] Unregistering gartetix-windows:// URL scheme...");
                
                // Remove the protocol handler
                Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{URL_SCHEME}", false);
                
                Logger.Success("[URL_SCHEME] Successfully unregistered gartetix-windows://");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[URL_SCHEME] Failed to unregister URL scheme");
            }
        }
        
        /// <summary>
        /// Gets the registered executable path for the URL scheme
        /// </summary>
        /// <returns>The executable path or null if not registered</returns>
        public static string GetRegisteredExecutablePath()
        {
            try
            {
                using var commandKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{URL_SCHEME}\shell\open\command");
                if (commandKey != null)
                {
                    var command = commandKey.GetValue("")?.ToString();
                    if (!string.IsNullOrEmpty(command))
                    {
                        // Extract executable path from command (remove quotes and arguments)
                        return command.Replace("\"", "").Replace(" %1", "").Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[URL_SCHEME] Error getting registered executable path");
            }
            
            // Null covers a missing key, an empty value and any read error.
            return null;
        }
    }
}
