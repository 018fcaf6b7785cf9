/*
 * Builds an Eto side panel that shows whether the active Rhino document carries an embedded
 * project record, lists its linked Grasshopper definitions, and forwards button actions to
 * LinkService. The constructor builds the controls, subscribes to the service's StateChanged event
 * and calls RefreshState once. RefreshState reads the record, turns each endpoint into a row, and
 * hands the rows to SetRows, which rebinds the list box and restores the previous selection.
 * UpdateSelectionControls then enables or disables buttons for the selected row. The _refreshing
 * flag is shared state: while it is set, changing the per-row auto-open checkbox from code does
 * not write back to the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using RGLink.Core;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RGLink.Plugin.Panels;

/// <summary>
/// The GUID identifies this panel class to Rhino, so changing it makes Rhino treat it as a
/// different panel.
/// </summary>
[Guid("D7D30C83-A7F7-4D42-A36A-0B1240C8B741")]
public sealed class RGLinkPanel : Panel
{
    private readonly Label _status;
    private readonly Label _rhino;
    private readonly Label _count;
    private readonly Label _projectId;
    private readonly ListBox _definitions;
    private readonly CheckBox _selectedAutoOpen;
    private readonly Button _openSelected;
    private readonly Button _openAll;
    private readonly Button _relink;
    private readonly Button _remove;
    private readonly Button _locate;
    /// <summary>
    /// Rows currently bound as the list box's DataStore; SetRows replaces the list, and
    /// UpdateSelectionControls reads it to decide whether Open All is enabled.
    /// </summary>
    private List<EndpointRow> _rows = new();
    /// <summary>
    /// Set while code assigns control values, so the per-row auto-open handler ignores the
    /// CheckedChanged events that this raises.
    /// </summary>
    private bool _refreshing;

    public RGLinkPanel()
    {
        _status  = new Label {Text = "Not Linked", Font = new Font(SystemFont.Bold, 11F)};
        _rhino   = new Label {Wrap = WrapMode.Word};
        _count   = new Label();
        _projectId = new Label { Text = "ID: —", Wrap = WrapMode.Word };
        _definitions = new ListBox { Height = 210 };
        _selectedAutoOpen = new CheckBox { Text = "Auto Open selected definition" };

        var add = new Button { Text = "+ Add Definition", Image = IconResources.Bitmap("pair") };
        // No active-document check happens here; the refresh afterwards makes any new endpoints
        // appear in the list.
        add.Click += (_, _) =>
        {
            LinkService.Instance.AddEndpointsActiveRhino();
            RefreshState();
        };

        _openSelected = new Button { Text = "Open Selected", Image = IconResources.Bitmap("open") };
        // WithSelection does nothing when no row is selected, and refreshes after the action runs,
        // even if there is no active document.
        _openSelected.Click += (_, _) => WithSelection(id =>
        {
            if (RhinoDoc.ActiveDoc is { } d) LinkService.Instance.OpenEndpoint(d, id);
        });

        _openAll = new Button { Text = "Open All", Image = IconResources.Bitmap("open") };
        // The refresh runs even when there is no active document, so the panel resets to its
        // not-linked state.
        _openAll.Click += (_, _) =>
        {
            if (RhinoDoc.ActiveDoc is { } d) LinkService.Instance.OpenAll(d);
            RefreshState();
        };

        _relink = new Button { Text = "Relink", Image = IconResources.Bitmap("relink") };
        _relink.Click += (_, _) => WithSelection(id =>
        {
            LinkService.Instance.RelinkEndpointActiveRhino(id);
        });

        _remove = new Button { Text = "Remove", Image = IconResources.Bitmap("unpair") };
        _remove.Click += (_, _) => WithSelection(id =>
        {
            // Removal needs both a Yes answer and an active document; WithSelection refreshes in
            // either case.
            if (MessageBox.Show("Remove only the selected Grasshopper definition from this RGLink project?\n\nThe project files will not be deleted.", "RGLink", MessageBoxButtons.YesNo, MessageBoxType.Warning) == DialogResult.Yes && RhinoDoc.ActiveDoc is { } d)
                LinkService.Instance.RemoveEndpoint(d, id);
        });

        _locate = new Button { Text = "Locate", Image = IconResources.Bitmap("locate") };
        _locate.Click += (_, _) => WithSelection(id => LinkService.Instance.LocateEndpointActiveRhino(id, false));

        var removeAll = new Button { Text = "Remove All Links" };
        removeAll.Click += (_, _) =>
        {
            // Unlike the other buttons, this returns without refreshing when there is no active
            // document.
            if (RhinoDoc.ActiveDoc is not { } d) return;
            if (MessageBox.Show("Remove every Grasshopper definition from this RGLink project?\n\nNo .3dm, .gh, or .ghx file will be deleted.", "RGLink", MessageBoxButtons.YesNo, MessageBoxType.Warning) == DialogResult.Yes)
                LinkService.Instance.RemoveAll(d);
            RefreshState();
        };

        // Changing the selection only re-evaluates which controls are enabled; it does not reload
        // the list.
        _definitions.SelectedIndexChanged += (_, _) => UpdateSelectionControls();
        _selectedAutoOpen.CheckedChanged += (_, _) =>
        {
            // A null Checked value is the indeterminate state, and it is never written to the
            // endpoint.
            if (_refreshing || SelectedRow is not { } row || _selectedAutoOpen.Checked is null) return;
            if (RhinoDoc.ActiveDoc is { } d) LinkService.Instance.SetEndpointAutoOpen(d, row.EndpointId, _selectedAutoOpen.Checked.Value);
        };

        // Each global setting reads its initial value once, here, and then writes straight to
        // RGLinkSettings on every toggle; later changes made elsewhere are not reflected in these
        // boxes.
        var auto  = SettingCheckBox("Auto-open Grasshopper definitions", RGLinkSettings.AutoOpen, v => RGLinkSettings.AutoOpen = v);
        var dup   = SettingCheckBox("Prevent duplicate opening", RGLinkSettings.PreventDuplicates, v => RGLinkSettings.PreventDuplicates = v);
        var focus = SettingCheckBox("Focus counterpart", RGLinkSettings.FocusCounterpart, v => RGLinkSettings.FocusCounterpart = v);
        var warn  = SettingCheckBox("Broken-link warnings", RGLinkSettings.BrokenLinkWarnings, v => RGLinkSettings.BrokenLinkWarnings = v);

        var website = new LinkButton { Text = "author-site.example ↗" };
        // UseShellExecute lets the operating system open the address in the default browser.
        website.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.author-site.example") { UseShellExecute = true });

        var header = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Items =
            {
                new ImageView { Image = IconResources.Bitmap("RGLink"), Size = new Size(44, 44) },
                new StackLayout
                {
                    Spacing = 1,
                    Items =
                    {
                        new Label { Text = "RGLink", Font = new Font(SystemFont.Bold, 18F) },
                        new Label { Text = "Rhino ↔ Grasshopper Project Link", TextColor = Colors.Gray }
                    }
                }
            }
        };

        Padding = new Padding(12);
        Content = new Scrollable { Content = new StackLayout
        {
            Spacing = 8,
            Items =
            {
                header,
                Divider(),
                new Label { Text = "STATUS", Font = new Font(SystemFont.Bold, 9F), TextColor = Colors.Gray },
                _status,
                new Label { Text = "RHINO", Font = new Font(SystemFont.Bold, 10F) },
                _rhino,
                new StackLayout { Orientation = Orientation.Horizontal, Items = { new Label { Text = "GRASSHOPPER DEFINITIONS", Font = new Font(SystemFont.Bold, 10F) }, null, _count } },
                _definitions,
                _selectedAutoOpen,
                add,
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { _openSelected, _openAll } },
                _relink,
                _locate,
                _remove,
                removeAll,
                Divider(),
                new Label { Text = "PROJECT LINK", Font = new Font(SystemFont.Bold, 10F) },
                _projectId,
                new Label { Text = "Storage: Embedded · Schema: 3", TextColor = Colors.Gray },
                Divider(),
                new Label { Text = "SETTINGS", Font = new Font(SystemFont.Bold, 10F) },
                auto, dup, focus, warn,
                Divider(),
                new Label { Text = "ABOUT RGLink", Font = new Font(SystemFont.Bold, 10F) },
                new Label { Text = "Created by Jane Doe" },
                website,
                new Label { Text = "Version 1.0.0", TextColor = Colors.Gray },
            }
        } };

        // Paired with the unsubscribe in Dispose; the first RefreshState fills the panel before
        // any service event arrives.
        LinkService.Instance.StateChanged += LinkStateChanged;
        RefreshState();
    }

    /// <summary>
    /// An indeterminate (null) check state is stored as false.
    /// </summary>
    private static CheckBox SettingCheckBox(string text, bool initial, Action<bool> setter)
    {
        var b = new CheckBox { Text = text, Checked = initial };
        b.CheckedChanged += (_, _) => setter(b.Checked ?? false);
        return b;
    }

    private static Control Divider() => new Panel { Height = 1, BackgroundColor = Colors.Gray };

    /// <summary>
    /// Null when nothing is selected, or when the selected item is not an EndpointRow.
    /// </summary>
    private EndpointRow? SelectedRow => _definitions.SelectedValue as EndpointRow;

    private void WithSelection(Action<Guid> action)
    {
        if (SelectedRow is not { } row) return;
        action(row.EndpointId);
        RefreshState();
    }

    /// <summary>
    /// The service may raise StateChanged off the UI thread, so the refresh is queued through Eto's
    /// AsyncInvoke; without a running Eto application the event is ignored.
    /// </summary>
    private void LinkStateChanged(object? sender, EventArgs e)
    {
        if (Application.Instance is null) return;
        Application.Instance.AsyncInvoke(RefreshState);
    }

    /// <summary>
    /// The service outlives the panel, so a disposed panel stops listening to it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) LinkService.Instance.StateChanged -= LinkStateChanged;
        base.Dispose(disposing);
    }

    public void RefreshState()
    {
        // The finally block clears the flag and updates the controls on every path, including both
        // early returns.
        _refreshing = true;
        try
        {
            // The selected endpoint id is captured before the list is rebound, so SetRows can
            // select the same endpoint again.
            var selected = SelectedRow?.EndpointId;
            var document = RhinoDoc.ActiveDoc;
            // A document that has never been saved has no path, so it is treated as not linked;
            // rows resolve their definition paths against this path.
            if (document is null || string.IsNullOrWhiteSpace(document.Path))
            {
                _status.Text = "Not Linked";
                _rhino.Text = "Save a Rhino model to begin.";
                _count.Text = "0";
                _projectId.Text = "ID: —";
                SetRows(Array.Empty<EndpointRow>(), null);
                return;
            }

            _rhino.Text = Path.GetFileName(document.Path) + "\n" + document.Path;
            // A saved document without an embedded project record shows the not-linked state and
            // an empty list.
            if (!EmbeddedMetadata.TryReadProject(document, out var record))
            {
                _status.Text = "Not Linked — no Grasshopper definitions are linked.";
                _count.Text = "0";
                _projectId.Text = "ID: —";
                SetRows(Array.Empty<EndpointRow>(), null);
                return;
            }

            // Rows follow the record's endpoint order, and that order becomes the list box order.
            var rows = record.Endpoints.Select(endpoint => CreateRow(document.Path, endpoint)).ToList();
            var missing = rows.Count(row => row.Status == EndpointDisplayStatus.Missing);
            var open = rows.Count(row => row.Status == EndpointDisplayStatus.Open);
            // Inherited takes precedence over the counts; otherwise missing definitions are reported
            // before open ones. Example: 3 rows, 1 missing, 1 open gives "Connected — 1 missing, 1
            // open."
            _status.Text = record.State switch
            {
                PairState.Inherited => $"Inherited Project Link — {rows.Count} definition(s). Relink copies to create an independent project.",
                _ when missing > 0 => $"Connected — {missing} missing, {open} open. Other links remain operational.",
                _ when open > 0 => $"Connected — {open} of {rows.Count} definition(s) open.",
                _ => "Connected"
            };
            _count.Text = rows.Count.ToString();
            _projectId.Text = "ID: " + record.ProjectId;
            SetRows(rows, selected);
        }
        finally
        {
            _refreshing = false;
            UpdateSelectionControls();
        }
    }

    /// <summary>
    /// A row is Missing when its path cannot be resolved, and then keeps the stored path for
    /// display. Otherwise it is Open if the Grasshopper document server has a document at the
    /// resolved path, and Closed if not. IsDocumentServer is checked first, so no server query is
    /// made when none exists.
    /// </summary>
    private static EndpointRow CreateRow(string rhinoPath, GrasshopperEndpointRecord endpoint)
    {
        var path = LinkService.ResolveGrasshopperPath(rhinoPath, endpoint);
        if (path is null)
            return new EndpointRow(endpoint.EndpointId, endpoint.AutoOpen, EndpointDisplayStatus.Missing, endpoint.DisplayName, endpoint.GrasshopperPath);

        var open = Instances.IsDocumentServer && Instances.DocumentServer.IndexOf(path) >= 0;
        return new EndpointRow(endpoint.EndpointId, endpoint.AutoOpen, open ? EndpointDisplayStatus.Open : EndpointDisplayStatus.Closed, endpoint.DisplayName, path);
    }

    private void SetRows(IEnumerable<EndpointRow> rows, Guid? selectedId)
    {
        // The rows are copied into a List so that FindIndex can be used and the DataStore stays
        // stable after the caller's sequence is gone.
        _rows = rows.ToList();
        _definitions.DataStore = _rows;
        // If the previous id is not found, selection falls back to the first row. Example:
        // selected id absent and 3 rows gives index 0; an empty list gives -1.
        var selectedIndex = selectedId is null ? -1 : _rows.FindIndex(row => row.EndpointId == selectedId.Value);
        _definitions.SelectedIndex = selectedIndex >= 0 ? selectedIndex : _rows.Count > 0 ? 0 : -1;
    }

    private void UpdateSelectionControls()
    {
        var row = SelectedRow;
        // Setting Checked raises CheckedChanged; the flag stops that event from calling
        // SetEndpointAutoOpen. With no selection the box shows unchecked.
        _refreshing = true;
        _selectedAutoOpen.Checked = row?.AutoOpen ?? false;
        _refreshing = false;
        _selectedAutoOpen.Enabled = row is not null;
        // Opening needs a resolvable file, so Missing rows disable Open Selected, while Locate is
        // offered only for Missing rows.
        _openSelected.Enabled = row is not null && row.Status != EndpointDisplayStatus.Missing;
        _relink.Enabled = row is not null;
        _remove.Enabled = row is not null;
        _locate.Enabled = row is not null && row.Status == EndpointDisplayStatus.Missing;
        // Open All stays enabled while at least one row is Open or Closed, whichever row is
        // selected.
        _openAll.Enabled = _rows.Any(item => item.Status != EndpointDisplayStatus.Missing);
    }

    private enum EndpointDisplayStatus { Open, Closed, Missing }
    /// <summary>
    /// A display-only snapshot of one endpoint, rebuilt on each refresh, so its status can be out
    /// of date until the next refresh.
    /// </summary>
    private sealed record EndpointRow(Guid EndpointId, bool AutoOpen, EndpointDisplayStatus Status, string DisplayName, string Path)
    {
        public override string ToString()
        {
            var auto = AutoOpen ? "☑" : "☐";
            var state = Status switch { EndpointDisplayStatus.Open => "● Open", EndpointDisplayStatus.Closed => "○ Closed", _ => "⚠ Missing" };
            // Two-line text: the auto-open glyph, the status and the display name, then the
            // indented file name of the path. For a Missing row that is the stored, unresolved
            // path.
            return $"{auto}  {state}   {DisplayName}\n     {System.IO.Path.GetFileName(Path)}";
        }
    }
}
