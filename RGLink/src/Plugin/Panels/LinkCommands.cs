/*
 * Two command names, RGLinkPanel and RGLink, both open the dockable RGLinkPanel and always report
 * Success.
 */
namespace RGLink.Plugin.Panels;

using Rhino;
using Rhino.Commands;
using Rhino.UI;

/// <summary>Opens the dockable RGLink panel.</summary>
public sealed class RGLinkPanelCommand : Command
{
    public override string EnglishName => "RGLinkPanel";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // The panel is named by its class GUID, so no panel instance is needed to open it.
        Panels.OpenPanel(typeof(RGLinkPanel).GUID);
        return Result.Success;
    }
}

/// <summary>Convenience command that opens the RGLink panel.</summary>
public sealed class RGLinkCommand : Command
{
    public override string EnglishName => "RGLink";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        Panels.OpenPanel(typeof(RGLinkPanel).GUID);
        return Result.Success;
    }
}
