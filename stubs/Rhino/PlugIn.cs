// Stand-in for RhinoCommon's plug-in, command, input and panel types (namespaces Rhino.PlugIns,
// Rhino.Commands, Rhino.Input, Rhino.Input.Custom, Rhino.UI).
using RhinoHost;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        PersistentSettings? _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        /// <summary>Kept in the local application data folder, one file per plug-in.</summary>
        public PersistentSettings Settings => _settings ??= new PersistentSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RhinoStandIn", GetType().GUID + ".settings.json"));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>
        /// This stub always passes RunMode.Interactive, while Rhino passes RunMode.Scripted for
        /// scripted runs.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Number }
}

namespace Rhino.Input.Custom
{
    using Rhino.Input;

    /// <summary>Reads a whole number from the command line within its limits.</summary>
    public sealed class GetInteger
    {
        string _prompt = "";
        int? _default;
        int _lower = int.MinValue, _upper = int.MaxValue, _number;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void SetDefaultInteger(int defaultValue) => _default = defaultValue;
        /// <summary>
        /// Here true keeps the limit itself allowed and false moves it one step inward, while
        /// RhinoCommon's flag is strictlyGreaterThan (strictlyLessThan for the upper limit), where
        /// true excludes the limit.
        /// </summary>
        public void SetLowerLimit(int lowerLimit, bool inclusive) => _lower = inclusive ? lowerLimit : lowerLimit + 1;
        public void SetUpperLimit(int upperLimit, bool inclusive) => _upper = inclusive ? upperLimit : upperLimit - 1;
        public int Number() => _number;

        /// <summary>Empty takes the default, a number outside the limits asks again, cancel or end of input cancels.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var answer = RhinoApp.Prompt(_default is null ? _prompt : $"{_prompt} <{_default}>")?.Trim();
                if (answer is null || answer.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return GetResult.Cancel;
                int? number = answer.Length == 0 ? _default : int.TryParse(answer, out var typed) ? typed : null;
                if (number >= _lower && number <= _upper)
                {
                    _number = number.Value;
                    return GetResult.Number;
                }
                RhinoApp.WriteLine($"Enter a number from {_lower} to {_upper}.");
            }
        }
    }
}

namespace Rhino.UI
{
    using Rhino.PlugIns;

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> Registered = new();
        static readonly Dictionary<Guid, Eto.Forms.Control> Created = new();

        /// <summary>
        /// The plug-in, caption and icon go unused here, unlike Rhino, which shows the caption and
        /// icon on the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon? icon) => Registered[panelType.GUID] = panelType;

        /// <summary>Creates the panel on its first opening and shows it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!Created.TryGetValue(panelId, out var panel))
                Created[panelId] = panel = (Eto.Forms.Control)Activator.CreateInstance(Registered[panelId])!;
            PanelScreen.Show(panel);
        }

        /// <summary>Disposes the created panels, as Rhino does when it closes.</summary>
        internal static void Reset()
        {
            foreach (var panel in Created.Values) panel.Dispose();
            Registered.Clear();
            Created.Clear();
            PanelScreen.Show(null);
        }
    }
}
