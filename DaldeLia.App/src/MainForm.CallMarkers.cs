/*
 * Wires the call-marking sources (LoTW activity, QRZ.com or HamQTH confirmation, the friends list)
 * into the spectrum view and the call-list window. It also covers the call lookup dialog, the two
 * top-bar toggles, bringing the map window forward, and creating the Softrock source. Background
 * service events reach the UI thread through UiLater, where a per-source queued flag merges a
 * burst of events into one refresh of the view and any open list window. The confirmation service
 * is rebuilt only when the chosen database or its credentials change, and a timer feeds it the
 * newest calls of the list. Many internal members exist only so tests can drive these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using DaldeLia.Core.Diagnostics;
using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using DaldeLia.Core.Logbook;
using DaldeLia.Core.Lookup;
using DaldeLia.Core.Sources;
using DaldeLia.Core.Spots;

namespace DaldeLia.App;

/// <summary>Hauptfenster: Quelle wählen, Start/Stop; v0.8: Propagationskarte als zweites Fenster (Antennen-Symbol).</summary>
public sealed partial class MainForm
{
    /// <summary>v0.9.1: Vordergrund über dem Hauptfenster (per Befehl ausgelöst)</summary>
    private void MapToFront()
    {
        // The counter goes up on every request, even when no map window exists, so a test can see
        // that the command arrived.
        TestMapFronts++;
        var map = _propForm;
        if (map is null || map.IsDisposed) return;
        // BeginInvoke runs the body after the current message, so the captured map is checked
        // again inside because it can be closed or hidden meanwhile; BeginInvoke throws
        // InvalidOperationException once the main window handle is gone.
        try { BeginInvoke(new Action(() =>
        {
            if (map.IsDisposed || !map.Visible) return;
            // A minimized map is restored first, otherwise BringToFront and Activate would leave
            // it invisible.
            if (map.WindowState == FormWindowState.Minimized) map.WindowState = FormWindowState.Normal;
            map.BringToFront();
            map.Activate();
            map.FocusMap();
        })); }
        catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm09.Catch1", ex); } // Thread endet
    }


    /// <summary>v0.9 Testhook: Beispielwerte wie der Demo-Lauf - Fenster wie der Knopf "Liste"</summary>
    internal CallListForm RenderCallListDemo()
    {
        // The demo calls sit at fixed fractions of the visible window, so they land on screen
        // whatever range is shown: with BottomHz 1000 and TopHz 3000 the span is 2000 and OM5M
        // goes to 1000 + 0.18 × 2000 = 1360 Hz.
        RenderDemo();
        var now = DateTime.UtcNow;
        double bot = _view.Window.BottomHz, span = _view.Window.TopHz - bot;
        _callList.UpdateRtty("OM5M", bot + 0.18 * span, 24, true, true, "CQ", now);
        _callList.UpdateRtty("DK2TX", bot + 0.42 * span, 18, true, false, "", now);
        _callList.UpdateRtty("DF3VM", bot + 0.86 * span, 21, true, false, "", now);
        _callList.UpdateRtty("DL5NO", bot + 0.64 * span, 9, false, false, "", now); // RTTY-Dupe
        // The view is told once, after all four updates, so it redraws from the filled list.
        _view.RowsChanged();
        var cf = new CallListForm(_callList, hz => _view.FormatFreq(hz),
          _callList.ExpiryMinutes, e => CallColor(e, false));
        cf.ManualColor = _manualColor;   // v0.8.0: ab Start die gemerkte Modusfarben-Farbe
        // The console line lets a test check the entries and the globe button's state from the
        // output.
        Console.WriteLine("v09 List: " + string.Join(" ", _callList.Entries.Select(e => $"{e.Call}/{e.Mode}/{e.Quality}"))
          + $" | Globe visible {_btnGlobe.Visible}, enabled {_btnGlobe.Enabled}, {_btnGlobe.Width}x{_btnGlobe.Height}");
        return cf;
    }

    /// <summary>
    /// v0.9.1 Logbuchtreffer für die Kurzinfo: erneut vollständig lesen, damit im Programm entfernte QSOs nicht
    /// noch angezeigt werden. Die ADIF-Datei ist klein; beim Lesefehler lieber keinen Logblock zeigen als
    /// den Nachschlagvorgang zu verwerfen.
    /// </summary>
    private static IReadOnlyList<QsoHistoryEntry>? LookupQsos(string call)
    {
        try
        {
            // A missing log file means no log yet, so an empty list is a true "no entries";
            // exceptions other than the two caught below are not handled here.
            string logFile = Path.Combine(UserDataPath.ProfileDir, "logbuch.adi");
            return File.Exists(logFile)
                ? QsoHistory.For(AdifReader.ReadFile(logFile), call)
                : Array.Empty<QsoHistoryEntry>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ZbLog.Ignored("Nachschlagen.QSOs", ex);
            return null; // kein Block statt falschem "keine Einträge"
        }
    }

    /// <summary>
    /// Only one lookup window is kept: a new one replaces the old one at the same screen position.
    /// The outcome may be null, as on the test path.
    /// </summary>
    private void ShowLookupDialog(LookupOutcome? o, string call)
    {
        // The call is normalised before the log search and the actions use it, e.g. " dk2tx "
        // becomes "DK2TX".
        call = call.Trim().ToUpperInvariant();
        var extras = new LookupResultForm.Extras(
          LookupQsos(call),
          LookupRegion.Line(o?.Result));
        var dlg = new LookupResultForm(o, call, LookupActions(call), extras);
        var old = _lookupForm;
        if (old is not null && !old.IsDisposed)
        {
            dlg.StartPosition = FormStartPosition.Manual;
            dlg.Location = old.Location; // am selben Ort, dann das alte schließen
            // Closing the old dialog fires its FormClosed handler while _lookupForm still points
            // to it, so the field is briefly null until the next assignment.
            old.Close();
            old.Dispose();
        }
        _lookupForm = dlg;
        // The reference check stops a late close of an already replaced dialog from clearing the
        // field that now holds the current one.
        dlg.FormClosed += (_, _) => { if (ReferenceEquals(_lookupForm, dlg)) _lookupForm = null; };
        // Shown non-modal with the main window as owner.
        dlg.Show(this);
        LookupShows++;
    }

    /// <summary>
    /// Returns null once the dialog has been disposed, so tests never get a dead form.
    /// </summary>
    internal LookupResultForm? TestLookupForm
        => _lookupForm is { IsDisposed: false } f ? f : null;

    /// <summary>v0.8.0j/02: Zähler der geöffneten Nachschlagfenster (Klick auf ein Rufzeichen)</summary>
    internal int LookupShows { get; private set; }

    internal void TestShowLookup(string call) => ShowLookupDialog(null, call);

    /// <summary>v0.8.0f/04: das Rufzeichen auf der Karte markieren</summary>
    private void MarkOnMap(string call)
    {
        // Nothing is marked without an open map or with a blank call.
        var map = _propForm;
        if (map is null || map.IsDisposed || string.IsNullOrWhiteSpace(call)) return;
        // Stored even in RBN view, where the early return below skips the marking.
        map.HighlightCall = call; // v0.9.1: immer merken
        if (map.RbnView) return; // RBN-Ziele werden dort nicht gezeichnet
        string how = map.MarkFromList(call);
        // An empty answer from the map means nothing worth reporting, so the status line stays
        // unchanged.
        if (how.Length > 0) SetStatus("Map: " + how, 5);
    }

    /// <summary>Die zwei Checkboxen Txt/10 Hz als Glieder der oberen Leiste; das Menü spiegelt ihren Zustand.</summary>
    private ToolStripItem[] BuildTopToggles(ToolStripMenuItem miF10)
    {
        // Kept in a field so SyncTopToggles and the test hooks can read and set the menu item
        // later.
        _miF10Ref = miF10;
        // fester Abstand - ein Platz zwischen "Txt" und "10 Hz" sah nach einem Versehen aus
        _chkTxt.Width = TextWidth("Txt");
        _chkF10.Width = TextWidth("10 Hz");
        _chkTxt.Height = _chkF10.Height = _btnStart.Height; // dieselbe Knopfhöhe wie die übrige Leiste
        _tip.SetToolTip(_chkTxt, "Text: text column (all channels) / Off: Text: one line (TRX frequency)");
        _tip.SetToolTip(_chkF10, "Show frequency to 10 Hz / Off: 100 Hz (spots always 100 Hz)");
        // Runs before the handlers below are attached, so loading the stored state triggers no
        // view change.
        SyncTopToggles();
        // The _toggleSync guard makes a programmatic change do nothing, which breaks the loop menu
        // → checkbox → menu.
        _chkTxt.CheckedChanged += (_, _) => { if (!_toggleSync) SetTextView(_chkTxt.Checked); };
        _chkF10.CheckedChanged += (_, _) => { if (!_toggleSync) miF10.Checked = _chkF10.Checked; };
        // das Menü meldet Änderungen an die Checkbox zurück
        miF10.CheckedChanged += (_, _) => { _toggleSync = true; _chkF10.Checked = miF10.Checked; _toggleSync = false; };

        // Fixed-size hosts with margins of 2 and 4 pixels keep the two checkboxes from being
        // stretched by the strip.
        return new ToolStripItem[] { _hostTxt = new ToolStripControlHost(_chkTxt) { Margin = new Padding(0, 0, 2, 0), AutoSize = false, Size = _chkTxt.Size },
                                     _hostF10 = new ToolStripControlHost(_chkF10) { Margin = new Padding(0, 0, 4, 0), AutoSize = false, Size = _chkF10.Size } };
    }

    /// <summary>Die Checkboxen auf den gemerkten Stand ziehen (oberer Strip und Ansicht-Menü)</summary>
    private void SyncTopToggles()
    {
        _toggleSync = true;
        // The finally block resets the guard even if a setter throws, otherwise later user clicks
        // would be ignored.
        try
        {
            // Any value other than "Textspalte" (case ignored), including null, means one-line
            // mode.
            _chkTxt.Checked = string.Equals(_settings.TextView, "Textspalte", StringComparison.OrdinalIgnoreCase);
            // Once the menu item exists it wins over the stored setting; before BuildTopToggles
            // runs, the setting is used.
            _chkF10.Checked = _miF10Ref?.Checked ?? _settings.FreqTenHz;
        }
        finally { _toggleSync = false; }
    }

    /// <summary>Soll-Zustand der Knöpfe im Test</summary>
    internal (bool Seitlich, bool F10, bool SeitlichMerk, bool F10Merk, bool SeitlichMenue, bool F10Menue) TopToggleState()
        => (_chkTxt.Checked, _chkF10.Checked,
            string.Equals(_settings.TextView, "Textspalte", StringComparison.OrdinalIgnoreCase), _settings.FreqTenHz,
            _miTextCol.Checked, _miF10Ref?.Checked ?? false);

    /// <summary>Anklicken der Knoepfe im Test</summary>
    internal void TestClickTxt() => _chkTxt.Checked = !_chkTxt.Checked;
    internal void TestClickF10() => _chkF10.Checked = !_chkF10.Checked;
    /// <summary>
    /// Requires BuildTopToggles to have run first; before that _miF10Ref is null.
    /// </summary>
    internal void TestMenuF10() => _miF10Ref.Checked = !_miF10Ref.Checked;
    internal void TestMenuTextCol(bool col) => SetTextView(col);

    /// <summary>Geometrie der Schaltflächenleiste im Test: Start-Knopf, Checkboxen, Zeilen und Höhe des Menüs</summary>
    internal (Rectangle Pfropf, Rectangle Txt, Rectangle F10, int Zeilen, int Menuehoehe) TopToggleBounds()
        => (_btnStart.Bounds, _chkTxt.Bounds, _chkF10.Bounds, MenuStripRows.Rows(_menu), _menu.Height);

    // ---- v0.9.3 ------------------------------------------------------------------------
    /// <summary>v0.9.3: Breite der Ruftextspalte, LoTW-Dienst und Bestätigungsabfrage einrichten.</summary>
    private void SetupCallMarkSources()
    {
        // A negative stored width is clamped, e.g. -5 becomes 0.
        _view.CallColumnTextWidthPx = Math.Max(0, _settings.CallColumnTextWidthPx);
        // Every width change is saved at once.
        _view.CallColumnTextWidthChanged += w => { _settings.CallColumnTextWidthPx = w; _settings.Save(); };
        // An injected service is used as given; a real one is created and started only when none
        // was injected and saving is allowed.
        _lotw = LotwOverride;
        if (_lotw is null && !_settings.NoSave)
        {
            _lotw = new LotwService(UserDataPath.ProfileDir) { SourceUrl = _settings.LotwActivityUrl };
            _lotw.Start();
        }
        // The delegate reads _lotw at call time, so it answers false while no service exists.
        KnownCalls.Lotw = c => _lotw?.IsLotw(c) ?? false;
        // Change events are merged through UiLater, so many LoTW updates before the UI thread runs
        // cause one refresh.
        if (_lotw is not null) _lotw.Changed += () => UiLater(ref _lotwRefreshQueued, () =>
        {
            ZbLog.Info("LoTW", _lotw!.Status);
            _view.LotwChanged();
            if (_callForm is CallListForm cf && !cf.IsDisposed) cf.RefreshList(true);
            _qsoForm?.ApplyCallColors();
        });
        SetupFriendList();
        _qrzGreenTimer.Tick += (_, _) => FeedQrzGreen();
        _qrzGreenTimer.Start();
        // The LoTW service is disposed only when this window created it, not when it is the
        // injected override.
        FormClosed += (_, _) => { _qrzGreenTimer.Stop(); _qrzGreen?.Dispose(); _qrzGreen = null; if (!ReferenceEquals(_lotw, LotwOverride)) _lotw?.Dispose(); };
    }

    /// <summary>Background completion results are coalesced before using the UI thread.</summary>
    private void UiLater(ref bool queued, Action a)
    {
        // BeginInvoke needs a window handle; a refresh already queued makes later events wait for
        // it.
        if (queued || IsDisposed || !IsHandleCreated) return;
        queued = true;
        // The queued flag is passed by ref, but a ref parameter cannot be captured by a lambda, so
        // the callback clears the two named fields directly, both LoTW and QRZ together. If
        // BeginInvoke fails, the flag is reset so a later event can try again.
        try { BeginInvoke(new Action(() => { _lotwRefreshQueued = _qrzRefreshQueued = false; if (!IsDisposed) a(); })); }
        catch (InvalidOperationException) { queued = false; }
    }

    /// <summary>Markierungsquellen an das Ruflistenfenster hängen</summary>
    private void HookCallForm(CallListForm cf)
    {
        // Mostly delegates that read the current services on each call; QrzLegend is a snapshot
        // bool, which is why this runs again after the QRZ service changes.
        cf.IsLotw = c => _lotw?.IsLotw(c) ?? false;
        cf.IsQrzConfirmed = IsQrzGreen;
        cf.QrzLegend = _qrzGreen is { IsQrz: true, State: QrzConfirmService.Mode.Active };
        cf.IsFriend = FriendCalls.Contains;
        cf.IsListed = IsListedInDatabase;
    }

    /// <summary>Bestätigungsdienst für die gewählte Rufzeichendatenbank neu aufbauen, wenn sich Zugangsdaten geändert haben</summary>
    private void RebuildQrzGreen(string qrzUser, string qrzPass, string? hamUser = null, string hamPass = "")
    {
        string db = AppSettings.EffectiveDatabase(_settings.CallDatabase, _settings.LookupService);
        // Lookup counts as off for "Off", an empty string or null.
        bool on = _settings.LookupService is not ("Off" or "" or null);
        // The key hashes the database with the credentials of that database only, and is 0 when
        // lookup is off: changing the HamQTH password while QRZ.com is chosen leaves the key
        // unchanged and nothing is rebuilt.
        int key = on
            ? db == "HamQTH" ? HashCode.Combine(db, hamUser ?? "", hamPass) : HashCode.Combine(db, qrzUser ?? "", qrzPass)
            : 0;
        // With an unchanged key but no service while lookup is on (earlier creation failed), the
        // code falls through and tries again.
        if (key == _qrzGreenKey && (_qrzGreen is not null || key == 0)) return;
        _qrzGreenKey = key;
        var old = _qrzGreen;
        // The field is cleared before the old service is disposed, and the view redraws without
        // its confirmations.
        _qrzGreen = null;
        old?.Dispose();
        _view.ListedChanged();
        if (!on) { UpdateQrzGreenStatus(); return; }

        QrzConfirmService? svc = null;
        if (db == "HamQTH")
        {
            // Create may return null or another type; the pattern match then leaves svc null,
            // handled below.
            if (CallLookupFactory.Create("HamQTH", hamUser, hamPass, null) is HamQthLookup ham)
                svc = QrzConfirmService.ForHamQth(ham, Path.Combine(UserDataPath.ProfileDir, "hamqth-bestaetigt.txt"));
        }
        else
        {
            if (CallLookupFactory.Create("QRZ.com", qrzUser, qrzPass, null) is QrzLookup qrz)
                svc = new QrzConfirmService(qrz, Path.Combine(UserDataPath.ProfileDir, "qrz-bestaetigt.txt"));
        }
        if (svc is null) { UpdateQrzGreenStatus(); return; }

        // The service may ask whether a call is still in the list; the comparison ignores case.
        svc.StillWanted = c => _callList.Entries.Any(e => string.Equals(e.Call, c, StringComparison.OrdinalIgnoreCase));
        if (svc.IsQrz)
        {
            // For QRZ.com only, the map's lookup cache answers: null when the call is unknown or
            // its source is not one of those listed, false when it was not found, true for the
            // listed location sources.
            svc.KnownElsewhere = c =>
            {
                string? src = _propQrz?.SourceOf(c);
                if (src is null) return null;
                if (LookupTokens.IsNotFound(src)) return false;
                return src is "lat/lon" or "grid" or "JJ00XA" || LookupTokens.IsNoLocation(src) ? true : null;
            };
        }
        // Besides status and view, the open list window is hooked again because its legend flag is
        // a snapshot.
        svc.Changed += () => UiLater(ref _qrzRefreshQueued, () =>
        {
            UpdateQrzGreenStatus();
            _view.ListedChanged();
            if (_callForm is { IsDisposed: false } cf)
            {
                HookCallForm(cf);
                cf.RefreshList(true);
            }
        });
        _qrzGreen = svc;
        // An already open list window gets the new service at once instead of waiting for the
        // first change event.
        if (_callForm is { IsDisposed: false } form) HookCallForm(form);
    }

    private void UpdateQrzGreenStatus()
    {
        var state = _qrzGreen?.State ?? QrzConfirmService.Mode.Off;
        // Only state transitions are handled, so a repeated state writes no log line.
        if (state == _qrzGreenShown) return;
        // Stored before the null check, so switching off records Off and a later restart is
        // reported again.
        _qrzGreenShown = state;
        if (_qrzGreen is null) return;
        ZbLog.Info(_qrzGreen.IsQrz ? "QRZ green" : "HamQTH check", _qrzGreen.Status);
        // Only these three states reach the status line; Stopped stays longer (20 instead of 8).
        if (state is QrzConfirmService.Mode.NoSubscription or QrzConfirmService.Mode.Active or QrzConfirmService.Mode.Stopped)
            SetStatus(_qrzGreen.Status, state == QrzConfirmService.Mode.Stopped ? 20 : 8);
    }

    /// <summary>Die jüngsten Rufe der Liste zur Bestätigungsabfrage geben</summary>
    private void FeedQrzGreen()
    {
        // A local copy keeps the loop on one service even if the field is replaced meanwhile.
        var svc = _qrzGreen;
        if (svc is null || svc.State is QrzConfirmService.Mode.Off or QrzConfirmService.Mode.NoSubscription or QrzConfirmService.Mode.Stopped) return;
        // Only the 200 newest entries by LastUtc are sent, and calls shorter than 3 characters are
        // skipped: with 250 entries the 50 oldest are not requested on this tick.
        foreach (var e in _callList.Entries.OrderByDescending(x => x.LastUtc).Take(200))
        {
            if (e.Call.Length >= 3) svc.Request(e.Call);
        }
    }

    /// <summary>
    /// Replaces the service without touching the credential key; its change handler skips the
    /// status update.
    /// </summary>
    internal void TestSetQrzGreen(QrzConfirmService s)
    {
        _qrzGreen?.Dispose();
        _qrzGreen = s;
        s.Changed += () => UiLater(ref _qrzRefreshQueued, () =>
        {
            _view.ListedChanged();
            if (_callForm is { IsDisposed: false } cf)
            {
                HookCallForm(cf);
                cf.RefreshList(true);
            }
        });
    }

    internal SkimmerView TestView => _view;
    internal CallList TestCallList => _callList;
    internal void TestOpenFile(string path) => OpenFile(path);
    internal CallListForm? TestCallForm => _callForm;
    internal void TestHookCallForm(CallListForm cf) => HookCallForm(cf);
    internal int SettingCallTextWidth => _settings.CallColumnTextWidthPx;
    internal int SettingCallWidth => _settings.CallColumnWidthPx;
    /// <summary>
    /// Returns an empty string while no status has been set.
    /// </summary>
    internal string TestStatusText => _srcStatus ?? "";

    // ---- v0.9.4 ------------------------------------------------------------------------

    /// <summary>v0.9.4: Freundesliste im Profilordner einrichten</summary>
    private void SetupFriendList()
    {
        // Set up only once and only when saving is allowed; a missing file is created empty, and a
        // failure to create it is logged while the path is still enabled.
        if (FriendCalls.Path is null && !_settings.NoSave)
        {
            string path = Path.Combine(UserDataPath.ProfileDir, "freunde.txt");
            try
            {
                if (FriendCalls.EnsureFile(path))
                    ZbLog.Info("Freundesliste", "freunde.txt created (empty) next to gemerkt.txt and blacklist.txt");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ZbLog.Ignored("Freundesliste.Anlegen", ex);
            }
            FriendCalls.Enable(path);
        }
        _view.IsFriend = FriendCalls.Contains;
    }

    private bool IsListedInDatabase(string call)
        => _qrzGreen is { State: QrzConfirmService.Mode.Active or QrzConfirmService.Mode.Stopped } svc && svc.IsConfirmed(call);

    private string CallDatabase => AppSettings.EffectiveDatabase(_settings.CallDatabase, _settings.LookupService);

    internal string DatabaseUrl(string call)
        => CallDatabase == "HamQTH" ? CallLookupLinks.HamQthUrl(call) : CallLookupLinks.QrzUrl(call);

    private void OpenDatabasePage(string call)
    {
        string url = DatabaseUrl(call);
        // Tests intercept the URL here; no process is started and no status is set.
        if (OpenUrlOverride is not null) { OpenUrlOverride(url); return; }
        try
        {
            // UseShellExecute true hands the URL to the shell's default handler instead of
            // treating it as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            SetStatus(call + ": " + url, 6);
        }
        catch (Exception ex)
        {
            // Any failure is logged and the URL goes to the status line so it stays visible.
            ZbLog.Ignored("Globe", ex);
            SetStatus("The browser could not be opened: " + url, 10);
        }
    }

    private static string FriendMenuText(string call)
        => FriendCalls.Contains(call)
            ? "Remove from the friends list (" + call + ")"
            : "Add to the friends list (" + call + ")";

    private void ToggleFriend(string call)
    {
        // Enabled on demand, also under NoSave, where SetupFriendList skipped it.
        if (FriendCalls.Path is null) FriendCalls.Enable(Path.Combine(UserDataPath.ProfileDir, "freunde.txt"));
        try
        {
            // Toggle reports true when the call was added and false when it was removed.
            bool added = FriendCalls.Toggle(call);
            SetStatus(added ? call + " is now on the friends list (freunde.txt) – bold" : call + " removed from the friends list", 6);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The friends list could not be written:\n\n" + ex.Message, "Friends list",
              MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Runs even after a failed write, so view and list show the list's current state.
        FriendsChanged();
    }

    private void FriendsChanged()
    {
        _view.ListedChanged();
        if (_callForm is { IsDisposed: false } cf)
        {
            // Assigned again before the refresh, so the window uses the current friends list.
            cf.IsFriend = FriendCalls.Contains;
            cf.RefreshList(true);
        }
    }

    internal void TestToggleFriend(string call) => ToggleFriend(call);

    internal string TestFriendMenuText(string call)
        => CallMenuItems(null, call).OfType<ToolStripMenuItem>()
             .FirstOrDefault(i => i.Text?.Contains("Friends list") ?? false)?.Text ?? "";

    internal void TestClickGlobe(string call) => OpenDatabasePage(call);

    private IMapStation? MapStation
    {
        get
        {
            // A test station wins; otherwise the open map window, or null when it is closed or
            // disposed.
            if (TestMapStation is not null) return TestMapStation;
            var map = _propForm;
            return map is null || map.IsDisposed ? null : map;
        }
    }

    internal CallListForm? TestOpenCallForm()
    {
        // Ticking the checkbox and updating simulates the user opening the call list.
        _chkCalls.Checked = true;
        UpdateCallForm();
        return _callForm;
    }

    internal void TestPropRightClick(string call) => PropCallRightClicked(call);
    internal void TestPropLeftClick(string call) => PropCallClicked(call);

    /// <summary>
    /// Depends on the Softrock entry staying at index 4 of the source box.
    /// </summary>
    private bool SoftrockSelected => _cbSource.SelectedIndex == 4;

    /// <summary>
    /// Settings of the selected device, normalised before use.
    /// </summary>
    internal SoftrockDeviceSettings SoftrockCurrent => _settings.SoftrockFor(_settings.SoftrockDevice).Normalized();

    private double SoftrockLoKHz => SoftrockCurrent.LoKHz;

    private void ShowSoftrockMessage(string text, MessageBoxIcon icon)
    {
        if (SoftrockMessageOverride is not null) { SoftrockMessageOverride(text); return; }
        MessageBox.Show(this, text, "Softrock", MessageBoxButtons.OK, icon);
    }

    internal SoftrockSource? CreateSoftrockSource()
    {
        // Without a device the dialog opens once; if still none is chosen afterwards, no source is
        // created.
        if (string.IsNullOrEmpty(_settings.SoftrockDevice)) ShowSoftrockDialog();
        if (string.IsNullOrEmpty(_settings.SoftrockDevice)) return null;
        var cfg = SoftrockCurrent;
        List<(int, string)> devices;
        try
        {
            // Any exception from the device provider is shown as an error instead of propagating.
            devices = SoftrockDevicesProvider();
        }
        catch (Exception ex)
        {
            ShowSoftrockMessage("No audio devices: " + ex.Message, MessageBoxIcon.Error);
            return null;
        }
        // Devices match by exact name; the number passed on is the provider's own Item1, not the
        // list position.
        int idx = devices.FindIndex(d => d.Item2 == cfg.Device);
        if (idx < 0)
        {
            ShowSoftrockMessage("Capture device “" + cfg.Device + "” not found – is it connected? (Settings → Receiver → Softrock …)", MessageBoxIcon.Warning);
            return null;
        }
        // The LO is given in kHz and passed in Hz, e.g. 7056 kHz becomes 7,056,000.
        var src = new SoftrockSource(devices[idx].Item1, cfg.Device, cfg.LoKHz * 1000, cfg.SampleRate, cfg.Options());
        // The warning counters start fresh for each new source.
        _softrockBad = 0;
        _softrockWarned = false;
        src.IqCheck += r =>
        {
            try
            {
                // Each check result is passed to the UI thread; it is dropped when the window has
                // no handle or is disposed, and a handle lost in between raises the caught
                // exception.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => SoftrockCheckUi(src, r)));
            }
            catch (InvalidOperationException ex) { ZbLog.Ignored("MainForm095.Catch1", ex); }
        };
        return src;
    }

    internal string? SoftrockWarning { get; private set; }

    /// <summary>Ergebnis der I/Q-Prüfung anzeigen; nach zwei schlechten Befunden einmal warnen</summary>
    internal void SoftrockCheckUi(SoftrockSource src, IqCheckResult r)
    {
        // Results from a source that is no longer the active one are ignored, unless a test
        // override is set.
        if (!ReferenceEquals(_host.Source, src) && SoftrockMessageOverride is null) return;
        SoftrockWarning = r.Warning;
        // A clean result resets the counter, so only consecutive bad findings count: bad, good,
        // bad leaves it at 1 and no dialog.
        if (r.Warning is null) { _softrockBad = 0; return; }
        SetStatus(r.Warning, 30);
        if (r.Verdict is IqVerdict.SameSignal or IqVerdict.OneChannelSilent)
        {
            // Only these two verdicts count; after the second consecutive one the dialog appears
            // once per source, and later bad results only update the status line.
            if (++_softrockBad >= 2 && !_softrockWarned)
            {
                _softrockWarned = true;
                ShowSoftrockMessage(r.Warning + "\n\nRemedy: in Windows set the capture device to 2 channels (stereo) and turn signal enhancements off; the input must be true stereo (many microphone inputs are mono only).", MessageBoxIcon.Warning);
            }
        }
    }
}
