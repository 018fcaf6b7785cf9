using Rhino;

namespace RGLink.Plugin;

/// <summary>
/// Persists non-security preferences in Rhino's per-user plug-in settings.
/// </summary>
internal static class RGLinkSettings
{
  /// <summary>
  /// Throws if read before the plug-in instance is constructed.
  /// </summary>
  private static Rhino.PersistentSettings Store => RGLinkPlugIn.Instance!.Settings;

  /// <summary>
  /// Gets or sets whether discovered counterparts open automatically.
  /// </summary>
  internal static bool AutoOpen
  {
    // Every preference defaults to true when no value has been saved yet.
    get => Store.GetBool(nameof(AutoOpen), true);
    // Keys are the property names, so renaming a property silently drops the user's stored value.
    set => Store.SetBool(nameof(AutoOpen), value);
  }

  /// <summary>
  /// Gets or sets whether duplicate opening of one project/definition pair is rejected.
  /// </summary>
  internal static bool PreventDuplicates
  {
    get => Store.GetBool(nameof(PreventDuplicates), true);
    set => Store.SetBool(nameof(PreventDuplicates), value);
  }

  /// <summary>
  /// Gets or sets whether linked actions focus the target application.
  /// </summary>
  internal static bool FocusCounterpart
  {
    get => Store.GetBool(nameof(FocusCounterpart), true);
    set => Store.SetBool(nameof(FocusCounterpart), value);
  }

  /// <summary>
  /// Gets or sets whether missing partners are announced.
  /// </summary>
  internal static bool BrokenLinkWarnings
  {
    get => Store.GetBool(nameof(BrokenLinkWarnings), true);
    set => Store.SetBool(nameof(BrokenLinkWarnings), value);
  }
}
