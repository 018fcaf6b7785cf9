/*
 * Registers Rhino commands that each hand their work to the shared LinkService singleton and turn
 * its bool or count result into a Rhino Result. Commands that act on one endpoint first call
 * EndpointPrompt.Select, which lists the endpoints stored in the document's embedded project
 * record and asks for a number starting at 1. A null answer cancels the command before the service
 * is called. Three pairs of names run identical bodies: RGLinkPair and RGLinkAdd, RGLinkOpenAll
 * and RGLinkOpenPair, and RGLinkInfo and RGLinkPairInfo.
 */
namespace RGLink.Plugin.Commands;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RGLink.Core;

/// <summary>Links the active Rhino model with the active Grasshopper definition.</summary>
public sealed class RGLinkPairCommand : Command
{
    public override string EnglishName => "RGLinkPair";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // A false result from the service maps to Cancel; the document argument is not passed to
        // the service.
        if (!LinkService.Instance.AddEndpointsActiveRhino()) return Result.Cancel;
        return Result.Success;
    }
}

/// <summary>Adds the active Rhino model and active Grasshopper definition as an endpoint.</summary>
public sealed class RGLinkAddCommand : Command
{
    public override string EnglishName => "RGLinkAdd";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // Same body as RGLinkPair, so both command names behave alike.
        if (!LinkService.Instance.AddEndpointsActiveRhino()) return Result.Cancel;
        return Result.Success;
    }
}

/// <summary>Lets the user relink one existing link endpoint.</summary>
public sealed class RGLinkRelinkCommand : Command
{
    public override string EnglishName => "RGLinkRelink";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // Select returns null when the document has no endpoints or the prompt is not answered
        // with a number.
        Guid? endpointId = EndpointPrompt.Select(document, "Relink which Grasshopper definition?");
        if (endpointId is null) return Result.Cancel;
        // Only the endpoint id reaches the service; the command's document is not passed.
        return LinkService.Instance.RelinkEndpointActiveRhino(endpointId.Value) ? Result.Success : Result.Cancel;
    }
}

/// <summary>Removes one endpoint from an existing link.</summary>
public sealed class RGLinkRemoveCommand : Command
{
    public override string EnglishName => "RGLinkRemove";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        Guid? endpointId = EndpointPrompt.Select(document, "Remove which Grasshopper definition?");
        if (endpointId is null) return Result.Cancel;
        // Unlike relinking, removal passes the document along with the chosen id.
        return LinkService.Instance.RemoveEndpoint(document, endpointId.Value) ? Result.Success : Result.Cancel;
    }
}

/// <summary>Removes the link records of this Rhino document.</summary>
public sealed class RGLinkUnpairCommand : Command
{
    public override string EnglishName => "RGLinkUnpair";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // Acts on the whole document in one call, with no endpoint prompt.
        return LinkService.Instance.RemoveAll(document) ? Result.Success : Result.Cancel;
    }
}

/// <summary>Opens one endpoint from the selected RGLink.</summary>
public sealed class RGLinkOpenCommand : Command
{
    public override string EnglishName => "RGLinkOpen";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        Guid? endpointId = EndpointPrompt.Select(document, "Open which Grasshopper definition?");
        if (endpointId is null) return Result.Cancel;

        // The id comes from the document's stored list, and the document goes with it to the
        // service.
        return LinkService.Instance.OpenEndpoint(document, endpointId.Value) ? Result.Success : Result.Cancel;
    }
}

/// <summary>Opens all endpoints in the selected RGLink.</summary>
public sealed class RGLinkOpenAllCommand : Command
{
    public override string EnglishName => "RGLinkOpenAll";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // OpenAll returns a count, so zero opened endpoints gives Nothing rather than Cancel.
        return LinkService.Instance.OpenAll(document) > 0 ? Result.Success : Result.Nothing;
    }
}

/// <summary>Alias of RGLinkOpenAll.</summary>
public sealed class RGLinkOpenPairCommand : Command
{
    public override string EnglishName => "RGLinkOpenPair";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // Same call and result mapping as RGLinkOpenAll.
        return LinkService.Instance.OpenAll(document) > 0 ? Result.Success : Result.Nothing;
    }
}

/// <summary>Prints information about the current link.</summary>
public sealed class RGLinkInfoCommand : Command
{
    public override string EnglishName => "RGLinkInfo";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // A null PairInfo means no link, so the fallback text is printed and the command still
        // reports Success.
        RhinoApp.WriteLine(LinkService.Instance.PairInfo() ?? "RGLink: Not Linked");
        return Result.Success;
    }
}

/// <summary>Prints information about the current link.</summary>
public sealed class RGLinkPairInfoCommand : Command
{
    public override string EnglishName => "RGLinkPairInfo";

    protected override Result RunCommand(RhinoDoc document, RunMode mode)
    {
        // Same body as RGLinkInfo.
        RhinoApp.WriteLine(LinkService.Instance.PairInfo() ?? "RGLink: Not Linked");
        return Result.Success;
    }
}

/// <summary>
/// Shared by the relink, remove and open commands to pick one endpoint by its position in the
/// document's stored list.
/// </summary>
internal static class EndpointPrompt
{
    internal static Guid? Select(RhinoDoc document, string prompt)
    {
        // Missing metadata and an empty endpoint list are handled alike: a message is printed and
        // null is returned.
        if (!EmbeddedMetadata.TryReadProject(document, out ProjectLinkRecord project) || project.Endpoints.Count == 0)
        {
            RhinoApp.WriteLine("RGLink: This Rhino document has no linked Grasshopper definitions.");
            return null;
        }

        RhinoApp.WriteLine("RGLink Grasshopper definitions:");
        // Entries are numbered from 1 to match the integer prompt below.
        for (int i = 0; i < project.Endpoints.Count; i++)
        {
            GrasshopperEndpointRecord endpoint = project.Endpoints[i];
            RhinoApp.WriteLine($"  {i + 1}. {endpoint.DisplayName} — {endpoint.GrasshopperPath}");
        }

        GetInteger getter = new();
        getter.SetCommandPrompt(prompt);
        getter.SetDefaultInteger(1);
        // The default of 1 and the inclusive limits of 1 and Count keep every accepted number a
        // valid index once 1 is subtracted.
        getter.SetLowerLimit(1, true);
        getter.SetUpperLimit(project.Endpoints.Count, true);
        // With three endpoints and the answer 2, Endpoints[1] is returned; any result other than a
        // number, such as a cancel, gives null.
        return getter.Get() == GetResult.Number ? project.Endpoints[getter.Number() - 1].EndpointId : null;
    }
}
