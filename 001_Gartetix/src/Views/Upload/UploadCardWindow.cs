/*
 * Hosts an UploadCardView for the given model in a HUD window that can take focus, stays at the
 * top edge and can't be dragged by its background.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using Gartetix.UI.DesignSystem;

namespace Gartetix.Views.Upload;

public sealed class UploadCardWindow : HudWindow
{
    public UploadCardWindow(UploadCardModel model)
    {
        View = new UploadCardView(model);
        CanActivate = true;
        IsMovableByBackground = false;
        KeepEdge = HudEdge.Top;
        HudContent = View;
        Title = model.Title;
        AutomationProperties.SetName(this, model.Title);
        // Only changes to Title matter here, and both the window caption and the screen-reader
        // name follow them.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(UploadCardModel.Title))
            {
                return;
            }
            Title = model.Title;
            AutomationProperties.SetName(this, model.Title);
        };
    }

    public UploadCardView View { get; }
}
