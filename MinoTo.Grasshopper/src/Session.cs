/*
 * Connects one active top-level Grasshopper document to browser dashboards and preview windows
 * through HostLink callbacks. Browser JSON is moved to the UI thread and checked against the
 * current session ID, generation and revision. Accepted messages are de-duplicated by message ID
 * and then sent to one of three places: the native picker queue, the bounded asynchronous image
 * loader, or the pending command list. Schedule drains that list inside scheduled Grasshopper
 * solutions, applying at most one command per callback; each SolutionEnd calls Schedule again.
 * Document events bump revision and call Publish, which pushes JSON snapshots of every dashboard
 * and open preview. Attach and Detach reset all per-document state, so a callback that captured an
 * older generation or session does nothing.
 */
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

// Connects the active Grasshopper document to the browser dashboards. Inputs are queued and run under
// Grasshopper's scheduler; replies to accepted messages are cached by message ID.
public static class Session {
    /// <summary>
    /// Random per-attachment identifier. It is replaced on every Attach and on removal of the
    /// attached document, stamped into every snapshot and ack, and captured by scheduled callbacks
    /// so they can detect a switch.
    /// </summary>
    private static string session = Guid.NewGuid().ToString();
    /// <summary>
    /// started makes Ensure and Shutdown idempotent. scheduled is true while a Schedule callback is
    /// outstanding, so at most one such callback is queued at a time.
    /// </summary>
    private static bool started, scheduled;
    private static GH_Document? doc;
    /// <summary>
    /// generation increments on every attach, including attaching null, and on document removal.
    /// revision counts object changes and solves since the last attach and resets to 0 there. Both
    /// are passed to Protocol.ValidateContext with each command.
    /// </summary>
    private static long generation, revision;
    /// <summary>
    /// A linked list keeps FIFO order while still letting Handle remove a superseded setInput from
    /// the middle.
    /// </summary>
    private static readonly LinkedList<Pending> pending = new();
    /// <summary>
    /// seen, seenOrder and results form a bounded message-ID cache: seen answers membership,
    /// seenOrder gives eviction order (oldest first, capped at 512 in Handle), and results holds
    /// the ack text to resend for a duplicate.
    /// </summary>
    private static readonly HashSet<string> seen = new();
    private static readonly Queue<string> seenOrder = new();
    private static readonly Dictionary<string, string> results = new();
    /// <summary>
    /// Containers added by QueueNewContainer, keyed by instance GUID with the document they were
    /// added to. OnIdle drains the map and opens an editor only for the active document.
    /// </summary>
    private static readonly Dictionary<Guid, GH_Document> newContainers = new();
    private static readonly Queue<Command> pickerRequests = new();
    /// <summary>
    /// lastEnabled is the solution-enabled state that OnIdle last published, so Publish runs only
    /// on a change. pickerOpen is true while a native picker blocks.
    /// </summary>
    private static bool lastEnabled, pickerOpen;
    /// <summary>
    /// GUIDs of dashboards (tabUpdates) and components (interfaceUpdates) that already have a
    /// migration solution scheduled, so repeated solves do not schedule duplicates.
    /// </summary>
    private static readonly HashSet<Guid> tabUpdates = new();
    private static readonly HashSet<Guid> interfaceUpdates = new();
    /// <summary>
    /// resets holds ButtonComponents whose pulse fired in the last solve. nativeResets holds native
    /// Buttons pressed from the browser. Both are released in the next Schedule callback.
    /// </summary>
    private static readonly HashSet<ButtonComponent> resets = new();
    private static readonly HashSet<GH_ButtonObject> nativeResets = new();
    /// <summary>
    /// IDs of preview components whose browser window is open. Publish sends them preview snapshots
    /// and prunes IDs whose component no longer exists.
    /// </summary>
    private static readonly HashSet<string> previewIds = new();
    /// <summary>
    /// A 100 ms UI-thread timer that drives Tick. Solved starts it only while at least one sequence
    /// is playing.
    /// </summary>
    private static readonly System.Windows.Forms.Timer clock = new() { Interval = 100 };
    /// <summary>
    /// Image loads waiting to start (capped at 16 by QueueGalleryAsset) and the number in flight
    /// (capped at 2 by OnGalleryIdle).
    /// </summary>
    private static readonly Queue<GalleryRequest> galleryRequests = new();
    private static int activeGalleryRequests;
    /// <summary>
    /// JSON of the default dashboard's snapshot from the most recent Publish; empty until the first
    /// Publish.
    /// </summary>
    public static string CurrentSnapshot { get; private set; } = "";

    public static int AttachedDocuments => doc is not null ? 1 : 0;
    /// <summary>
    /// Counts playing views across all sequence widgets of the attached document; 0 when detached.
    /// </summary>
    public static int PlayingSequences => Components.OfType<SequenceComponent>().Sum(s => s.PlayingViews.Count());
    public static int PendingCommands => pending.Count;

    /// <summary>
    /// Idempotent start-up. It wires browser callbacks, three Idle handlers, application closing,
    /// document removal and the sequence timer; Shutdown unwires the same set.
    /// </summary>
    public static void Ensure() {
        if (started) return;
        started = true;
        HostLink.Receive = Receive;
        HostLink.Shutdown = Shutdown;
        // A close notice from an older session is ignored, so it cannot remove an ID registered
        // under the current one.
        HostLink.PreviewClosed = (sid, id) => { if (sid == session) previewIds.Remove(id); };
        Rhino.RhinoApp.Idle += OnIdle;
        Rhino.RhinoApp.Idle += OnPickerIdle;
        Rhino.RhinoApp.Idle += OnGalleryIdle;
        Rhino.RhinoApp.Closing += OnClosing;
        Instances.DocumentServer.DocumentRemoved += DocumentRemoved;
        clock.Tick += Tick;
        NativeMenus.Ensure();
    }

    // Test and plug-in shutdown boundary. Clear process-wide callbacks, timers and event handlers
    // so a stale instance cannot keep the Browser or removed Grasshopper objects alive.
    public static void Shutdown() {
        if (!started) return;
        // Queues are cleared before Detach so nothing queued survives into a later Ensure. Detach
        // runs while doc is still set, so the document's event handlers can be unhooked.
        newContainers.Clear();
        pickerRequests.Clear();
        galleryRequests.Clear();
        Detach();
        clock.Stop();
        clock.Tick -= Tick;
        Rhino.RhinoApp.Idle -= OnIdle;
        Rhino.RhinoApp.Idle -= OnPickerIdle;
        Rhino.RhinoApp.Idle -= OnGalleryIdle;
        Rhino.RhinoApp.Closing -= OnClosing;
        Instances.DocumentServer.DocumentRemoved -= DocumentRemoved;
        HostLink.Receive = null;
        HostLink.Shutdown = null;
        started = false;
        HostLink.PreviewClosed = null;
        NativeMenus.Shutdown();
        CanvasStyling.Restore();
    }

    /// <summary>
    /// Application closing is treated exactly like plug-in shutdown.
    /// </summary>
    private static void OnClosing(object? sender, EventArgs e) => Shutdown();

    /// <summary>
    /// Only removal of the attached document matters. A fresh generation and session make queued
    /// callbacks and browser commands stale. doc is left null, so Publish broadcasts the "No
    /// Grasshopper definition" snapshot until the next OnIdle attaches another document.
    /// </summary>
    private static void DocumentRemoved(GH_DocumentServer server, GH_Document removed) {
        if (doc == removed) {
            Detach();
            generation++;
            session = Guid.NewGuid().ToString();
            Publish();
        }
    }

    /// <summary>
    /// Keyed by GUID, so queueing the same container twice keeps only the latest document.
    /// </summary>
    internal static void QueueNewContainer(GH_Document document, Guid id) => newContainers[id] = document;

    // Select the active Grasshopper document at one point each frame. Pasted independent documents do
    // not become responsive just because they exist in the document server.
    private static void OnIdle(object? sender, EventArgs args) {
        // OnIdle also runs synchronously at the start of most entry points below, so attachment is
        // current before any decision based on doc.
        NativeMenus.Ensure();
        CanvasStyling.Reconcile();
        GH_Document? active = Instances.ActiveCanvas?.Document;
        // Cluster (nested) documents and documents no longer held by the document server count as
        // no document, which detaches the session.
        if (active?.Nested == true || (active != null && !Instances.DocumentServer.Contains(active))) active = null;
        if (active != doc) Attach(active);
        // ToArray snapshots the map so entries can be removed while iterating. Each entry is
        // consumed once, whether or not it opens an editor.
        foreach (var pair in newContainers.ToArray()) {
            newContainers.Remove(pair.Key);
            // Only a container added to the active top-level document opens its editor.
            if (pair.Value != active || active?.Nested == true) continue;
            DashboardComponent? owner = Owner(pair.Key.ToString());
            if (owner != null && owner.ConfigurationAvailable) OpenDashboard(pair.Key.ToString());
        }
        // Interactive only when a document is attached, solutions are globally enabled and the
        // document itself is enabled. doc equals active here because Attach has just run, so the
        // doc! uses below cannot be null when enabled is true.
        bool enabled = active != null && GH_Document.EnableSolutions && active.Enabled;
        HostLink.WatchGeometryHover?.Invoke(enabled && doc!.Objects.OfType<GeometryHoverComponent>().Any(c => c.ObservationEnabled));
        if (enabled) foreach (var observer in doc!.Objects.OfType<GeometryObserverComponent>()) observer.Reconcile();
        if (enabled) foreach (var picker in Components.OfType<GeometryPickerComponent>()) picker.Reconcile();
        // Publishing only on a transition keeps idle frames from sending snapshots. Disabling also
        // stops sequences and the timer, so Tick cannot queue steps that would be rejected.
        if (enabled != lastEnabled) {
            lastEnabled = enabled;
            if (!enabled) {
                foreach (var sequence in Components.OfType<SequenceComponent>()) sequence.Stop();
                clock.Stop();
            }
            Publish();
        }
    }

    // Start, clear or close a document's responsive session.
    public static void Attach(GH_Document? document) {
        // Re-attaching the current document is a no-op. Any other call, including null, clears the
        // queues and discards the previous document's state first.
        if (document == doc) return;
        pickerRequests.Clear();
        galleryRequests.Clear();
        Detach();
        doc = document;
        // Bumping generation and session before hooking events means every earlier closure fails
        // its token check. revision restarts at 0 for the new document.
        generation++;
        revision = 0;
        session = Guid.NewGuid().ToString();
        if (doc != null) {
            doc.SolutionEnd += Solved;
            doc.ObjectsAdded += ObjectsChanged;
            doc.ObjectsDeleted += ObjectsRemoved;
        }
        Publish();
    }

    private static void Detach() {
        // Hover observation is switched off on every detach; OnIdle switches it back on only when
        // a hover component asks for it.
        HostLink.WatchGeometryHover?.Invoke(false);
        previewIds.Clear();
        foreach (var sequence in Components.OfType<SequenceComponent>()) sequence.Stop();
        // Buttons are UI commands, not committed document state. A released expiry may still be
        // queued at quit; clearing it here prevents it from expiring the next opened document.
        foreach (var button in Components.OfType<ButtonComponent>()) button.ResetPulse();
        if (doc != null) {
            doc.SolutionEnd -= Solved;
            doc.ObjectsAdded -= ObjectsChanged;
            doc.ObjectsDeleted -= ObjectsRemoved;
        }
        // Browser-pressed native Buttons are released and expired without recompute, so they do
        // not stay down in the document being left.
        foreach (var nativeReset in nativeResets) {
            nativeReset.ButtonDown = false;
            nativeReset.ExpireSolution(recompute: false);
        }
        nativeResets.Clear();
        clock.Stop();
        // Session-local deduplication is deliberately discarded when the target document changes.
        tabUpdates.Clear();
        interfaceUpdates.Clear();
        // doc is cleared only after its events are unhooked. scheduled is reset so the next
        // document can schedule, while an outstanding callback for the old one fails its
        // generation check.
        doc = null;
        pending.Clear();
        resets.Clear();
        scheduled = false;
        seen.Clear();
        seenOrder.Clear();
        results.Clear();
    }

    /// <summary>
    /// Any add or delete bumps revision, so commands stamped with the earlier revision are
    /// validated against the new one.
    /// </summary>
    private static void ObjectsChanged(object? sender, GH_DocObjectEventArgs args) { revision++; Publish(); }

    /// <summary>
    /// Deleted sequences and buttons are stopped and reset before the change is counted, so no
    /// timer step or pending pulse reset targets an object that is gone.
    /// </summary>
    private static void ObjectsRemoved(object? sender, GH_DocObjectEventArgs args) {
        foreach (var sequence in args.Objects.OfType<SequenceComponent>()) sequence.Stop();
        foreach (var button in args.Objects.OfType<ButtonComponent>()) button.ResetPulse();
        ObjectsChanged(sender, args);
    }

    /// <summary>
    /// Runs at the end of every solve of the attached document. It bumps revision, schedules
    /// migrations, collects fired button pulses for reset, re-times sequences, sends snapshots, and
    /// then Schedule applies the next queued command.
    /// </summary>
    private static void Solved(object? sender, GH_SolutionEventArgs args) {
        revision++;
        ReconcileInterfaces();
        ReconcileTabs();
        // Grasshopper expires the momentary Button after this solve. Publish that authoritative
        // disabled state once the solution is draining rather than before scheduling the reset.
        foreach (var button in Components.OfType<ButtonComponent>().Where(b => b.Pulse)) resets.Add(button);
        foreach (var sequence in Components.OfType<SequenceComponent>()) sequence.Reschedule();
        // The timer runs only while something plays; a solve that ends all playback stops it.
        if (PlayingSequences > 0) clock.Start(); else clock.Stop();
        Publish();
        Schedule();
    }

    // Tab pages are reconciled once per dashboard in a later solution of the same session.
    private static void ReconcileTabs() {
        // Only dashboards with a usable configuration are considered. Each one is checked by
        // comparing the serialized reconciled layout with the stored one.
        foreach (var owner in Dashboards.Where(d => d.ConfigurationAvailable)) {
            try {
                Layout pages = ReconciledPages(owner);
                // Skipped when nothing would change and no migration is pending, or when an update
                // is already scheduled. Because of the short-circuit, the set entry is added only
                // when an update is actually needed.
                if ((!owner.NeedsTabMigration && Json.Write(pages) == Json.Write(owner.State.Layout)) ||
                    !tabUpdates.Add(owner.InstanceGuid)) continue;
                // The session is captured so a callback that fires after a document switch returns
                // without touching the new document.
                string capturedSession = session;
                doc!.ScheduleSolution(1, d => {
                    if (doc != d || session != capturedSession) return;
                    // The entry is removed before the remaining checks so a later solve can
                    // schedule again if this attempt bails out.
                    tabUpdates.Remove(owner.InstanceGuid);
                    if (owner.OnPingDocument() != d || !owner.ConfigurationAvailable) return;
                    try {
                        Layout reconciled = ReconciledPages(owner);
                        // The notice appears when any tab key in the stored layout is missing from
                        // the reconciled one. For example, stored tabs A and B reconciled to only
                        // A sets it; otherwise it is cleared.
                        owner.TabNotice = owner.State.Layout.Tabs.Keys.Any(id => !reconciled.Tabs.ContainsKey(id))
                            ? "Removed tab contents were recovered to the first page." : null;
                        owner.State.Layout = reconciled;
                        owner.NeedsTabMigration = false;
                        d.Modified();
                        owner.ExpireSolution(false);
                    } catch (InvalidDataException ex) {
                        owner.View.Error = ex.Message;
                    }
                });
            } catch (InvalidDataException ex) {
                owner.View.Error = ex.Message;
            }
        }
    }

    private static Layout ReconciledPages(DashboardComponent owner) {
        // When tabs are wired from Grasshopper inputs, or a pending migration has names to
        // migrate, the tab directory is rebuilt from those names and keys.
        if (owner.TabsWired || (owner.NeedsTabMigration && owner.TabNames.Length != 0))
            return DashboardTabs.Reconcile(owner.State.Layout, owner.TabNames, owner.TabKeys);
        // Otherwise the stored layout is serialized and read back, and default content is adopted
        // into that result instead of into owner.State.Layout.
        Layout copy = Json.Read<Layout>(Json.Write(owner.State.Layout));
        DashboardTabs.AdoptDefaultContent(copy);
        return copy;
    }

    // Port and visibility migrations run once per component in a later solution of the same session.
    private static void ReconcileInterfaces() {
        // Candidates are components with a pending port migration, and components with a pending
        // visibility migration that at least one configurable dashboard includes.
        foreach (var component in Components.Where(c => c.NeedsPortMigration ||
            (c.NeedsVisibilityMigration && Dashboards.Any(o => o.ConfigurationAvailable && Includes(o, c))))) {
            // HashSet.Add returns false when a migration for this component is already scheduled.
            if (!interfaceUpdates.Add(component.InstanceGuid)) continue;
            string captured = session;
            doc!.ScheduleSolution(1, d => {
                if (doc != d || session != captured) return;
                interfaceUpdates.Remove(component.InstanceGuid);
                // The component must still be in the document and configurable when the scheduled
                // solution runs.
                if (!d.Objects.Contains(component) || !component.ConfigurationAvailable) return;
                component.CompactIrrelevantInputs();
                foreach (var owner in Dashboards.Where(o => component.NeedsVisibilityMigration && o.ConfigurationAvailable && Includes(o, component))) {
                    string id = component.InstanceGuid.ToString();
                    // Each including dashboard gets the component's placement marked hidden. If no
                    // placement exists, a default one in the component's group is created first.
                    owner.State.Layout.Widgets[id] = owner.State.Layout.Widgets.GetValueOrDefault(id,
                        new Placement(component.View.Group, 0, false, "", 12, false, "")) with { Hidden = true };
                    owner.ExpireSolution(false);
                }
                // The migration is finished only if it still applies after the loop, so a
                // dashboard added or changed in between does not lose it.
                if (component.NeedsVisibilityMigration && Dashboards.Any(o => o.ConfigurationAvailable && Includes(o, component)))
                    component.FinishVisibilityMigration();
                d.Modified();
                component.ExpireSolution(false);
            });
        }
    }

    /// <summary>
    /// Empty rather than null when detached, so all queries below work with no document.
    /// </summary>
    private static IEnumerable<WidgetComponent> Components => doc?.Objects.OfType<WidgetComponent>()
        ?? Array.Empty<WidgetComponent>();

    /// <summary>
    /// The default dashboard is the first dockable one, otherwise the first of any kind; null when
    /// there is none.
    /// </summary>
    private static DashboardComponent? Dashboard => Dashboards.FirstOrDefault(d => d.Dockable)
        ?? Dashboards.FirstOrDefault();

    private static IEnumerable<DashboardComponent> Dashboards => Components.OfType<DashboardComponent>();

    /// <summary>
    /// Adds a 1-based ordinal only when several dashboards share a name, ignoring case. For
    /// example, two dashboards named "Main" become "Main (1)" and "Main (2)" in document order,
    /// while a unique name is returned unchanged.
    /// </summary>
    private static string PanelTitle(DashboardComponent owner, DashboardComponent[] owners) {
        DashboardComponent[] same = owners.Where(d => d.DashboardName.Equals(owner.DashboardName, StringComparison.OrdinalIgnoreCase)).ToArray();
        return owner.DashboardName + (same.Length > 1 ? " (" + (Array.IndexOf(same, owner) + 1) + ")" : "");
    }

    /// <summary>
    /// A null ID means the default dashboard. A non-null ID that matches no dashboard yields null.
    /// </summary>
    private static DashboardComponent? Owner(string? id) => id == null
        ? Dashboard
        : Dashboards.FirstOrDefault(d => d.InstanceGuid.ToString() == id);

    /// <summary>
    /// Native Grasshopper objects that NativeControls supports and that at least one dashboard
    /// lists in NativeInputs.
    /// </summary>
    private static IEnumerable<IGH_DocumentObject> PublishedNative => doc?.Objects
        .Where(o => NativeControls.Supports(o) && Dashboards.Any(d => d.State.NativeInputs.Contains(o.InstanceGuid.ToString())))
        ?? Array.Empty<IGH_DocumentObject>();

    /// <summary>
    /// Native objects, and dashboards themselves, belong to a dashboard only through its
    /// NativeInputs list.
    /// </summary>
    public static bool Includes(DashboardComponent owner, IGH_DocumentObject obj) {
        if (obj is not WidgetComponent widget || widget is DashboardComponent)
            return owner.State.NativeInputs.Contains(obj.InstanceGuid.ToString());
        // Widget components belong to every dashboard until it keeps an explicit membership set.
        return owner.State.WidgetIds?.Contains(obj.InstanceGuid.ToString()) ?? true;
    }

    /// <summary>
    /// Decides whether a command's component belongs to the dashboard the command names.
    /// </summary>
    private static bool TargetInDashboard(Command c) {
        DashboardComponent? owner = Owner(c.DashboardId);
        // Preview windows have no dashboard. An image request from an open preview names the
        // preview itself as both dashboard and component, and is accepted on that basis.
        if (c.Type == "requestGalleryAsset" && c.DashboardId == c.ComponentId && c.DashboardId != null && previewIds.Contains(c.DashboardId)) return true;
        if (owner == null) return false;
        // The target is either the dashboard itself or an object in the attached document that the
        // dashboard includes.
        return owner.InstanceGuid.ToString() == c.ComponentId ||
            (doc?.Objects.Any(o => o.InstanceGuid.ToString() == c.ComponentId && Includes(owner, o)) ?? false);
    }

    /// <summary>
    /// A null ID opens the default dashboard. Publish afterwards makes sure the new window receives
    /// a snapshot.
    /// </summary>
    public static void OpenDashboard(string? id) {
        OnIdle(null, EventArgs.Empty);
        DashboardComponent? owner = Owner(id);
        if (owner == null) return;
        HostLink.OpenDashboard?.Invoke(session, id, PanelTitle(owner, Dashboards.ToArray()), owner.Dockable);
        Publish();
    }

    /// <summary>
    /// Uses the object's own document rather than the attached one. A position of -1 appends items;
    /// otherwise items are inserted in order, with position advancing after each insert.
    /// </summary>
    public static void AppendPublishItems(System.Windows.Forms.ToolStripDropDown menu, IGH_DocumentObject obj, int position = -1) {
        GH_Document? document = obj.OnPingDocument();
        DashboardComponent[] owners = document?.Objects.OfType<DashboardComponent>().ToArray()
            ?? Array.Empty<DashboardComponent>();
        // Batch items are offered only when the clicked object is itself selected, and only for
        // selected objects that can be published.
        IGH_DocumentObject[] selected = obj.Attributes?.Selected == true
            ? document?.Objects.Where(o => o.Attributes?.Selected == true && CanPublishInput(o)).ToArray()
            ?? Array.Empty<IGH_DocumentObject>()
            : Array.Empty<IGH_DocumentObject>();
        // With no dashboard in the document, a single item creates one next to the object when
        // clicked.
        if (owners.Length == 0) {
            var command = new System.Windows.Forms.ToolStripMenuItem("Publish to Panel 1");
            command.Click += (_, _) => SetPublished(obj, true);
            if (position < 0) menu.Items.Add(command); else menu.Items.Insert(position++, command);
            if (selected.Length > 1) AddBatchItem(menu, selected, null, "Panel 1", position);
            return;
        }
        foreach (var owner in owners) {
            string title = PanelTitle(owner, owners);
            var item = new System.Windows.Forms.ToolStripMenuItem("Publish to " + title) {
                Checked = Includes(owner, obj),
                Enabled = owner.ConfigurationAvailable
            };
            item.ToolTipText = "Publish this control to this window. It can appear in multiple windows.";
            string id = owner.InstanceGuid.ToString();
            // The click toggles based on membership at click time, not when the menu was built.
            item.Click += (_, _) => SetPublished(obj, !Includes(owner, obj), id);
            if (position < 0) menu.Items.Add(item); else menu.Items.Insert(position++, item);
            // Each panel's batch item is inserted directly after that panel's single item.
            if (selected.Length > 1) AddBatchItem(menu, selected, owner, title,
                position < 0 ? -1 : position++);
        }
    }

    /// <summary>
    /// Native controls that NativeControls supports, plus widgets whose view kind is one of the
    /// listed input kinds.
    /// </summary>
    private static bool CanPublishInput(IGH_DocumentObject obj) =>
        NativeControls.Supports(obj) || obj is WidgetComponent { View.Kind: "number" or "toggle" or "button" or "textInput" or "checklist"
            or "dropdown" or "sequence" or "filePicker" or "folderPicker" or "geometryPicker" };

    // Publish honestly reports what it can add. It never implicitly removes an existing card.
    private static void AddBatchItem(System.Windows.Forms.ToolStripDropDown menu, IGH_DocumentObject[] selected,
        DashboardComponent? owner, string title, int position) {
        // Enabled when a new dashboard would be created (owner is null), or when the dashboard is
        // configurable and at least one selected input is not yet in it.
        var item = new System.Windows.Forms.ToolStripMenuItem($"Publish {selected.Length} selected inputs to {title}") {
            Enabled = owner == null || (owner.ConfigurationAvailable && selected.Any(o => !Includes(owner, o))),
            ToolTipText = "Adds eligible selected inputs together. Already published inputs are left in place."
        };
        string? id = owner?.InstanceGuid.ToString();
        item.Click += (_, _) => PublishSelectedInputs(selected, id);
        if (position < 0) menu.Items.Add(item); else menu.Items.Insert(position, item);
    }

    // One multi-target command. Selection order is stable, de-duplicated by immutable object GUID,
    // and closes the menu before its single undoable effect. Layout cards are never removed here.
    public static void PublishSelectedInputs(IReadOnlyList<IGH_DocumentObject> targets, string? dashboardId) {
        // Batches need at least two distinct objects, all in the attached document and all
        // publishable; otherwise nothing is scheduled.
        OnIdle(null, EventArgs.Empty);
        GH_Document? current = doc;
        long token = generation;
        IGH_DocumentObject[] selected = targets.DistinctBy(o => o.InstanceGuid).ToArray();
        if (selected.Length < 2 || current == null || selected.Any(o => o.OnPingDocument() != current ||
            !current.Objects.Contains(o) || !CanPublishInput(o))) return;
        // The edit runs in a solution scheduled 10 ms later. The document, generation and each
        // object's membership are checked again there because any of them may have changed.
        current.ScheduleSolution(10, d => {
            OnIdle(null, EventArgs.Empty);
            if (d != doc || token != generation || !d.Enabled || !GH_Document.EnableSolutions ||
                selected.Any(o => o.OnPingDocument() != d || !d.Objects.Contains(o))) return;
            DashboardComponent? owner = Owner(dashboardId);
            if (owner == null) {
                // A named dashboard that has disappeared cancels the batch. A null ID creates a
                // dashboard offset 160 left and 80 up from the first selected object, with an
                // empty explicit membership set so it shows only what is added below.
                if (dashboardId != null) return;
                owner = new DashboardComponent();
                owner.CreateAttributes();
                owner.Attributes.Pivot = new(selected[0].Attributes.Pivot.X - 160,
                    selected[0].Attributes.Pivot.Y - 80);
                owner.State.WidgetIds = new();
                d.UndoUtil.RecordAddObjectEvent("Publish selected inputs to MinoTo", owner);
                d.AddObject(owner, false);
            } else {
                // When every selected object is already included, no undo record is written and
                // nothing changes.
                if (!owner.ConfigurationAvailable || selected.All(o => Includes(owner, o))) return;
                owner.RecordUndoEvent("Publish selected inputs to " + owner.DashboardName);
                // A null WidgetIds means every widget belongs. It is filled with all current
                // non-dashboard widgets before the first explicit add, so switching to an explicit
                // set hides nothing that was shown.
                owner.State.WidgetIds ??= Components.Where(c => c is not DashboardComponent).Select(c => c.InstanceGuid.ToString()).ToHashSet();
            }
            foreach (var obj in selected) {
                if (obj is WidgetComponent) {
                    owner.State.WidgetIds!.Add(obj.InstanceGuid.ToString());
                } else {
                    owner.State.NativeInputs.Add(obj.InstanceGuid.ToString());
                }
            }
            d.Modified();
            owner.ExpireSolution(false);
            // The dashboard window is opened or focused after the edit so the result is visible.
            HostLink.OpenDashboard?.Invoke(session, owner.InstanceGuid.ToString(), owner.DashboardName, owner.Dockable);
        });
    }

    /// <summary>
    /// Browser targets are any widget of the attached document, dashboards included, or any
    /// published native control.
    /// </summary>
    private static bool TargetExists(string id) =>
        Components.Any(c => c.InstanceGuid.ToString() == id) ||
        PublishedNative.Any(c => c.InstanceGuid.ToString() == id);

    public static bool IsPublished(IGH_DocumentObject obj) =>
        obj.OnPingDocument()?.Objects.OfType<DashboardComponent>().Any(d => Includes(d, obj)) ?? false;

    /// <summary>
    /// Runs a canvas-side edit as one undoable step in a solution 10 ms later. The step is undo
    /// record, then mutation, then Modified, then expiry. The target must still be in the attached
    /// document, solutions must be enabled, and a widget must be configurable. Exceptions are
    /// written to the Rhino command line instead of being rethrown.
    /// </summary>
    public static void ScheduleCanvasEdit(GH_DocumentObject target, string name, Action mutation) {
        OnIdle(null, EventArgs.Empty);
        GH_Document? current = doc;
        long token = generation;
        if (current == null || target.OnPingDocument() != current || !GH_Document.EnableSolutions || !current.Enabled) return;
        current.ScheduleSolution(10, d => {
            OnIdle(null, EventArgs.Empty);
            if (doc != d || token != generation || !d.Objects.Contains(target) ||
                !d.Enabled || !GH_Document.EnableSolutions || target is WidgetComponent { ConfigurationAvailable: false }) return;
            try { target.RecordUndoEvent(name); mutation(); d.Modified(); target.ExpireSolution(false); }
            catch (Exception ex) { Rhino.RhinoApp.WriteLine("MinoTo: " + ex.Message); }
        });
    }

    // High-level Canvas publish command. Publishing into a document without a dashboard creates one
    // beside the target.
    public static void SetPublished(IGH_DocumentObject target, bool published) => SetPublished(target, published, null);

    /// <summary>
    /// Dashboards cannot be published into each other, and unsupported native objects are ignored.
    /// </summary>
    public static void SetPublished(IGH_DocumentObject target, bool published, string? dashboardId) {
        OnIdle(null, EventArgs.Empty);
        GH_Document? current = doc;
        long token = generation;
        if (current == null || !current.Objects.Contains(target) || target is DashboardComponent ||
            (target is not WidgetComponent && !NativeControls.Supports(target))) return;
        current.ScheduleSolution(10, d => {
            OnIdle(null, EventArgs.Empty);
            if (d != doc || token != generation || !d.Objects.Contains(target) ||
                !d.Enabled || !GH_Document.EnableSolutions) return;
            DashboardComponent? owner = Owner(dashboardId);
            if (owner == null) {
                // Unpublishing with no dashboard, or targeting a named dashboard that has gone,
                // does nothing.
                if (!published || dashboardId != null) return;
                owner = new DashboardComponent();
                owner.CreateAttributes();
                owner.Attributes.Pivot = new(target.Attributes.Pivot.X - 160, target.Attributes.Pivot.Y - 80);
                // A new dashboard lists only the target: a widget through a one-item WidgetIds
                // set, a native control through NativeInputs.
                if (target is WidgetComponent) owner.State.WidgetIds = new() { target.InstanceGuid.ToString() };
                else owner.State.NativeInputs.Add(target.InstanceGuid.ToString());
                d.UndoUtil.RecordAddObjectEvent("Publish to MinoTo", owner);
                d.AddObject(owner, false);
            } else {
                if (!owner.ConfigurationAvailable) return;
                owner.RecordUndoEvent((published ? "Publish to " : "Unpublish from ") + owner.DashboardName);
                // Widgets use the dashboard's WidgetIds, created from all current non-dashboard
                // widgets when null (as in PublishSelectedInputs). Native controls use
                // NativeInputs.
                var ids = target is WidgetComponent
                    ? owner.State.WidgetIds ?? (owner.State.WidgetIds = Components.Where(c => c is not DashboardComponent)
                        .Select(c => c.InstanceGuid.ToString()).ToHashSet())
                    : owner.State.NativeInputs;
                if (published) ids.Add(target.InstanceGuid.ToString());
                else ids.Remove(target.InstanceGuid.ToString());
            }
            d.Modified();
            owner.ExpireSolution(false);
            // The window opens only when publishing, not when unpublishing.
            if (published) HostLink.OpenDashboard?.Invoke(session, owner.InstanceGuid.ToString(),
                owner.DashboardName, owner.Dockable);
        });
    }

    /// <summary>
    /// Throws when the dashboard has been removed, so the caller receives an error instead of a
    /// dashboard-less snapshot.
    /// </summary>
    public static string SnapshotForDashboard(string id) => BuildSnapshot(Owner(id)
        ?? throw new InvalidDataException("Dashboard removed."));

    // Its initial snapshot is independent of the dashboard status.
    public static void OpenPreview(string id) {
        // Only output-type widgets of the attached document can be previewed, and only while the
        // active canvas shows that document.
        OnIdle(null, EventArgs.Empty);
        var source = Components.SingleOrDefault(c => c is OutputComponent or JsonComponent or ImagePreviewComponent
            or ImageGalleryComponent or SankeyComponent && c.InstanceGuid.ToString() == id);
        if (source == null || doc == null || Instances.ActiveCanvas?.Document != doc) return;
        // Registering the ID makes Publish include this preview. The window receives its first
        // snapshot from the Publish call below.
        previewIds.Add(id);
        HostLink.OpenPreview?.Invoke(session, id, source.View.Label);
        Publish();
    }

    // One-widget immutable snapshot. It deliberately excludes Layout and management state.
    private static string PreviewSnapshot(WidgetComponent source) {
        Snapshot full = new("snapshot", 1, session, generation, revision,
            doc?.DisplayName ?? "", GH_Document.EnableSolutions && doc?.Enabled == true,
            [source.View], new Layout(), source.InstanceGuid.ToString(), null, source.View.Label,
            new List<DashboardInfo>(), false, false, true);
        string json = Json.Write(full);
        // The limit is measured in UTF-8 bytes of the serialized JSON. Above Protocol.MaxBytes,
        // the widget list is emptied and a warning is sent instead.
        if (System.Text.Encoding.UTF8.GetByteCount(json) <= Protocol.MaxBytes) return json;
        return Json.Write(full with { Widgets = new(),
            Warning = "Preview exceeds the 2 MiB display limit. Reduce data upstream." });
    }

    private static string BuildSnapshot(DashboardComponent? owner) {
        // With no dashboard, every non-dashboard widget is included but no native control is,
        // because the native filter requires an owner.
        List<Widget> widgets = Components.Where(c => c is not DashboardComponent && (owner == null || Includes(owner, c))).Select(c => c.View).ToList();
        foreach (var input in PublishedNative.Where(n => owner != null && Includes(owner, n))) {
            // A native control that cannot be read becomes an error widget, so one bad control
            // does not fail the whole snapshot.
            try { widgets.Add(NativeControls.Read(input, revision)); }
            catch (Exception ex) { widgets.Add(new Widget { Id = input.InstanceGuid.ToString(), Native = true, Label = input.NickName, Error = ex.Message }); }
        }
        // Notice priority is dashboard error, then warning, then tab notice. With no dashboard, a
        // hint to add one is shown.
        string? notice = owner != null
            ? owner.View.Error ?? owner.View.Warning ?? owner.TabNotice
            : "Add an Eldato Panel or Window to save layout and style.";
        // Editing inside a cluster overrides any other notice.
        if (Instances.ActiveCanvas?.Document?.Nested == true) notice = "Return to the top-level definition. Cluster editing is not supported.";
        Layout layout = owner?.State.Layout ?? new();
        // Only placements of widgets actually present in this snapshot are sent. A placement for a
        // removed or unpublished control stays stored but is not shown.
        var liveIds = widgets.Select(w => w.Id).ToHashSet();
        var ownedLayout = new Layout {
            Theme = layout.Theme, AccentColor = layout.AccentColor, ColorPalette = layout.ColorPalette.ToList(),
            LogoDataUrl = layout.LogoDataUrl, Density = layout.Density, Corners = layout.Corners,
            TextSize = layout.TextSize, CardStyle = layout.CardStyle, Preset = layout.Preset,
            Tabs = layout.Tabs, Sections = layout.Sections,
            Widgets = layout.Widgets.Where(p => liveIds.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)
        };
        DashboardComponent[] owners = Dashboards.ToArray();
        // The flag owner == Dashboard tells the browser whether this is the default dashboard.
        Snapshot immutable = new("snapshot", 1, session, generation, revision,
            doc?.DisplayName ?? "No Grasshopper definition", GH_Document.EnableSolutions && doc?.Enabled == true,
            widgets, ownedLayout, owner?.InstanceGuid.ToString(), notice,
            owner == null ? "Panel" : PanelTitle(owner, owners),
            owners.Select(d => new DashboardInfo(d.InstanceGuid.ToString(), PanelTitle(d, owners), d.Dockable)).ToList(),
            owner == Dashboard, owner?.TabsWired ?? false, false);
        string json = Json.Write(immutable);
        // Oversized dashboards keep their layout but send no widgets, together with a warning.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > Protocol.MaxBytes)
            json = Json.Write(immutable with { Widgets = new(),
                Warning = "The dashboard exceeds the 2 MiB display limit. Reduce data upstream." });
        return json;
    }

    public static void Publish() {
        // Previews first: open IDs are pruned to existing components, the preview registry is
        // sent, then one snapshot per open preview.
        DashboardComponent[] owners = Dashboards.ToArray();
        WidgetComponent[] previews = Components.Where(c => c is OutputComponent or JsonComponent or ImagePreviewComponent or ImageGalleryComponent or SankeyComponent).ToArray();
        previewIds.IntersectWith(previews.Select(c => c.InstanceGuid.ToString()));
        HostLink.PreviewRegistry?.Invoke(session, previews.Select(c => new DashboardInfo(c.InstanceGuid.ToString(), c.View.Label, false)).ToArray());
        foreach (var preview in previews.Where(c => previewIds.Contains(c.InstanceGuid.ToString()))) HostLink.Publish(PreviewSnapshot(preview));
        HostLink.DashboardRegistry?.Invoke(session, owners.Select(d => new DashboardInfo(d.InstanceGuid.ToString(), PanelTitle(d, owners), d.Dockable)).ToArray());
        // After the dashboard registry, each widget is told the current default dashboard. The
        // default snapshot is stored in CurrentSnapshot and sent, then every other dashboard's
        // snapshot follows.
        foreach (var component in Components) component.UpdateStudioStatus(Dashboard);
        CurrentSnapshot = BuildSnapshot(Dashboard);
        HostLink.Publish(CurrentSnapshot);
        foreach (var owner in owners.Where(d => d != Dashboard)) HostLink.Publish(BuildSnapshot(owner));
    }

    // All browser input crosses this message boundary. Commands are queued FIFO; each critical
    // postcondition and mutation is checked immediately before expiring its target.
    public static void Receive(string json) => Rhino.RhinoApp.InvokeOnUiThread(() => Handle(json));

    private static void Handle(string json) {
        Command? c = null;
        // The message ID is extracted before full parsing, so a malformed message can still be
        // rejected against its ID.
        string raw = Protocol.MessageId(json);
        try {
            c = Protocol.Parse(json);
            OnIdle(null, EventArgs.Empty);
            // "ready" only requests a fresh set of snapshots and skips all validation.
            if (c.Type == "ready") { Publish(); return; }
            if (doc == null) throw new InvalidDataException("Open a Grasshopper definition first.");
            // Every other command is validated against the current session, generation, revision,
            // target existence and enabled state before it is routed.
            Protocol.ValidateContext(c, session, generation, revision, TargetExists(c.ComponentId), GH_Document.EnableSolutions && doc.Enabled);
            // Opening a dashboard has no document effect, so it bypasses the ID cache and the
            // queue.
            if (c.Type == "openDashboard") {
                if (Owner(c.ComponentId) == null) throw new InvalidDataException("Dashboard removed.");
                OpenDashboard(c.ComponentId);
                return;
            }
            if (c.DashboardId != null && !TargetInDashboard(c)) throw new InvalidDataException("This control is not published to this dashboard.");
            // Image requests are routed before the ID cache, so they are neither de-duplicated nor
            // cached.
            if (c.Type == "requestGalleryAsset") { QueueGalleryAsset(c); return; }
            // A repeated ID resends its cached ack if one exists. Otherwise the original is still
            // in flight and the duplicate is dropped silently.
            if (seen.Contains(c.MessageId)) {
                if (results.TryGetValue(c.MessageId, out string? previous)) HostLink.Publish(previous);
                return;
            }
            // Picker commands must carry an empty object payload; the host supplies the selection.
            // A payload that is not an object makes EnumerateObject throw, and the command is
            // rejected.
            if (c.Type is "pickGeometry" or "clearGeometry" or "pickPath" or "clearPath" &&
                c.Payload.EnumerateObject().Any()) throw new InvalidDataException("Picker commands accept no browser-supplied object IDs, path or filter.");
            // Commands and picker requests together are capped at 128.
            if (pending.Count + pickerRequests.Count >= 128) throw new InvalidDataException("Input queue is full. Wait for the current solution.");
            // The ID is recorded only after all checks pass, so Reply caches acks only for
            // accepted IDs.
            seen.Add(c.MessageId);
            seenOrder.Enqueue(c.MessageId);
            // Eviction is oldest first. Adding the 513th ID removes the first one and its cached
            // ack, so that ID would then be treated as new.
            while (seenOrder.Count > 512) { string oldest = seenOrder.Dequeue(); seen.Remove(oldest); results.Remove(oldest); }
            // Picker commands are only queued here. OnPickerIdle opens the native UI later,
            // outside this UI-thread callback.
            if (c.Type == "pickGeometry") {
                if (Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) is not GeometryPickerComponent) throw new InvalidDataException("This component is not a geometry picker.");
                pickerRequests.Enqueue(c);
                return;
            }
            if (c.Type == "pickPath") {
                if (Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) is not PathPickerComponent)
                    throw new InvalidDataException("This component is not a path picker.");
                pickerRequests.Enqueue(c);
                return;
            }
            // A newer setInput replaces every queued one for the same component and child key (two
            // missing child keys count as equal). Each replaced command is acked as "superseded",
            // so only the latest value is applied. next is read before removal so the walk
            // continues.
            if (c.Type == "setInput") {
                var queued = pending.First;
                while (queued != null) {
                    var next = queued.Next;
                    if (queued.Value.Command.Type == "setInput" && queued.Value.Command.ComponentId == c.ComponentId && ChildKey(queued.Value.Command) == ChildKey(c)) {
                        Reply(queued.Value.Command.MessageId, "superseded"); pending.Remove(queued);
                    }
                    queued = next;
                }
            }
            pending.AddLast(new Pending(c));
            Schedule();
        } catch (Exception ex) { Reply(c?.MessageId ?? raw, "rejected", ex.Message); }
    }

    public static int ActiveGalleryRequests => activeGalleryRequests;

    /// <summary>
    /// Used both to validate a request when it is queued and to revalidate it before and after
    /// loading, so a changed gallery or version makes the request fail.
    /// </summary>
    private static string ResolveImageAsset(WidgetComponent component, int index, string? version, bool expanded)
        => component switch {
            ImageGalleryComponent gallery => gallery.ResolveAsset(index, version, expanded),
            ImagePreviewComponent preview => preview.ResolveAsset(index, version, expanded),
            _ => throw new InvalidDataException("No image resource on this component.")
        };

    // Validate an image target synchronously, then queue bounded asynchronous loading.
    private static void QueueGalleryAsset(Command c) {
        // The cap counts only queued requests; in-flight loads are counted separately.
        if (galleryRequests.Count >= 16) throw new InvalidDataException("Gallery loading queue is full. Try again shortly.");
        ImageAssetRequest request = ImageAssetRequest.Parse(c.Payload);
        WidgetComponent component = Components.SingleOrDefault(g => g.InstanceGuid.ToString() == c.ComponentId
            && g is ImageGalleryComponent or ImagePreviewComponent) ?? throw new InvalidDataException("Image component removed.");
        // The path is resolved synchronously, so an invalid index or version is rejected at once
        // through Handle's catch.
        string path = ResolveImageAsset(component, request.Index, request.Version, request.Expanded);
        galleryRequests.Enqueue(new(c, component, request.Version, request.Index, request.Expanded, path));
    }

    private static void OnGalleryIdle(object? sender, EventArgs args) {
        // Starts loads until two are in flight. Each load is not awaited here; the counter is
        // decremented in its UI-thread continuation. The started check stops draining after
        // shutdown.
        while (started && activeGalleryRequests < 2 && galleryRequests.TryDequeue(out GalleryRequest? request)) {
            activeGalleryRequests++;
            _ = LoadGalleryAsset(request);
        }
    }

    private static async Task LoadGalleryAsset(GalleryRequest r) {
        ImagePreviewData data;
        try {
            // The context is revalidated before loading because the request may have waited in the
            // queue across document changes.
            Protocol.ValidateContext(r.Command, session, generation, revision, TargetExists(r.Command.ComponentId), GH_Document.EnableSolutions && doc?.Enabled == true);
            if (r.Command.DashboardId != null && !TargetInDashboard(r.Command)) throw new InvalidDataException("Gallery is no longer published here.");
            if (Components.FirstOrDefault(c => c.InstanceGuid.ToString() == r.Command.ComponentId) != r.Component) throw new InvalidDataException("Image component changed.");
            ResolveImageAsset(r.Component, r.Index, r.Version, r.Expanded);
            // Any validation or load failure becomes error data rather than an exception, so the
            // browser still gets a reply. Without a host loader, the reply is an error.
            data = HostLink.RequestGalleryAsset is { } request ? await request(r.Path, r.Expanded).ConfigureAwait(true)
                : new("error", "Image host is unavailable.");
        } catch (Exception ex) {
            data = new("error", ex.Message);
        }
        Rhino.RhinoApp.InvokeOnUiThread(() => {
            // The slot is released first, before any check can return, so a dropped result never
            // reduces capacity.
            activeGalleryRequests--;
            try {
                Protocol.ValidateContext(r.Command, session, generation, revision, TargetExists(r.Command.ComponentId), GH_Document.EnableSolutions && doc?.Enabled == true);
                if (r.Command.DashboardId != null && !TargetInDashboard(r.Command)) return;
                if (Components.FirstOrDefault(c => c.InstanceGuid.ToString() == r.Command.ComponentId) != r.Component) return;
                ResolveImageAsset(r.Component, r.Index, r.Version, r.Expanded);
                // Results are sent as a galleryAsset message carrying the browser's requestId, not
                // as an ack, so they never enter the reply cache.
                HostLink.Publish(Json.Write(new { type = "galleryAsset", messageId = r.Command.MessageId,
                    protocolVersion = 1, sessionId = session, generation, componentId = r.Command.ComponentId,
                    version = r.Version, index = r.Index, expanded = r.Expanded,
                    requestId = r.Command.Payload.GetProperty("requestId").GetString(), data }));
            } catch {
                // A stale host request is intentionally dropped.
            }
        });
    }

    /// <summary>
    /// Automatic marks timer-generated sequence steps: they record no undo, send no ack, and stop
    /// their sequence on failure. Geometry carries the native selection into Schedule.
    /// </summary>
    private sealed record Pending(Command Command, bool Automatic = false, GeometrySelection? Geometry = null);
    /// <summary>
    /// Keeps the component instance and resolved path so the loader can detect a replaced component
    /// and load exactly what was validated.
    /// </summary>
    private sealed record GalleryRequest(Command Command, WidgetComponent Component, string? Version,
        int Index, bool Expanded, string Path);

    private static void OnPickerIdle(object? sender, EventArgs args) {
        // One native picker at a time.
        if (pickerOpen || !pickerRequests.TryDequeue(out Command? command)) return;
        // Only the two picker types are ever queued, so anything other than geometry is a path
        // request.
        if (command.Type == "pickGeometry") OpenGeometryPicker(command);
        else OpenPathDialog(command);
    }

    private static void OpenGeometryPicker(Command c) {
        try {
            // Before opening Rhino's picker, the command is revalidated. The picker itself was
            // just found, so existence is passed as true.
            var picker = Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) as GeometryPickerComponent
                ?? throw new InvalidDataException("Picker removed.");
            Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && doc?.Enabled == true);
            if (!picker.ConfigurationAvailable || (c.DashboardId != null && !TargetInDashboard(c)))
                throw new InvalidDataException("Picker is no longer available here.");
            // Selection needs an open Rhino model; its runtime serial number tells the host which
            // model to pick from.
            uint docId = (Rhino.RhinoDoc.ActiveDoc ?? throw new InvalidDataException("Open a Rhino model first.")).RuntimeSerialNumber;
            var pick = HostLink.PickGeometry ?? throw new InvalidDataException("Native geometry picker is unavailable.");
            // The native pane is owned by Rhino. Revalidated IDs are authoritative if the user moves
            // the Studio widget between the snapshot and Rhino selection completion.
            pickerOpen = true;
            // Blocks until the user finishes; a null result means the user cancelled.
            GeometrySelection? selection = pick(docId);
            // The Grasshopper document may have changed during the modal selection, so attachment
            // is refreshed and the command revalidated.
            OnIdle(null, EventArgs.Empty);
            Protocol.ValidateContext(c, session, generation, revision, TargetExists(c.ComponentId), GH_Document.EnableSolutions && doc?.Enabled == true);
            // Browsers and DocumentIds may change while Rhino owns the normal modal selection loop.
            // Revalidate the target before rendering geometry from a cancelled/late native result.
            if (c.DashboardId != null && !TargetInDashboard(c)) throw new InvalidDataException("Picker was unpublished while selecting.");
            // Cancellation is acked only after the revalidation above, so a stale cancel is
            // rejected instead.
            if (selection == null) { Reply(c.MessageId, "cancelled"); return; }
            if (picker != Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId))
                throw new InvalidDataException("Picker changed while selecting.");
            // The selection is validated here so an unusable result is rejected at once. Schedule
            // prepares it again when the command is applied.
            picker.PrepareSelection(selection);
            pending.AddLast(new Pending(c, Geometry: selection));
            Schedule();
        } catch (Exception ex) {
            Reply(c.MessageId, "rejected", ex.Message);
        } finally { pickerOpen = false; }
    }

    /// <summary>
    /// completed always runs exactly once: immediately when the picker is not in the attached
    /// document, otherwise at the start of the scheduled callback before any staleness check.
    /// </summary>
    internal static void ScheduleGeometryRefresh(GH_Component picker, Action completed) {
        GH_Document? current = doc;
        long token = generation;
        if (current == null || picker.OnPingDocument() != current) { completed(); return; }
        current.ScheduleSolution(10, _ => {
            completed();
            if (doc != current || token != generation || !current.Objects.Contains(picker) ||
                !current.Enabled || !GH_Document.EnableSolutions) return;
            picker.ExpireSolution(recompute: false);
        });
    }

    private static void OpenPathDialog(Command c) {
        try {
            var picker = Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) as PathPickerComponent
                ?? throw new InvalidDataException("Picker removed.");
            Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && doc?.Enabled == true);
            if (!picker.ConfigurationAvailable || (c.DashboardId != null && !TargetInDashboard(c)))
                throw new InvalidDataException("Picker is no longer available in this panel.");
            var pick = HostLink.PickPath ?? throw new InvalidDataException("Native picker host is unavailable.");
            pickerOpen = true;
            // The dialog starts from the picker's folder and current value (empty when the value
            // is not a string) and uses its extension filter.
            string? selection = pick(new(picker.Folder, picker.View.Value as string ?? "", picker.View.ExtensionFilter));
            OnIdle(null, EventArgs.Empty);
            Protocol.ValidateContext(c, session, generation, revision, TargetExists(c.ComponentId), GH_Document.EnableSolutions && doc?.Enabled == true);
            if (c.DashboardId != null && !TargetInDashboard(c))
                throw new InvalidDataException("Picker was unpublished while the dialog was open.");
            if (selection == null) { Reply(c.MessageId, "cancelled"); return; }
            (Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) as PathPickerComponent
                ?? throw new InvalidDataException("Picker removed.")).ValidateSelection(selection);
            // The host-chosen path replaces the empty browser payload as {value: path}; Schedule's
            // pickPath branch reads it from there.
            pending.AddLast(new Pending(c with { Payload = JsonSerializer.SerializeToElement(new { value = selection }) }));
            Schedule();
        } catch (Exception ex) { Reply(c.MessageId, "rejected", ex.Message); }
        finally { pickerOpen = false; }
    }

    /// <summary>
    /// The child key is null when the payload has no childId, so commands for the same component
    /// without a child compare equal.
    /// </summary>
    private static string? ChildKey(Command c) =>
        c.Payload.TryGetProperty("childId", out var v) ? v.GetString() : null;

    // Automatic sequence requests are ordinary queued commands. They never run while another command
    // or solution is active, never enter the cache, and are rechecked when applied.
    private static void Tick(object? sender, EventArgs args) {
        OnIdle(null, EventArgs.Empty);
        if (doc == null) return;
        // Playback stops as soon as solutions are disabled, rather than queuing steps that could
        // not apply.
        if (!GH_Document.EnableSolutions || !doc.Enabled) {
            foreach (var sequence in Components.OfType<SequenceComponent>()) sequence.Stop();
            return;
        }
        // No step is queued while a command, a scheduled callback or a pulse reset is outstanding,
        // so steps never interleave with other work.
        if (scheduled || pending.Count > 0 || resets.Count > 0) return;
        foreach (var sequence in Components.OfType<SequenceComponent>())
            foreach (Widget playing in sequence.PlayingViews.Where(sequence.IsDue)) {
                JsonElement payload = JsonSerializer.SerializeToElement(new { action = "next",
                    childId = playing.Id, structureVersion = sequence.View.StructureVersion });
                // Each step gets a fresh message ID and the current session, generation and
                // revision, so it passes the same validation as a browser command.
                pending.AddLast(new Pending(new(1, Guid.NewGuid().ToString(), session, generation, revision,
                    "sequenceAction", sequence.InstanceGuid.ToString(), payload), Automatic: true));
            }
        Schedule();
    }

    // Exactly one Grasshopper event applies all currently queued commands. The target is validated
    // again inside that event; validation before scheduling may become stale after an earlier command.
    private static void Schedule() {
        // Nothing is scheduled when a callback is already outstanding, no document is attached, or
        // there is no work.
        if (scheduled || doc == null || (pending.Count == 0 && resets.Count == 0 && nativeResets.Count == 0)) return;
        scheduled = true;
        GH_Document current = doc;
        long token = generation;
        // The callback runs in a solution scheduled 10 ms later.
        current.ScheduleSolution(10, d => {
            // A callback from an earlier document exits without clearing scheduled; Detach has
            // already reset it.
            if (d != doc || token != generation) return;
            scheduled = false;
            // OnIdle may attach a different document, so the token check is repeated after it.
            OnIdle(null, EventArgs.Empty);
            if (d != doc || token != generation) return;
            // Reset this backend-owned momentary writer however the solve ended. The expiry schedules
            // another edited solution; if that reset is discarded, the non-scheduled branch runs below
            // and continues draining commands queued while the momentary writer was active.
            if (resets.Count > 0) {
                foreach (var button in resets.Where(b => d.Objects.Contains(b))) {
                    button.ResetPulse();
                    button.ExpireSolution(recompute: false);
                }
                resets.Clear();
                return;
            }
            // Browser-pressed native Buttons are released and expired. Returning here lets that
            // solve finish, and its SolutionEnd schedules the next command.
            if (nativeResets.Count > 0) {
                foreach (var button in nativeResets) {
                    button.ButtonDown = false;
                    if (d.Objects.Contains(button)) button.ExpireSolution(recompute: false);
                }
                nativeResets.Clear();
                return;
            }
            if (pending.First == null) return;
            // The command is removed before it is applied, so a failure cannot leave it at the
            // head of the queue.
            Pending e = pending.First.Value;
            pending.RemoveFirst();
            Command c = e.Command;
            try {
                // Membership is checked again because an earlier command may have unpublished the
                // target. Automatic steps carry no dashboard ID.
                if (!e.Automatic && c.DashboardId != null && !TargetInDashboard(c)) throw new InvalidDataException("This control is no longer published to this dashboard.");
                // Unpublishing removes membership and the stored placement under one undo record
                // on the dashboard. Implicit widget membership is made explicit first, so only
                // this widget leaves.
                if (c.Type == "unpublish") {
                    DashboardComponent owner = Owner(c.DashboardId) ?? throw new InvalidDataException("Panel removed.");
                    IGH_DocumentObject obj = d.Objects.FirstOrDefault(o => o.InstanceGuid.ToString() == c.ComponentId)
                        ?? throw new InvalidDataException("Control removed.");
                    Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && d.Enabled);
                    if (!owner.ConfigurationAvailable || !Includes(owner, obj)) throw new InvalidDataException("Control is not published to this panel.");
                    owner.RecordUndoEvent("Unpublish Studio widget");
                    if (obj is WidgetComponent) {
                        owner.State.WidgetIds ??= Components.Where(w => w is not DashboardComponent)
                            .Select(w => w.InstanceGuid.ToString()).ToHashSet();
                        owner.State.WidgetIds!.Remove(c.ComponentId);
                    } else {
                        owner.State.NativeInputs.Remove(c.ComponentId);
                    }
                    owner.State.Layout.Widgets.Remove(c.ComponentId);
                    d.Modified();
                    owner.ExpireSolution(false);
                    Reply(c.MessageId, "accepted");
                    return;
                }
                // The style source must be the dashboard that sent the command, and it must match
                // the command's component.
                if (c.Type == "applyStyle") {
                    DashboardComponent? source = Owner(c.DashboardId);
                    if (source == null || source.InstanceGuid.ToString() != c.ComponentId || !source.ConfigurationAvailable)
                        throw new InvalidDataException("Style source is unavailable.");
                    Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && d.Enabled);
                    var request = Json.Read<StyleTransfer>(c.Payload.GetRawText());
                    request.Validate();
                    var targets = request.Targets.Select(id => Owner(id)
                        ?? throw new InvalidDataException("A selected Panel or Window was removed.")).ToArray();
                    if (targets.Any(o => !o.ConfigurationAvailable)) throw new InvalidDataException("A selected container is read-only.");
                    // New layouts for all targets are computed before any is assigned, so a
                    // failure in Apply leaves every container unchanged.
                    var results = targets.Select(o => (owner: o, layout: request.Style.Apply(o.State.Layout, request.IncludeLogo))).ToArray();
                    // One undo record holds a generic object action per target, so a single undo
                    // restores all of them.
                    var record = new GH_UndoRecord("Apply Studio style to containers");
                    foreach (var (owner, _) in results) record.AddAction(new GH_GenericObjectAction(owner));
                    d.UndoUtil.RecordEvent(record);
                    foreach (var (owner, layout) in results) {
                        owner.State.Layout = layout;
                        owner.ExpireSolution(false);
                    }
                    d.Modified();
                    Reply(c.MessageId, "accepted");
                    return;
                }
                // Published native controls are handled before widgets.
                IGH_DocumentObject? native = PublishedNative
                    .FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId);
                if (native != null) {
                    Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && d.Enabled);
                    // A native Button press is refused while the button is already down. The
                    // release happens in a later Schedule callback after this solve.
                    if (c.Type == "triggerButton" && native is GH_ButtonObject nativeButton && (Owner(c.DashboardId)?.ConfigurationAvailable ?? false)) {
                        if (nativeButton.ButtonDown) throw new InvalidDataException("The native Button is already pressed.");
                        nativeButton.ButtonDown = true;
                        nativeResets.Add(nativeButton);
                        nativeButton.ExpireSolution(recompute: false);
                        Reply(c.MessageId, "accepted");
                        return;
                    }
                    if (c.Type != "setInput" || Owner(c.DashboardId)?.ConfigurationAvailable != true)
                        throw new InvalidDataException("Unsupported native command.");
                    // The value is prepared before the undo record, so an invalid value is
                    // rejected without recording anything.
                    Action prepared = NativeControls.Prepare(native, c.Payload.GetProperty("value"));
                    native.RecordUndoEvent("MinoTo native edit");
                    prepared();
                    d.Modified();
                    native.ExpireSolution(false);
                    Reply(c.MessageId, "accepted");
                    return;
                }
                WidgetComponent component = Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId)
                    ?? throw new InvalidDataException("Component removed.");
                if (!component.ConfigurationAvailable) throw new InvalidDataException("Configuration is from an unsupported version and is preserved read-only.");
                Protocol.ValidateContext(c, session, generation, revision, true, GH_Document.EnableSolutions && d.Enabled);
                // Each case builds an Action first, so validation failures throw before any undo
                // record or state change.
                Action command;
                switch (c.Type) {
                    case "pickGeometry" when component is GeometryPickerComponent picker:
                        // The geometry comes from the native picker result carried in Pending, not
                        // from the browser.
                        command = picker.PrepareSelection(e.Geometry ?? throw new InvalidDataException("No native selection result."));
                        break;
                    case "clearGeometry" when component is GeometryPickerComponent picker:
                        command = picker.ClearSelection;
                        break;
                    case "pickPath" when component is PathPickerComponent picker:
                        // The path stored by OpenPathDialog is validated again against the current
                        // picker.
                        string selected = picker.ValidateSelection(c.Payload.GetProperty("value").GetString() ?? "");
                        command = () => picker.SetStateValue(selected);
                        break;
                    case "clearPath" when component is PathPickerComponent picker:
                        command = () => picker.SetStateValue("");
                        break;
                    case "selectOutput":
                        command = component.PrepareOutputSelection(c.Payload);
                        break;
                    case "setInput" when component is ChecklistComponent checklist:
                        command = checklist.PrepareSelection(c.Payload.GetProperty("value"));
                        break;
                    case "setInput":
                        command = component.PrepareFamilyCommand(c.Payload,
                            () => component.PrepareInput(Values.Unbox(c.Payload.GetProperty("value"))));
                        break;
                    case "triggerButton" when component is ButtonComponent button:
                        command = component.PrepareFamilyCommand(c.Payload, () => button.Trigger);
                        break;
                    case "sequenceAction" when component is SequenceComponent seq:
                        string action = c.Payload.GetProperty("action").GetString() ?? "";
                        command = component.PrepareFamilyCommand(c.Payload, () => {
                            seq.ValidateAction(action);
                            return () => seq.Action(action);
                        });
                        break;
                    // Layout edits apply only to the dashboard named in the command. Placements
                    // for objects it does not include are dropped, and wired tabs cannot be
                    // renamed from the browser.
                    case "setLayout" when component is DashboardComponent board && board == Owner(c.DashboardId):
                        Layout layout = Json.Read<Layout>(c.Payload.GetRawText());
                        DashboardTabs.AdoptDefaultContent(layout);
                        layout.Validate();
                        if (board.TabsWired && DashboardTabs.DirectoryKey(layout) != DashboardTabs.DirectoryKey(component.State.Layout))
                            throw new InvalidDataException("Tabs are defined by Grasshopper. Edit their names/keys there.");
                        layout.Widgets = layout.Widgets.Where(x => d.Objects.Any(o => o.InstanceGuid.ToString() == x.Key && Includes(board, o)))
                            .ToDictionary(x => x.Key, x => x.Value);
                        command = () => component.State.Layout = layout;
                        break;
                    default:
                        throw new InvalidDataException("Unsupported action for this component.");
                }
                // A button trigger records no undo step and does not mark the document modified,
                // since a pulse is not saved state. Automatic sequence steps also record no undo.
                if (!e.Automatic && c.Type != "triggerButton") component.RecordUndoEvent("MinoTo edit");
                command();
                if (c.Type != "triggerButton") d.Modified();
                component.ExpireSolution(false);
                if (!e.Automatic) Reply(c.MessageId, "accepted");
            } catch (Exception ex) {
                // A failed automatic step stops its sequence instead of sending an ack to a
                // browser that did not send it.
                if (!e.Automatic) Reply(c.MessageId, "rejected", ex.Message); else (Components.FirstOrDefault(w => w.InstanceGuid.ToString() == c.ComponentId) as SequenceComponent)?.Stop();
            }
        });
    }

    private static void Reply(string? id, string status, string? error = null) {
        // Every ack carries the message ID, a status (accepted, superseded, cancelled or rejected)
        // and an optional error text.
        string text = Json.Write(new { type = "ack", messageId = id, status, error });
        // Only already accepted IDs become permanent. A first-time stale or malformed response is not cached.
        if (id != null && seen.Contains(id)) results[id] = text;
        HostLink.Publish(text);
    }
}
