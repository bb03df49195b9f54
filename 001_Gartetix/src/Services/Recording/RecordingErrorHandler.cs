using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Gartetix.UI.DesignSystem;
using Gartetix.Utilities;
using Gartetix.Windows.Core.Exceptions;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Views.Recording;
using Gartetix.Views.Workspace;
using Gartetix.Views.WindowManagers;
using Gartetix.Localization;

namespace Gartetix.Services.Recording
{
   /// <summary>
   /// Central error handler for recording errors - displays user-friendly error messages
   /// </summary>
   public class RecordingErrorHandler
   {
      private static RecordingErrorHandler _instance;
      private static readonly object _lock = new object();

      public static RecordingErrorHandler Instance
      {
         get
         {
            if (_instance == null)
            {
               lock (_lock)
               {
                  if (_instance == null)
                  {
                     _instance = new RecordingErrorHandler();
                  }
               }
            }
            return _instance;
         }
      }

      private RecordingErrorHandler() { }

      /// <summary>
      /// Shows a user-friendly error message for recording errors
      /// </summary>
      /// <param name="error">The exception that occurred</param>
      /// <param name="file">Where the error originated</param>
      /// <param name="line">Line number</param>
      public async Task ShowErrorAsync(Exception error, string file = "", int line = 0)
      {
         // Checked first: when no one is signed in, every error shows the sign-in prompt.
         if (IsAuthenticationProblem(error))
         {
            // Without a signed-in user the sign-in prompt is shown instead of an error.
            Logger.Warning($"[ERROR_HANDLER] Authentication required at {Path.GetFileName(file)}:{line} - showing sign-in prompt");
            System.Windows.Threading.Dispatcher ui = Application.Current?.Dispatcher;
            if (ui != null)
            {
               await ui.InvokeAsync(() =>
               {
                  try
                  {
                     // The prompt is the answer: the countdown closes rather than show a second failure.
                     CountdownController.Shared.Close();
                     App.CloseLauncher();
                     SignInPromptWindowManager.Instance.Show();
                  }
                  catch (System.Exception ex)
                  {
                     Logger.Error(ex, "[ERROR_HANDLER] Error showing sign-in prompt");
                  }
               });
            }
            return;
         }

         // A refusal from the workspace gets its own prompt rather than the error toast.
         ApiForbiddenException? forbidden = ApiForbiddenException.Find(error);
         if (forbidden != null)
         {
            // The workspace refused the request: the access prompt is shown instead of an error.
            Logger.Warning($"[ERROR_HANDLER] Workspace refused the request at {Path.GetFileName(file)}:{line} - {forbidden.ErrorCode ?? forbidden.Reason ?? "forbidden"}");
            System.Windows.Threading.Dispatcher ui = Application.Current?.Dispatcher;
            if (ui != null)
            {
               await ui.InvokeAsync(() =>
               {
                  try
                  {
                     // The prompt is the answer: the countdown closes rather than show a second failure.
                     CountdownController.Shared.Close();
                     App.CloseLauncher();
                     WorkspaceAccessDeniedPrompt.Show(forbidden);
                  }
                  catch (System.Exception ex)
                  {
                     Logger.Error(ex, "[ERROR_HANDLER] Error showing workspace access prompt");
                  }
               });
            }
            return;
         }

         RecordingManagerError recordingError;
         string userMessage;

         // Check if it's already a RecordingManagerError
         if (error is RecordingManagerError rme)
         {
            recordingError = rme;
            userMessage = S.Recording_Error_CouldNotStart(rme.Message);
         }
         // Check for specific exception types
         else if (error is UnauthorizedAccessException)
         {
            recordingError = RecordingManagerError.PermissionDenied("Screen recording or audio");
            userMessage = S.Toast_CantCapture;
         }
         else if (error is HttpRequestException httpEx)
         {
            string serverMessage = httpEx.Message;
            Logger.Error($"[ERROR_HANDLER] API error at {Path.GetFileName(file)}:{line} - {serverMessage}");

            recordingError = RecordingManagerError.InitializationFailed(serverMessage);
            userMessage = string.IsNullOrWhiteSpace(serverMessage) ? S.Common_SomethingWrong : serverMessage;
         }
         // General error handling
         else
         {
            string cleanMessage = ExtractCleanErrorMessage(error.Message);
            Logger.Error($"[ERROR_HANDLER] Error at {Path.GetFileName(file)}:{line} - {cleanMessage}");

            recordingError = RecordingManagerError.InitializationFailed(cleanMessage);
            userMessage = S.Recording_Error_CouldNotStart(cleanMessage);
         }

         Logger.Error($"[ERROR_HANDLER] {recordingError.Message} at {Path.GetFileName(file)}:{line}");

         // Show the failure in the countdown when it can take it
         System.Windows.Threading.Dispatcher dispatcher = Application.Current?.Dispatcher;
         if (dispatcher != null)
         {
            // The async lambda makes InvokeAsync finish at its first await, so the dialog may
            // still be showing when ShowErrorAsync returns.
            await dispatcher.InvokeAsync(async () =>
            {
               try
               {
                  App.CloseLauncher();

                  // Handle permission errors FIRST - before any window operations
                  if (recordingError.ShouldShowPermissionWindow)
                  {
                     Logger.Info("[ERROR_HANDLER] Permission error detected - showing permissions welcome window");
                     PermissionsWelcomeWindowManager.Instance.Show();
                  }

                  // Permission errors skip the countdown and fall through to the dialog too.
                  if (!recordingError.ShouldShowPermissionWindow)
                  {
                     bool shownInCountdown = CountdownController.Shared.TryShowFailure(
                         userMessage,
                         $"Error: {recordingError.Message}\nCategory: {recordingError.Category}\nRecovery: {recordingError.RecoverySuggestion}");
                     // When the countdown shows the failure, no toast is added.
                     if (shownInCountdown) return;
                  }

                  // Falls through when countdown hasn't started yet (early error)
                  await ShowErrorDialogAsync(S.Countdown_Failed_Title, userMessage, recordingError);
               }
               catch (System.Exception ex)
               {
                  Logger.Error(ex, "[ERROR_HANDLER] Error showing error dialog");
               }
            });
         }
      }

      /// <summary>
      /// True when a start failed because there is no signed-in user:
      /// the backend says so, or no account is signed in at all.
      /// </summary>
      private static bool IsAuthenticationProblem(System.Exception error)
      {
         if (error is AuthenticationRequiredException || error.InnerException is AuthenticationRequiredException)
         {
            return true;
         }

         try
         {
            // If the auth service itself fails, the error is treated as not about sign-in.
            return !AuthService.Instance.IsSignedIn;
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Fallback dialog for errors that occur before recording window is visible
      /// </summary>
      private async Task ShowErrorDialogAsync(string title, string message, RecordingManagerError error)
      {
         string details = $"Error: {error.Message}\r\n" +
                         $"Category: {error.Category}\r\n" +
                         $"Recovery: {error.RecoverySuggestion}\r\n\r\n" +
                         "If this issue persists, please contact support with these details.";

         string copyText = S.Common_CopyDetails;
            DsToasts.Show(title, message, BannerKind.Error, copyText, () =>
            {
               try
               {
                  Clipboard.SetText(details);
                  DsToasts.Show(S.Upload_A11y_DetailsCopied, null, BannerKind.Info);
               }
               catch (Exception ex)
               {
                  Logger.Error(ex, "[ERROR_HANDLER] Failed to copy to clipboard");
               }
            });

         await Task.CompletedTask;
      }

      /// <summary>
      /// Extracts a clean, user-friendly error message from potentially verbose error messages
      /// </summary>
      private string ExtractCleanErrorMessage(string message)
      {
         if (string.IsNullOrEmpty(message))
            return "An unknown error occurred";

         // Try to extract "message" from JSON response
         if (message.TrimStart().StartsWith("{") && message.Contains("\"message\""))
         {
            try
            {
               using JsonDocument doc = JsonDocument.Parse(message);
               if (doc.RootElement.TryGetProperty("message", out JsonElement messageElement))
               {
                  string? extractedMessage = messageElement.GetString();
                  if (!string.IsNullOrEmpty(extractedMessage))
                     return extractedMessage;
               }
            }
            catch
            {
               // If JSON parsing fails, continue with original message
            }
         }

         // Remove common technical prefixes
         if (message.StartsWith("API request failed:"))
         {
            // Example: "API request failed: timeout" becomes "timeout".
            string[] parts = message.Split(new string[] { "API request failed:" }, StringSplitOptions.None);
            if (parts.Length > 1)
            {
               message = parts[1].Trim();
            }
         }

         // Return original message if no cleaning needed
         return message;
      }
   }
}
