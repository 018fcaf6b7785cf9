// Stand-in for the Eto platform that Rhino supplies: one property-bag handler serves every Eto
// handler interface, plus what the plug-in needs to see happen on the command line: AsyncInvoke
// runs on the next idle, message boxes and the file dialog ask on the command line, and the open
// panel is printed as text (PanelScreen).
using System.Reflection;
using Eto;
using Eto.Forms;
using Rhino;

namespace RhinoHost;

public sealed class StandInPlatform : Platform
{
    static readonly Queue<Action> Pending = new();

    public override string ID => "RhinoStandIn";

    public StandInPlatform()
    {
        foreach (var handlerType in typeof(Platform).Assembly.GetTypes().Where(type => type.IsInterface && type.Name == "IHandler" && !type.ContainsGenericParameters))
            Add(handlerType, () => PropertyBag.Create(handlerType));
    }

    internal static void RunPending()
    {
        while (Pending.TryDequeue(out var action)) action();
    }

    /// <summary>Keeps each value set and returns it; Enabled and Visible start true, the rest at their type's default.</summary>
    public class PropertyBag : DispatchProxy
    {
        readonly Dictionary<string, object?> _values = new() { ["Enabled"] = true, ["Visible"] = true };
        Type _handlerType = null!;

        internal static object Create(Type handlerType)
        {
            var handler = DispatchProxy.Create(handlerType, typeof(PropertyBag));
            ((PropertyBag)handler)._handlerType = handlerType;
            return handler;
        }

        T? Get<T>(string name) => _values.TryGetValue(name, out var value) ? (T?)value : default;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var name = method!.Name;
            if (name.StartsWith("set_") && args!.Length == 1)
            {
                _values[name[4..]] = args[0];
                return null;
            }
            if (name.StartsWith("get_") && _values.TryGetValue(name[4..], out var value)) return value;
            if (name == "AsyncInvoke") Pending.Enqueue((Action)args![0]!);
            else if (name == "Invoke" && args![0] is Action action) action();
            else if (name == "ShowDialog" && typeof(MessageBox.IHandler).IsAssignableFrom(_handlerType)) return ShowMessage();
            else if (name == "ShowDialog" && typeof(OpenFileDialog.IHandler).IsAssignableFrom(_handlerType)) return ShowOpenFile();
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }

        /// <summary>Yes/No boxes read y or yes for Yes, anything else No; other boxes only print.</summary>
        DialogResult ShowMessage()
        {
            var text = $"{Get<string>("Caption")}: {Get<string>("Text")}";
            if (Get<MessageBoxButtons>("Buttons") != MessageBoxButtons.YesNo)
            {
                RhinoApp.WriteLine(text);
                return DialogResult.Ok;
            }
            var answer = RhinoApp.Prompt(text + " (y/n)")?.Trim().ToLowerInvariant();
            return answer is "y" or "yes" ? DialogResult.Yes : DialogResult.No;
        }

        /// <summary>Reads one line of paths separated by ';'; an empty line cancels.</summary>
        DialogResult ShowOpenFile()
        {
            var paths = (RhinoApp.Prompt(Get<string>("Title") + " (paths separated by ;)") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (paths.Length == 0) return DialogResult.Cancel;
            _values["FileName"] = paths[0];
            _values["Filenames"] = paths;
            return DialogResult.Ok;
        }
    }
}

/// <summary>The open panel on screen: printed as text, clicked and selected from the command line.</summary>
internal static class PanelScreen
{
    static Control? _shown;
    static string _printed = "";

    internal static void Show(Control? panel)
    {
        _shown = panel;
        _printed = "";
        PrintIfChanged();
    }

    /// <summary>Prints the panel when its text differs from what was printed last.</summary>
    internal static void PrintIfChanged()
    {
        if (_shown is null) return;
        var text = string.Join(Environment.NewLine, Leaves(_shown).Select(Line).OfType<string>());
        if (text == _printed) return;
        _printed = text;
        RhinoApp.WriteLine("--- panel ---" + Environment.NewLine + text + Environment.NewLine + "--- end of panel ---");
    }

    /// <summary>A check box toggles first; then the control's Click or CheckedChanged is raised.</summary>
    internal static void Click(string text)
    {
        var control = Leaves(_shown).FirstOrDefault(item => string.Equals((item as TextControl)?.Text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (control is not (Button or LinkButton or CheckBox) || !control.Enabled)
        {
            RhinoApp.WriteLine($"No enabled button, link or check box '{text}' in the panel.");
            return;
        }
        if (control is CheckBox box) box.Checked = box.Checked != true;
        Raise(control, control is CheckBox ? "OnCheckedChanged" : "OnClick");
    }

    /// <summary>Selects a row (from 1) of the panel's list and raises SelectedIndexChanged.</summary>
    internal static void Select(int row)
    {
        if (Leaves(_shown).OfType<ListBox>().FirstOrDefault() is not { } list || row < 1 || row > (list.DataStore?.Count() ?? 0))
        {
            RhinoApp.WriteLine($"No row {row} in the panel's list.");
            return;
        }
        list.SelectedIndex = row - 1;
        Raise(list, "OnSelectedIndexChanged");
    }

    static void Raise(Control control, string method) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);

    static IEnumerable<Control> Leaves(Control? control) =>
        control is Container container ? container.Controls.SelectMany(Leaves) : control is null ? [] : [control];

    static string? Line(Control control) => control switch
    {
        Label label => label.Text,
        LinkButton link => link.Text,
        Button button => $"[{button.Text}]",
        CheckBox box => $"[{(box.Checked == true ? "x" : " ")}] {box.Text}",
        ListBox list => string.Join(Environment.NewLine, (list.DataStore ?? []).Select((row, index) => $"{(index == list.SelectedIndex ? ">" : " ")} {index + 1}. {row}")),
        _ => null,
    } is { } line ? line + (control.Enabled ? "" : " (disabled)") : null;
}
