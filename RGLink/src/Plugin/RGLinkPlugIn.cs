using System.Runtime.InteropServices;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RGLink.Plugin.Panels;

namespace RGLink.Plugin;

/// <summary>
/// Rhino plug-in entry point.
/// </summary>
[Guid("A9343D69-0414-4D68-94D5-77D1A2AD0610")]
public sealed class RGLinkPlugIn : PlugIn
{
  /// <summary>
  /// Gets the loaded Rhino plug-in instance used by settings and panel code.
  /// </summary>
  public static RGLinkPlugIn? Instance { get; private set; }

  /// <inheritdoc />
  public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

  /// <summary>
  /// Initializes RGLink and records the singleton used by Rhino panels and commands.
  /// </summary>
  public RGLinkPlugIn() => Instance = this;

  /// <summary>
  /// Registers the dockable Rhino panel and passive event lifecycle at Rhino startup.
  /// </summary>
  protected override LoadReturnCode OnLoad(ref string errorMessage)
  {
    try
    {
      // Register only lightweight panel metadata during load.
      Rhino.UI.Panels.RegisterPanel(this, typeof(RGLinkPanel), "RGLink", IconResources.PanelIcon());

      // Lifecycle starts after panel registration; if either throws, the catch disposes the
      // lifecycle so no half-started tracking remains.
      LinkService.Instance.Lifecycle.Start();
      RGLinkLog.Write($"RGLink 1.0.0 loaded. Rhino {RhinoApp.Version}.");
      return LoadReturnCode.Success;
    }
    catch (Exception exception)
    {
      RGLinkLog.Write("Plug-in startup failed.", exception);
      // Dispose runs even when Start was never reached, so it must tolerate an unstarted
      // lifecycle.
      LinkService.Instance.Lifecycle.Dispose();
      // The full exception text becomes the message Rhino shows in its load-failure dialog.
      errorMessage = exception.ToString();
      return LoadReturnCode.ErrorShowDialog;
    }
  }

  /// <summary>
  /// Logs shutdown and disposes the link lifecycle.
  /// </summary>
  protected override void OnShutdown()
  {
    RGLinkLog.Write("RGLink shutdown.");
    LinkService.Instance.Lifecycle.Dispose();
  }
}
