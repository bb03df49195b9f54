using System.Runtime.InteropServices;

namespace Gartetix.Services.WindowManagement;

/// <summary>
/// Redimensiona una ventana de TERCERO con coordenadas LOGICAS de onboarding
/// (960 x 720), exactamente igual que ventana.resize de la extension web: la
/// div.alineada queda 100% x 720, el iframe mide 960 y VBC carga en su layout
/// desktop (ancho >= 780) sin forzarlo. Esto NO aplica a Gartetix (su ventana
/// persistente lleva otro ancho propio).
///
/// Tamano del AREA CLIENTE en DIP (escala del monitor); el borde y la barra de
/// titulo se calculan midiendo, no se asumen. Valida que el area cliente quede
/// dentro de la tolerancia: si WhatsApp no aplica el tamano (hay maximos
/// dependientes del contenido en maquinas chicas), el caller habilita el
/// respaldo por Job.
/// </summary>
public static class WindowResizer
{
    /// <summary>
    /// Absorbs rounding and small adjustments made by the target app.
    /// </summary>
    private const int TolerancePx = 4;

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int SW_SHOWNOACTIVATE = 4;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    /// <summary>Devuelve true si el area cliente quedo dentro de la tolerancia.</summary>
    public static async Task<bool> ResizeClientAsync(nint hwnd, int widthDip, int heightDip)
    {
        try
        {
            // A minimized or maximized window would not take the size, so it is restored first
            // without activating it.
            if (IsIconic(hwnd) || IsZoomed(hwnd))
            {
                ShowWindow(hwnd, SW_SHOWNOACTIVATE); // sale de minimizado/maximizado
                await Task.Delay(100);
            }

            if (!GetWindowRect(hwnd, out var wr) || !GetClientRect(hwnd, out var before))
                return false;

            var monitor = Gartetix.UI.DesignSystem.HudScreens.MonitorFromWindowHandle(hwnd);
            var scale = Gartetix.UI.DesignSystem.HudScreens.Scale(monitor);
            var work = Gartetix.UI.DesignSystem.HudScreens.WorkArea(monitor);

            // Chrome is measured from the live window rather than assumed. Example: a 976x759
            // window with a 960x720 client gives chromeW 16 and chromeH 39.
            var chromeW = (wr.Right - wr.Left) - (before.Right - before.Left);
            var chromeH = (wr.Bottom - wr.Top) - (before.Bottom - before.Top);
            // DIP to physical pixels at the monitor scale. At 1.5, 960x720 DIP becomes 1440x1080
            // client, so w is 1456 with 16 px of chrome.
            var w = (int)Math.Round(widthDip * scale) + chromeW;
            var h = (int)Math.Round(heightDip * scale) + chromeH;

            // mantener dentro del area de trabajo, sin pisar la taskbar
            var x = Math.Max(work.Left, Math.Min(wr.Left, work.Right - w));
            // Max is applied last, so a window larger than the work area stays pinned at its
            // top-left edge and spills past the bottom and right instead.
            var y = Math.Max(work.Top, Math.Min(wr.Top, work.Bottom - h));

            if (!SetWindowPos(hwnd, nint.Zero, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE))
                return false;

            // The target app applies the size asynchronously. Reading the client area right away
            // could still return the old size.
            await Task.Delay(150);
            if (!GetClientRect(hwnd, out var after)) return false;

            // Compares only the client area against the target, so a chrome change after the move
            // does not count. A window that refuses the size by more than 4 px on either axis
            // returns false, and the caller falls back.
            var ok = Math.Abs((after.Right - after.Left) - (w - chromeW)) <= TolerancePx &&
                     Math.Abs((after.Bottom - after.Top) - (h - chromeH)) <= TolerancePx;
            if (!ok)
            {
                Utilities.Logger.Info(
                    "[WINDOW_RESIZE] The window kept {W}x{H} instead of {TW}x{TH} px",
                    after.Right - after.Left, after.Bottom - after.Top, w - chromeW, h - chromeH);
            }
            return ok;
        }
        catch (Exception ex)
        {
            Utilities.Logger.Warning("[WINDOW_RESIZE] Resize failed: {Error}", ex.Message);
            return false;
        }
    }

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
