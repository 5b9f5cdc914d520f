/*
 * Builds the settings window and keeps it in step with the app model. The constructor connects
 * every control to calls on AppModel, its engine or AppUpdater, then calls Refresh. Refresh
 * repaints the page from the model each time the model raises PropertyChanged. The shared
 * _updating flag makes the selection and Checked handlers ignore values that Refresh,
 * RefreshLayout and RefreshHistoryRows set in code. The device list loads asynchronously through
 * LoadDevicesAsync, which lets only one load run at a time. A timer, the Refresh button, a change
 * of sync code and a device removal all start a load. Store changes are merged into one background
 * refresh of the history rows, and the shortcut recorder takes over PreviewKeyDown while it is
 * active.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Bowerbird.Core;
using Bowerbird.Logic;
using Bowerbird.Updates;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// Settings: sync code and QR, this device's name and how it appears in the update
/// list, pinned-item sorting, clearing history, and the About section with the
/// update check and version. Closing it leaves sync untouched.
/// </summary>
sealed partial class SettingsWindow : FluentWindow
{
    /// <summary>
    /// The model that every control reads from and writes to; its PropertyChanged event drives
    /// Refresh.
    /// </summary>
    private readonly AppModel _app;
    /// <summary>
    /// Source of the update state; its Changed event repaints the About card and the restart
    /// banner.
    /// </summary>
    private readonly AppUpdater _updater;
    /// <summary>
    /// Called by Copy code with the current code; it is never called when there is no code.
    /// </summary>
    private readonly Action<SyncCode> _copyCode;

    /// <summary>
    /// The code the QR and text currently show. The QR is redrawn only when the code
    /// really changes — redrawing it on every status tick makes the whole page
    /// shimmer.
    /// </summary>
    private SyncCode? _shownCode;

    /// <summary>
    /// True while the recorder is listening for a key. Click the field to record,
    /// then press the combination; click again — or leave the window — to stop.
    /// </summary>
    private bool _recording;

    /// <summary>
    /// Message shown under the recorder ahead of the "taken" message. It is set when a recorded
    /// combination is rejected. It is cleared when recording starts, when Escape is pressed, when a
    /// valid combination is stored or when the shortcut is reset. StopRecording keeps it, so a
    /// rejection stays visible after the window loses focus.
    /// </summary>
    private string? _recordHint;

    /// <summary>
    /// Guards the radio buttons and keep-history selector against SelectionChanged firing while
    /// we set them from outside.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Opened through the shell by OpenFeedback.
    /// </summary>
    private const string FeedbackUrl = "https://feedback.example/new?product=Bowerbird";

    /// <summary>
    /// InitializeComponent must run before anything touches the named controls. The keep-history
    /// radio buttons and _proBadges are built before the final Refresh, because RefreshKeepHistory
    /// reads both. restartToUpdate is only captured by the restart button's handler.
    /// </summary>
    public SettingsWindow(
        AppModel app,
        AppUpdater updater,
        Action<SyncCode> copyCode,
        Action restartToUpdate)
    {
        _app = app;
        _updater = updater;
        _copyCode = copyCode;

        InitializeComponent();
        Localizer.Apply(this);
        // Keeps the window inside the work area with 40 pixels to spare. For example, on a
        // 720-pixel work area the XAML height of 760 becomes 680, so the bottom edge stays
        // reachable.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);

        // Every subscription made here is removed in the Closed handler below, so a closed window
        // stops reacting to the model and the updater.
        _app.PropertyChanged += OnAppChanged;
        _updater.Changed += RefreshUpdates;
        // Polls the device list every DeviceListing.RefreshInterval, but only while the Devices
        // card is visible, which Refresh allows only while syncing, and the window isn't
        // minimized. The task isn't awaited; LoadDevicesAsync itself drops calls that overlap a
        // running load.
        _devicesTimer.Tick += (_, _) =>
        {
            if (DevicesCard.IsVisible && WindowState != WindowState.Minimized)
            {
                _ = LoadDevicesAsync();
            }
        };
        _devicesTimer.Start();
        // On close the timer stops, both events are released, and any recording ends so the
        // model's recording mode is switched back off.
        Closed += (_, _) =>
        {
            _devicesTimer.Stop();
            _app.PropertyChanged -= OnAppChanged;
            _updater.Changed -= RefreshUpdates;
            StopRecording();
        };
        // Leaving the window ends recording, so keys pressed elsewhere are never taken as the new
        // shortcut.
        Deactivated += (_, _) => StopRecording();
        // Each activation re-reads the update state and asks for plan and usage. RefreshUsage
        // throttles itself to once every ten seconds, so switching focus quickly doesn't repeat
        // the request.
        Activated += (_, _) =>
        {
            RefreshUpdates();
            RefreshUsage();
        };

        CheckUpdatesButton.Click += (_, _) => _updater.CheckAsync();
        FeedbackButton.Click += (_, _) => OpenFeedback();
        // The task is discarded because OpenProPageAsync catches its own failures and always
        // re-enables the button.
        GetProButton.Click += (_, _) => _ = OpenProPageAsync();
        RestartToUpdateButton.Click += (_, _) => restartToUpdate();
        UpdateReadyGlyph.Text = Glyphs.Download;
        UpdateReadyCaption.Text = L10n.S("Restart Bowerbird to finish updating. Otherwise it updates the next time Bowerbird quits.");

        // Enter a code, Join another code and Join with a code all open the same empty join dialog
        // without submitting automatically.
        EnterCodeButton.Click += (_, _) => ShowJoin(prefill: "", autoSubmit: false);
        AddDeviceButton.Click += (_, _) =>
        {
            // The code block is scrolled into view first so that "the QR above" in the message
            // matches what is on screen.
            CodeBlock.BringIntoView();
            MessageDialog.Inform(
                this,
                L10n.S("Add a device"),
                L10n.S("On the new device, open Bowerbird and choose Join with a code: scan the QR above with its camera, or type the code. Only add your own devices — anyone with this code can read your history."));
        };
        // If a load is already running, this click returns at once without loading again.
        RefreshDevicesButton.Click += async (_, _) => await LoadDevicesAsync();
        CopyCodeButton.Click += (_, _) =>
        {
            if (_app.SyncCode is { } code)
            {
                _copyCode(code);
            }
        };
        SyncNowButton.Click += (_, _) => _app.SyncNow();
        JoinAnotherButton.Click += (_, _) => ShowJoin(prefill: "", autoSubmit: false);
        JoinButton.Click += (_, _) => ShowJoin(prefill: "", autoSubmit: false);
        NewCodeButton.Click += (_, _) => ConfirmNewCode();
        StopButton.Click += (_, _) => ConfirmStop();
        // Run shows the busy text, disables the sync buttons while the history is created, and
        // puts any failure in the error row.
        StartButton.Click += (_, _) =>
            Run(
                busy: L10n.S("Creating your history…"),
                async () => await StartHistory.RunAsync(this, _app));

        ClearButton.Click += (_, _) => ConfirmClear();
        DeleteTextButton.Click += (_, _) => ConfirmDeleteAll(ItemKind.Text);
        DeleteImagesButton.Click += (_, _) => ConfirmDeleteAll(ItemKind.Image);
        DeleteFilesButton.Click += (_, _) => ConfirmDeleteAll(ItemKind.File);
        ResetDefaultsButton.Click += (_, _) => ConfirmResetDefaults();

        // Titles are added in Look.All order, so a SelectedIndex maps straight back to Look.All.
        // The selection falls back to index 0 when the current look isn't in the list.
        foreach (var l in Look.All) LookBox.Items.Add(l.Title);
        LookBox.SelectedIndex = Math.Max(0, Look.All.ToList().FindIndex(l => l.Id == _app.Look.Id));
        // Without Pro only Paper is accepted; another choice leaves the model unchanged, and
        // RefreshLayout then moves the picker back to the look in use.
        LookBox.SelectionChanged += (_, _) =>
        {
            if (_updating || LookBox.SelectedIndex < 0) return;
            var chosen = Look.All[LookBox.SelectedIndex];
            if (_app.HasPro || chosen.Id == Look.Paper.Id) _app.SetLook(chosen);
            RefreshLayout();
        };

        // Index 1 is Gold. Without Pro only the standard icon at index 0 is stored, and
        // RefreshLayout resets the picker to the icon in use.
        IconBox.SelectionChanged += (_, _) =>
        {
            if (_updating || IconBox.SelectedIndex < 0) return;
            var chosen = IconBox.SelectedIndex == 1;
            if (_app.HasPro || !chosen) _app.SetGoldIcon(chosen);
            RefreshLayout();
        };

        // Maps the index into PanelLayouts.All, so the XAML items must stay in that order.
        // SideShelf needs Pro; otherwise the choice is dropped and RefreshLayout resets the
        // picker.
        LayoutBox.SelectionChanged += (_, _) =>
        {
            if (_updating || LayoutBox.SelectedIndex < 0) return;
            var chosen = PanelLayouts.All[LayoutBox.SelectedIndex];
            if (_app.HasPro || chosen != PanelLayout.SideShelf) _app.SetLayout(chosen);
            RefreshLayout();
        };

        // Index 1 ("In order") maps to PinSort.Custom and anything else to Recent.
        // RefreshHistoryRows writes the index back from the store's PinPrefs under _updating, so
        // that write doesn't call back here.
        PinSortBox.SelectionChanged += (_, _) =>
        {
            if (_updating || PinSortBox.SelectedIndex < 0) return;
            _app.Engine.SetPinSort(PinSortBox.SelectedIndex == 1 ? PinSort.Custom : PinSort.Recent);
        };

        // Paints the delete rows once. OnStoreChanged keeps them current after that, until the
        // subscription is dropped on close.
        RefreshHistoryRows();
        _app.Store.Changed += OnStoreChanged;
        Closed += (_, _) => _app.Store.Changed -= OnStoreChanged;

        // The store's default name goes in Tag. The box stays empty while the device still uses
        // that default.
        DeviceName.Tag = _app.Store.DefaultDeviceName;
        DeviceName.Text = _app.DeviceName == _app.Store.DefaultDeviceName ? "" : _app.DeviceName;
        // The name is saved when focus leaves the box and also on Enter, so one edit followed by
        // Enter and then leaving the box saves the same text twice.
        DeviceName.LostKeyboardFocus += (_, _) => _app.SetDeviceName(DeviceName.Text);
        DeviceName.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) _app.SetDeviceName(DeviceName.Text);
        };

        // Each checkbox writes its new state straight to the model. Refresh then sets IsChecked
        // from the model, so each box ends up showing what the model holds.
        LaunchAtLogin.Click += (_, _) => SetLaunchAtLogin(LaunchAtLogin.IsChecked == true);
        PauseCapture.Click += (_, _) => _app.SetCapturePaused(PauseCapture.IsChecked == true);
        SkipSecrets.Click += (_, _) => _app.SetSkipsSecrets(SkipSecrets.IsChecked == true);
        CleanLinks.Click += (_, _) => _app.SetCleansLinks(CleanLinks.IsChecked == true);
        RemoveCodes.Click += (_, _) => _app.SetRemovesCodes(RemoveCodes.IsChecked == true);
        StartAtNewest.Click += (_, _) => _app.SetStartsAtNewest(StartAtNewest.IsChecked == true);

        // A click toggles recording; the keys themselves are caught in OnPreviewKeyDown.
        RecorderButton.Click += (_, _) =>
        {
            if (_recording) StopRecording();
            else StartRecording();
        };
        // Reset ends any recording, clears the hint and stores KeyCombo.Default. The Refresh that
        // follows hides Reset, because the shortcut now equals the default.
        ResetShortcutButton.Click += (_, _) =>
        {
            StopRecording();
            _recordHint = null;
            _app.SetShortcut(KeyCombo.Default);
            Refresh();
        };
        // The handler is on the window's preview event, so keys reach it before any focused
        // control, including the recorder button, can act on them.
        PreviewKeyDown += OnPreviewKeyDown;

        // RefreshKeepHistory replaces this text with KeepHistoryText.ExplanationFor during the
        // Refresh at the end of the constructor.
        KeepHistoryCaption.Text = L10n.S("Auto keeps up to 180 days and removes the oldest items when your history gets large. Pinned items are always kept.");
        // Builds one radio button per KeepHistory value, each with a collapsed "Pro" badge stored
        // in _proBadges under that value. RefreshKeepHistory later shows the badge and disables
        // the option when the plan doesn't allow the value.
        foreach (var value in KeepHistoryValues.All)
        {
            var badgeText = new TextBlock { Text = "Pro", FontSize = 11, FontWeight = FontWeights.SemiBold };
            badgeText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
            var keepHistoryBadge = new Border
            {
                Child = badgeText,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            keepHistoryBadge.SetResourceReference(Border.BackgroundProperty, "Brush.AccentSubtle");
            _proBadges[value] = keepHistoryBadge;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = KeepHistoryValues.Label(value),
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(keepHistoryBadge);
            var option = new RadioButton
            {
                Content = content,
                Tag = value,
                GroupName = "KeepHistory",
            };
            // The accessible name is the bare label, so the badge text isn't read with it.
            // RefreshKeepHistory changes it to the locked wording when needed.
            System.Windows.Automation.AutomationProperties.SetName(option, KeepHistoryValues.Label(value));
            // Only Checked is handled, since picking one option checks it and unchecks the rest of
            // the group. While Refresh sets IsChecked under _updating, nothing is saved.
            option.Checked += (_, _) =>
            {
                if (!_updating) _app.SetKeepHistory(value);
            };
            KeepHistoryOptions.Children.Add(option);
        }

        // Asks for plan and usage at once; the ten-second throttle counts from this call.
        RefreshUsage();
        // Test profiles show their name and data directory in the About card.
        if (_app.Profile.IsTest)
        {
            TestProfileRow.Visibility = Visibility.Visible;
            TestProfileText.Text = L10n.F("Test profile “{0}” — data in {1}", _app.Profile.Name, _app.Profile.Directory);
        }
        // First full paint. It also starts the first device load when syncing, because
        // _devicesCode is still null.
        Refresh();
        RefreshUpdates();
    }

    /// <summary>
    /// Any model property change repaints the page; Refresh itself skips rebuilding the QR and the
    /// device rows when their inputs are unchanged.
    /// </summary>
    private void OnAppChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    /// <summary>
    /// Opens the page with the shell's default handler and disposes the returned process at once,
    /// if there is one. A failure is only logged.
    /// </summary>
    private static void OpenFeedback()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(FeedbackUrl) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("opening the feedback page failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads one snapshot of the updater state. The status turns to the warning brush only when the
    /// last check failed and none is running, so the warning clears as soon as a new check starts.
    /// The check button is hidden while updates are disabled and greyed while busy. The restart
    /// banner appears only when ReadyVersion is set.
    /// </summary>
    private void RefreshUpdates()
    {
        var state = _updater.State;
        VersionText.Text = UpdateText.Version(state);
        UpdateStatusText.Text = UpdateText.Status(state, DateTimeOffset.UtcNow);
        UpdateStatusText.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            state.LastOutcome == UpdateOutcome.Failed && !state.IsBusy ? "Brush.Warning" : "Brush.TextSecondary");
        CheckUpdatesButton.Visibility = state.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        CheckUpdatesButton.IsEnabled = !state.IsBusy;
        if (state.ReadyVersion is { } ready)
        {
            UpdateReadyBanner.Visibility = Visibility.Visible;
            UpdateReadyTitle.Text = UpdateText.ReadyTitle(ready);
            RestartToUpdateButton.Content = UpdateText.RestartLabel(ready);
            System.Windows.Automation.AutomationProperties.SetName(RestartToUpdateButton, UpdateText.RestartLabel(ready));
        }
        else
        {
            UpdateReadyBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The code the device list was last loaded for. When Refresh sees a different code, it loads
    /// the list at once instead of waiting for the timer.
    /// </summary>
    private SyncCode? _devicesCode;
    private readonly System.Windows.Threading.DispatcherTimer _devicesTimer = new()
    {
        Interval = DeviceListing.RefreshInterval,
    };

    /// <summary>
    /// What the list shows right now, so refreshing it when nothing changed doesn't
    /// rebuild the rows — which resets the scroll position and drops keyboard focus.
    /// The rows are still rebuilt after a minute so the "synced … ago" wording stays
    /// current.
    /// </summary>
    private IReadOnlyList<DeviceEntry>? _shownDevices;
    /// <summary>
    /// When the rows were last rebuilt. ShowDevices uses it together with _shownDevices to decide
    /// whether it can skip the rebuild.
    /// </summary>
    private DateTimeOffset _shownDevicesAt;

    /// <summary>
    /// True for the length of one load; calls that arrive meanwhile return at once and are not
    /// queued.
    /// </summary>
    private bool _loadingDevices;
    /// <summary>
    /// The Pro badge for each keep-history option, keyed by the same KeepHistory value that is
    /// stored in the option's Tag.
    /// </summary>
    private readonly Dictionary<KeepHistory, Border> _proBadges = [];

    /// <summary>
    /// On success the list is shown and the error note hidden. NotFound shows an empty list. Any
    /// other failure leaves the current rows and explains the failure in DevicesNote.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        if (_loadingDevices)
        {
            return;
        }

        _loadingDevices = true;
        try
        {
            // The continuation resumes on the window's dispatcher, so the controls below are
            // updated directly.
            var devices = await _app.Engine.DevicesAsync();
            DevicesNote.Visibility = Visibility.Collapsed;
            ShowDevices(devices.Entries);
            DevicesOthersNote.Text = devices.OthersNote ?? "";
            DevicesOthersNote.Visibility = devices.OthersNote is null ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            // NotFound empties the list and hides the others note; DevicesNote keeps whatever it
            // showed before.
            ShowDevices([]);
            DevicesOthersNote.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Forbidden gets the "doesn't list devices" text, a network failure the offline text,
            // and anything else the generic text.
            DevicesNote.Text = ex is ApiException { Kind: ApiErrorKind.Forbidden }
                ? L10n.S("The server doesn't list devices yet.")
                : ex is ApiException { IsNetwork: true }
                    ? L10n.S("Can't load devices while offline.")
                    : L10n.S("Couldn't load devices.");
            DevicesNote.Visibility = Visibility.Visible;
        }
        finally
        {
            // Cleared in finally so that a failed load never blocks later ones.
            _loadingDevices = false;
        }
    }

    /// <summary>
    /// Skips the rebuild when the new list matches the shown one item by item (SequenceEqual) and
    /// is less than a minute old. For example, after a rebuild at 0:00, an identical poll at 0:40
    /// returns early and one at 1:05 rebuilds, updating the "seen … ago" wording.
    /// </summary>
    private void ShowDevices(IReadOnlyList<DeviceEntry> devices)
    {
        var now = DateTimeOffset.UtcNow;
        if (
            _shownDevices is not null
            && _shownDevices.SequenceEqual(devices)
            && now - _shownDevicesAt < TimeSpan.FromMinutes(1)
        )
        {
            return;
        }

        _shownDevices = devices;
        _shownDevicesAt = now;
        DeviceList.Children.Clear();
        foreach (var device in devices)
        {
            DeviceList.Children.Add(DeviceRow(device));
        }
    }

    /// <summary>
    /// Order matters here. The glyph, docked left, and the buttons, docked right, are added before
    /// the info panel. As the DockPanel's last child, the info panel fills the space left between
    /// them.
    /// </summary>
    private FrameworkElement DeviceRow(DeviceEntry device)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

        // The glyph comes from the device kind that DeviceKinds works out from the platform and
        // the name.
        var glyph = new TextBlock { Text = Glyphs.ForDevice(DeviceKinds.For(device.Platform, device.Name)) };
        glyph.SetResourceReference(FrameworkElement.StyleProperty, "RowGlyph");
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);

        StackPanel info;
        TextBlock name;
        TextBlock detail;

        // Other devices can be signed out from here; this PC can't.
        if (!device.IsThisDevice)
        {
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var signOut = new Button { Content = L10n.S("Sign out…"), Margin = new Thickness(0, 0, 8, 0) };
            // Both buttons go through RemoveDevice, which asks for confirmation first. The erase
            // flag picks the dialog and is passed on to the engine.
            signOut.Click += (_, _) => RemoveDevice(device, erase: false);
            var signOutErase = new Button { Content = L10n.S("Sign out and erase…") };
            signOutErase.Click += (_, _) => RemoveDevice(device, erase: true);
            actions.Children.Add(signOut);
            actions.Children.Add(signOutErase);
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
        }

        info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // This PC's own row gets the "(this PC)" suffix and has no sign-out buttons.
        name = new TextBlock { Text = device.IsThisDevice ? L10n.F("{0} (this PC)", device.Name) : device.Name };
        name.SetResourceReference(FrameworkElement.StyleProperty, "RowTitle");
        // Uses the current time, so the wording is relative to now. This is why ShowDevices
        // rebuilds rows that are more than a minute old.
        detail = new TextBlock
        {
            Text = DevicesText.Detail(device.Platform, device.AppVersion, device.LastSeen, device.IsThisDevice, DateTimeOffset.UtcNow),
        };
        detail.SetResourceReference(FrameworkElement.StyleProperty, "RowCaption");
        info.Children.Add(name);
        info.Children.Add(detail);
        row.Children.Add(info);
        return row;
    }

    /// <summary>
    /// The event handlers can't await it. It confirms first, then calls the engine. A failure shows
    /// a note and keeps the row. On success the row disappears at once, and the list is then
    /// reloaded from the server.
    /// </summary>
    private async void RemoveDevice(DeviceEntry device, bool erase)
    {
        var confirmed = erase
            ? MessageDialog.Confirm(
                this,
                L10n.F("Sign out and erase “{0}”?", device.Name),
                L10n.S("It stops syncing the next time it connects and deletes the copies stored on it."),
                L10n.S("Sign out and erase"),
                destructive: true)
            : MessageDialog.Confirm(
                this,
                L10n.F("Sign out “{0}”?", device.Name),
                L10n.S("It stops syncing the next time it connects. The copies already on it stay there."),
                L10n.S("Sign out"));
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _app.Engine.RemoveDeviceAsync(device.Id, erase);
        }
        catch (Exception)
        {
            DevicesNote.Text = L10n.F("Couldn't remove “{0}”. Try again.", device.Name);
            DevicesNote.Visibility = Visibility.Visible;
            return;
        }
        // Drops the removed row straight away, starting from an empty list if nothing was shown.
        // Because the list now differs, ShowDevices rebuilds. If another load is already running,
        // the following call returns early and the trimmed list stays until that load or the next
        // poll replaces it.
        ShowDevices((_shownDevices ?? System.Array.Empty<DeviceEntry>()).Where(d => d.Id != device.Id).ToList());
        await LoadDevicesAsync();
    }

    // ----------------------------------------------------------------- display

    private void Refresh()
    {
        // Raised for the whole repaint and lowered at the end, so the selection and Checked
        // handlers ignore the values set below.
        _updating = true;

        // Status and code are read once so that every part of the page agrees on them.
        var status = _app.Status;
        var code = _app.SyncCode;
        // A rejected status can still come with a code. In that case only the banner and Stop
        // syncing remain, and the devices, QR and other sync buttons are hidden.
        var rejected = status.Kind == SyncStatusKind.CodeRejected;

        StatusGlyph.Text = Glyphs.ForStatus(status);
        // The status kind picks the glyph colour: success when synced; warning when offline,
        // waiting to upload or rejected; secondary when idle; and the accent for any other kind.
        StatusGlyph.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, status.Kind switch
        {
            SyncStatusKind.Synced => "Brush.Success",
            SyncStatusKind.Offline or SyncStatusKind.WaitingToUpload or SyncStatusKind.CodeRejected => "Brush.Warning",
            SyncStatusKind.Idle => "Brush.TextSecondary",
            _ => "Brush.AccentText",
        });

        // A rejected code shows only "Stopped". Otherwise, with a code and 3 pending items, the
        // line reads "<detail> · 3 waiting to upload".
        var line = rejected ? L10n.S("Stopped") : StatusText.Detail(status);
        if (code is not null && !rejected && _app.PendingCount > 0)
        {
            line += L10n.F(" · {0} waiting to upload", _app.PendingCount);
        }

        StatusLine.Text = line;
        StatusLine.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            status.IsProblem ? "Brush.Warning" : "Brush.TextSecondary");

        // Syncing here means a code that the server hasn't rejected. The devices section is shown
        // only then.
        var synced = code is not null && !rejected;
        DevicesHeader.Visibility = DevicesCard.Visibility = synced ? Visibility.Visible : Visibility.Collapsed;
        if (synced && code != _devicesCode)
        {
            _devicesCode = code;
            _ = LoadDevicesAsync();
        }

        // Rejected shows the banner and Stop syncing only. Syncing shows the code block and all
        // four buttons. Without a code only the setup block shows.
        RejectedBanner.Visibility = rejected ? Visibility.Visible : Visibility.Collapsed;
        CodeBlock.Visibility = code is not null && !rejected ? Visibility.Visible : Visibility.Collapsed;
        SyncingButtons.Visibility = code is not null ? Visibility.Visible : Visibility.Collapsed;
        SyncNowButton.Visibility = rejected ? Visibility.Collapsed : Visibility.Visible;
        JoinAnotherButton.Visibility = rejected ? Visibility.Collapsed : Visibility.Visible;
        NewCodeButton.Visibility = rejected ? Visibility.Collapsed : Visibility.Visible;
        SetupBlock.Visibility = code is null ? Visibility.Visible : Visibility.Collapsed;

        // The image and the code text would be rebuilt on each tick; set them once
        // per real change so the page doesn't flicker.
        if (code is not null && code != _shownCode)
        {
            // Updated before the image is built; after that the QR and text are left alone until
            // the code differs from this value.
            _shownCode = code;
            Qr.Source = QrCode.Create(code.JoinUrl);
            CodeText.Text = code.Formatted;
        }

        // In a test profile the toggle is off and can't be turned on.
        LaunchAtLogin.IsEnabled = !_app.Profile.IsTest;
        // Each repaint reads SystemIntegration.IsLaunchAtLoginEnabled, so the box shows the system
        // state rather than the last click.
        LaunchAtLogin.IsChecked = !_app.Profile.IsTest && SystemIntegration.IsLaunchAtLoginEnabled;
        LaunchCaption.Text = _app.Profile.IsTest
            ? L10n.S("Not available in test profiles.")
            : L10n.S("Start Bowerbird when you sign in to Windows.");

        PauseCapture.IsChecked = _app.IsCapturePaused;
        SkipSecrets.IsChecked = _app.SkipsSecrets;
        CleanLinks.IsChecked = _app.CleansLinks;
        RemoveCodes.IsChecked = _app.RemovesCodes;
        StartAtNewest.IsChecked = _app.StartsAtNewest;

        // While recording, the prompt replaces the shortcut text and both the border and the text
        // use accent brushes.
        RecorderText.Text = _recording ? L10n.S("Press shortcut…") : _app.Shortcut.DisplayString;
        RecorderButton.SetResourceReference(
            System.Windows.Controls.Control.BorderBrushProperty,
            _recording ? "Brush.Accent" : "Brush.ControlStroke");
        RecorderText.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            _recording ? "Brush.AccentText" : "Brush.Text");
        // Reset shows only when not recording and when the shortcut differs from KeyCombo.Default.
        ResetShortcutButton.Visibility =
            !_recording && _app.Shortcut != KeyCombo.Default ? Visibility.Visible : Visibility.Collapsed;

        // The recorder hint comes first. Failing that, if the shortcut couldn't be registered and
        // the model isn't in recording mode, its TakenMessage is shown with a full stop. Otherwise
        // the row is hidden.
        var problem = _recordHint ?? (!_app.ShortcutRegistered && !_app.IsRecordingShortcut ? _app.Shortcut.TakenMessage + "." : null);
        ShortcutProblemRow.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        ShortcutProblem.Text = problem ?? "";

        // RefreshLayout saves and restores _updating, so it leaves the flag raised when called
        // from here.
        RefreshLayout();

        // The wording mentions all devices whenever a code is set, rejected or not.
        ClearCaption.Text = code is not null
            ? L10n.S("Removes every item except pinned ones, on all your devices.")
            : L10n.S("Removes every item except pinned ones.");

        // Both sections get the same synced flag: a code the server hasn't rejected.
        RefreshKeepHistory(code is not null && !rejected, status);
        RefreshPlan(synced: code is not null && !rejected);

        _updating = false;
    }

    /// <summary>The plan and the storage used — only while syncing, since that is what the server knows.</summary>
    private void RefreshPlan(bool synced)
    {
        // Limits are used only while syncing. Without them the block shows just the plan label,
        // and only while syncing; storage and every Pro element are hidden.
        var limits = synced ? _app.Limits : null;

        if (limits is null)
        {
            var planName = synced ? GroupPlanValues.Label(_app.Plan) : null;
            PlanBlock.Visibility = planName is null ? Visibility.Collapsed : Visibility.Visible;
            PlanTitle.Text = L10n.S("Plan");
            PlanNameText.Text = planName ?? "";

            StorageBlock.Visibility = Visibility.Collapsed;
            ProElsewhereText.Visibility = Visibility.Collapsed;
            GetProButton.Visibility = Visibility.Collapsed;
            return;
        }

        PlanBlock.Visibility = Visibility.Visible;
        PlanTitle.Text = "Plan and storage";
        PlanNameText.Text = PlanText.Name(limits, expiry: null);

        // A custom quota can be lower than the plan gives (or applied to a Pro group), so the
        // bar is measured against what the group is actually allowed to use.
        var quota = limits.QuotaBytes > 0 ? limits.QuotaBytes : _app.Usage?.Quota ?? 0;

        // The quota is QuotaBytes when that is positive, else the usage's own quota, else 0. The
        // bar appears only with known usage and a positive quota. Fill must return 0 to 1: for 0.3
        // the columns are 0.3* and 0.7*, while a value above 1 gives the free column a negative
        // width, which GridLength rejects.
        if (_app.Usage is { } usage && quota > 0)
        {
            var used = PlanText.Fill(usage.Bytes, quota);
            StorageUsedColumn.Width = new System.Windows.GridLength(used, System.Windows.GridUnitType.Star);
            StorageFreeColumn.Width = new System.Windows.GridLength(1 - used, System.Windows.GridUnitType.Star);
            StorageFill.SetResourceReference(
                Border.BackgroundProperty,
                PlanText.IsNearlyFull(usage.Bytes, quota) ? "Brush.Warning" : "Brush.Accent");
            StorageText.Text = PlanText.Storage(usage.Bytes, quota);
            System.Windows.Automation.AutomationProperties.SetName(
                StorageBar,
                PlanText.StorageAccessibleName(usage.Bytes, quota));
            StorageBlock.Visibility = Visibility.Visible;
        }
        else
        {
            StorageBlock.Visibility = Visibility.Collapsed;
        }

        // PlanText decides whether to point to other ways of buying Pro.
        if (PlanText.ShowsProElsewhere(limits))
        {
            // The purchase itself is always in the browser. There is no app-based form of Pro on Windows.
            ProElsewhereText.Text = L10n.S("Pay by card on the Bowerbird site, or in Bowerbird for iPhone and Mac");
            ProElsewhereText.Visibility = Visibility.Visible;
        }
        else
        {
            ProElsewhereText.Visibility = Visibility.Collapsed;
        }

        // PlanText supplies the button label; null hides the button.
        var button = PlanText.ProButton(limits);
        GetProButton.Content = button ?? "";
        GetProButton.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The button is greyed while the engine builds the URL, so repeated clicks don't open the page
    /// twice. The current UI culture name, such as "en-GB", is passed along. Any failure is logged
    /// and shown under the button, and finally always re-enables the button.
    /// </summary>
    private async Task OpenProPageAsync()
    {
        GetProButton.IsEnabled = false;
        ProPageErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var url = await _app.Engine.ProPageAsync(System.Globalization.CultureInfo.CurrentUICulture.Name);
            var psi = new System.Diagnostics.ProcessStartInfo(url.OriginalString) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("opening the Pro page failed: " + ex.Message);
            ProPageErrorText.Text = "Couldn't open the Pro page. Check your connection and try again.";
            ProPageErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            GetProButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each option is checked when it matches the model's value. It is enabled only while syncing
    /// and allowed by the limits, and it shows its badge when locked. Without limits nothing counts
    /// as locked, so when not syncing every option is disabled and no badge shows.
    /// </summary>
    private void RefreshKeepHistory(bool synced, SyncStatus status)
    {
        var limits = synced ? _app.Limits : null;
        KeepHistoryCaption.Text = KeepHistoryText.ExplanationFor(limits);

        foreach (var option in KeepHistoryOptions.Children.OfType<RadioButton>())
        {
            if (option.Tag is not KeepHistory value) continue;
            var locked = limits is not null && !limits.Allows(value);
            option.IsChecked = value == _app.KeepHistory;
            option.IsEnabled = synced && !locked;
            _proBadges[value].Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            System.Windows.Automation.AutomationProperties.SetName(
                option,
                locked ? PlanText.LockedOptionName(value) : KeepHistoryValues.Label(value));
        }

        // The usage is shown here only while the plan is unknown; otherwise the plan
        // section shows it.
        var usage = synced && limits is null ? _app.Usage : null;
        // Usage appears here only while syncing with unknown limits; once limits arrive,
        // RefreshPlan shows it with the storage bar.
        UsageText.Visibility = usage is null ? Visibility.Collapsed : Visibility.Visible;
        UsageText.Text = usage is null
            ? ""
            : KeepHistoryText.Usage(usage);

        // A rejected status counts as synced for the note, so the note can still describe that
        // state, together with whether a keep-history change is pending.
        var note = KeepHistoryText.Note(
            synced: synced || status.Kind == SyncStatusKind.CodeRejected,
            pending: _app.IsKeepHistoryPending,
            status: status.Kind
        );
        KeepHistoryNoteRow.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        KeepHistoryNote.Text = note ?? "";
        KeepHistoryNoteGlyph.Text = synced ? "\uE823" : "\uE946";
    }

    /// <summary>
    /// Asks again for the group's plan and usage, at most once every ten seconds.
    /// </summary>
    private void RefreshUsage()
    {
        // For example, calls at 0 s, 4 s and 12 s: the first asks, the second is skipped and the
        // third asks again.
        if (DateTime.UtcNow - _usageAsked < TimeSpan.FromSeconds(10)) return;
        _usageAsked = DateTime.UtcNow;
        _app.RefreshGroupSettings();
    }

    /// <summary>
    /// Starts at MinValue so the first call always asks.
    /// </summary>
    private DateTime _usageAsked = DateTime.MinValue;

    /// <summary>
    /// Picks an option by its <see cref="KeepHistory"/> value; false if there is no
    /// such option or it is locked.
    /// </summary>
    public bool SelectKeepHistory(KeepHistory value)
    {
        HistoryCard.BringIntoView();
        var option = KeepHistoryOptions.Children.OfType<RadioButton>()
            .FirstOrDefault(o => o.Tag is KeepHistory v && v == value);
        if (option is null || !option.IsEnabled) return false;
        option.IsChecked = true;
        return true;
    }

    /// <summary>
    /// Scrolls Settings to the history card. A section near the bottom has only a
    /// little scrolling room above it; where it can't reach the top of the window,
    /// it settles as far up as it can — still on screen, which is what matters.
    /// </summary>
    public void ShowHistorySection()
    {
        // UpdateLayout makes the card's position current, for example in a window that has just
        // opened. The card's top relative to the viewport is added to the current offset, less 60
        // pixels of room. For example, offset 100 with the card at 400 scrolls to 440. Math.Max
        // keeps the result from going below 0.
        Scroller.UpdateLayout();
        var offset = HistoryCard.TransformToAncestor(Scroller).Transform(new System.Windows.Point(0, 0)).Y;
        Scroller.ScrollToVerticalOffset(Math.Max(0, Scroller.VerticalOffset + offset - 60));
    }

    // ---------------------------------------------------------------- actions

    private void SetBusy(string? text)
    {
        // Text shows the busy row and disables the listed buttons; null hides the row and enables
        // them. Run with no busy text (Stop syncing) therefore disables nothing.
        BusyRow.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        BusyText.Text = text ?? "";
        foreach (var b in new[] { StartButton, JoinButton, SyncNowButton, JoinAnotherButton, NewCodeButton,
            StopButton, EnterCodeButton, ClearButton })
        {
            b.IsEnabled = text is null;
        }
    }

    private void ShowError(string? text)
    {
        ErrorRow.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = text ?? "";
    }

    /// <summary>
    /// The caller can't await it, so every exception is caught here and turned into the error row,
    /// through the given mapper or UserFacingError. The error row is cleared before the operation
    /// starts, and finally always re-enables the buttons and repaints.
    /// </summary>
    private async void Run(string? busy, Func<Task> operation, Func<Exception, string>? message = null)
    {
        SetBusy(busy);
        ShowError(null);
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            ShowError(message is null ? UserFacingError.Message(ex) : message(ex));
        }
        finally
        {
            SetBusy(null);
            Refresh();
        }
    }

    /// <summary>
    /// Modal. The dialog calls join with the code it collects. The page is repainted after the
    /// dialog closes, whatever the outcome.
    /// </summary>
    public void ShowJoin(string prefill, bool autoSubmit)
    {
        var dialog = new JoinDialog(
            owner: this,
            prefill: prefill,
            autoSubmit: autoSubmit,
            join: async code =>
            {
                await _app.JoinAsync(code);
            });
        dialog.ShowDialog();
        Refresh();
    }

    private void ConfirmNewCode()
    {
        if (!MessageDialog.Confirm(
                this,
                L10n.S("Make a new sync code?"),
                L10n.S("Use this if a device with the old code was lost. Your history moves to a new code; other devices will ask for the new code and keep their history until you enter it."),
                L10n.S("New sync code")))
        {
            return;
        }
        // InviteText.NewSyncCodeError replaces the default error wording for this operation.
        Run(busy: L10n.S("Making a new code…"),
            async () => await _app.NewSyncCodeAsync(),
            message: InviteText.NewSyncCodeError);
    }

    private void ConfirmStop()
    {
        if (!MessageDialog.Confirm(
                this,
                L10n.S("Stop syncing on this PC?"),
                L10n.S("This PC forgets the sync code. Its history stays here; your other devices keep syncing."),
                L10n.S("Stop syncing"),
                destructive: true))
        {
            return;
        }
        // No busy text, so the buttons stay enabled while syncing stops.
        Run(busy: null, _app.StopSyncingAsync);
    }

    /// <summary>
    /// autoConfirm skips the dialog. ClearHistory runs synchronously and returns how many items it
    /// removed: 1 gives "1 item" and 0 gives "0 items". Results and errors go to the history card's
    /// message row, not the sync error row.
    /// </summary>
    public void ConfirmClear(bool autoConfirm = false)
    {
        HistoryCard.BringIntoView();
        // On a synced device clearing removes the items on every device.
        if (!autoConfirm && !MessageDialog.Confirm(
                this,
                L10n.S("Clear history?"),
                _app.SyncCode is not null
                    ? L10n.S("Removes every item except pinned ones on all your devices. This can't be undone.")
                    : L10n.S("Removes every item except pinned ones on this PC. This can't be undone."),
                L10n.S("Clear history"),
                destructive: true))
        {
            return;
        }
        try
        {
            var removed = _app.ClearHistory();
            ShowClearMessage(
                L10n.F("Removed {0}. Pinned items were kept.", removed == 1 ? "1 item" : $"{removed} items"),
                isError: false);
        }
        catch (Exception ex)
        {
            ShowClearMessage(L10n.F("Couldn't clear the history: {0}", UserFacingError.Message(ex)), isError: true);
        }
    }

    /// <summary>
    /// 1 while a refresh of the history rows is queued, 0 otherwise; it is only changed through
    /// Interlocked.
    /// </summary>
    private int _historyRefreshQueued;

    /// <summary>
    /// A burst of store changes queues one refresh. Exchange returns the old value, so a second
    /// change that sees 1 returns at once. The flag is reset before the rows are read, so a change
    /// during RefreshHistoryRows queues another pass. Background priority lets input and rendering
    /// go first.
    /// </summary>
    private void OnStoreChanged(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _historyRefreshQueued, 1) == 1)
        {
            return;
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _historyRefreshQueued, 0);
            RefreshHistoryRows();
        });
    }

    /// <summary>
    /// For each item kind the caption shows how many deletable items there are, and the button is
    /// disabled at 0. _updating is saved and restored around the PinSortBox write, so the sort
    /// handler ignores it.
    /// </summary>
    private void RefreshHistoryRows()
    {
        var syncDescription = _app.SyncCode is not null ? L10n.S(", on all your devices") : "";
        foreach (var (kind, button, caption) in new[]
        {
            (ItemKind.Text, DeleteTextButton, DeleteTextCaption),
            (ItemKind.Image, DeleteImagesButton, DeleteImagesCaption),
            (ItemKind.File, DeleteFilesButton, DeleteFilesCaption),
        })
        {
            var count = _app.Store.DeletableCount(kind);
            caption.Text = L10n.F("{0}, pinned ones kept{1}.", DeleteText.Count(count, kind), syncDescription);
            button.IsEnabled = count > 0;
        }

        var previous = _updating;
        _updating = true;
        PinSortBox.SelectedIndex = _app.Store.PinPrefs.Sort == PinSort.Custom ? 1 : 0;
        _updating = previous;
    }

    /// <summary>
    /// Refreshes the pickers and their captions from the model and the Pro
    /// status — cheap to call after either changes, so the rest of the display
    /// doesn't have to.
    /// </summary>
    private void RefreshLayout()
    {
        // _updating is saved and restored rather than just cleared, so this can run inside Refresh
        // and still silence the SelectionChanged events that these writes raise. A layout missing
        // from PanelLayouts.All gives index -1, which clears the selection, and the handler
        // ignores -1.
        var previous = _updating;
        _updating = true;
        LayoutBox.SelectedIndex = PanelLayouts.All.ToList().IndexOf(_app.Layout);
        LookBox.SelectedIndex = Math.Max(0, Look.All.ToList().FindIndex(l => l.Id == _app.Look.Id));
        for (var i = 0; i < Look.All.Count; i++)
        {
            // Every look except Paper gets the ", needs Pro" suffix when the user has no Pro.
            LookBox.Items[i] = _app.HasPro || Look.All[i].Id == Look.Paper.Id
                ? Look.All[i].Title
                : L10n.F("{0}, needs Pro", Look.All[i].Title);
        }

        // Side shelf is entry 2; shown locked on the Free plan.
        LookBox.SelectedIndex = Math.Max(0, Look.All.ToList().FindIndex(l => l.Id == _app.Look.Id));
        // Checks the count and the item type before relabelling, since the relabel relies on item
        // 2 of the XAML list being the side shelf.
        if (LayoutBox.Items.Count > 2 && LayoutBox.Items[2] is ComboBoxItem shelf)
        {
            shelf.Content = _app.HasPro
                ? PanelLayouts.Label(PanelLayout.SideShelf)
                : L10n.F("{0}, needs Pro", PanelLayouts.Label(PanelLayout.SideShelf));
        }

        // Index 1 is Gold, matching the handler in the constructor.
        IconBox.SelectedIndex = _app.GoldIcon ? 1 : 0;
        if (IconBox.Items.Count > 1 && IconBox.Items[1] is ComboBoxItem gold)
        {
            gold.Content = _app.HasPro ? L10n.S("Gold") : L10n.F("{0}, needs Pro", L10n.S("Gold"));
        }

        IconCaption.Text = _app.HasPro
            ? L10n.S("The bird in the tray and on Bowerbird’s windows. The Start menu shortcut stays the same.")
            : L10n.S("The gold icon comes with Pro.");

        _updating = previous;

        // Captions are set after _updating is restored, because setting them raises no selection
        // events.
        LookCaption.Text = _app.HasPro
            ? L10n.S("Colours only.")
            : L10n.S("Paper is free. The other looks come with Pro.");
        LayoutCaption.Text = PanelLayouts.Caption(_app.Layout);
        ShortcutCaption.Text = PanelLayouts.ShortcutCaption(_app.Layout);
    }

    /// <summary>
    /// The count is read before the dialog so that the message can quote it. The rows are repainted
    /// directly afterwards, whether or not the delete succeeded.
    /// </summary>
    private void ConfirmDeleteAll(ItemKind kind)
    {
        var count = _app.Store.DeletableCount(kind);
        var syncDescription = _app.SyncCode is not null ? L10n.S(" on all your devices") : L10n.S(" on this PC");

        if (!MessageDialog.Confirm(
                this,
                DeleteText.Title(kind) + "?",
                L10n.F("Deletes {0}{1}. Pinned items are kept. This can't be undone.", DeleteText.Count(count, kind), syncDescription),
                DeleteText.Title(kind),
                destructive: true))
        {
            return;
        }

        try
        {
            var removed = _app.Engine.DeleteAll(kind);
            ShowClearMessage(
                DeleteText.Removed(removed, kind) + L10n.S(". Pinned items were kept."),
                isError: false);
        }
        catch (Exception ex)
        {
            ShowClearMessage(L10n.F("Couldn't delete: {0}", UserFacingError.Message(ex)), isError: true);
        }

        RefreshHistoryRows();
    }

    /// <summary>
    /// Resets the pin arrangement through the engine and resumes capture only if it was paused.
    /// Keep history is left unchanged, as the dialog says.
    /// </summary>
    private void ConfirmResetDefaults()
    {
        if (!MessageDialog.Confirm(
                this,
                L10n.S("Reset to defaults?"),
                L10n.S("Pinned items go back to newest first, without your order or locks, on all your devices, and capture turns back on on this PC. Nothing is unpinned or deleted, and Keep history stays as it is."),
                L10n.S("Reset"),
                destructive: true))
        {
            return;
        }

        _app.Engine.ResetPinArrangement();
        if (_app.IsCapturePaused)
        {
            _app.SetCapturePaused(false);
        }
        ShowClearMessage(L10n.S("Settings reset to defaults."), isError: false);
        RefreshHistoryRows();
    }

    /// <summary>
    /// Once shown, the row stays visible, and each later message replaces the text and colours.
    /// Errors use the danger brush; success uses the success brush for the glyph and the secondary
    /// brush for the text.
    /// </summary>
    private void ShowClearMessage(string text, bool isError)
    {
        ClearMessageRow.Visibility = Visibility.Visible;
        ClearMessage.Text = text;
        ClearMessageGlyph.Text = isError ? "\uE783" : "\uE930";
        ClearMessageGlyph.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            isError ? "Brush.Danger" : "Brush.Success");
        ClearMessage.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            isError ? "Brush.Danger" : "Brush.TextSecondary");
    }

    /// <summary>
    /// Returns early while _updating or in a test profile. A failure goes to the sync card's error
    /// row. The final Refresh re-reads the system state, so after a failure the box shows the
    /// unchanged system setting.
    /// </summary>
    private void SetLaunchAtLogin(bool enabled)
    {
        if (_updating || _app.Profile.IsTest)
        {
            return;
        }

        try
        {
            SystemIntegration.SetLaunchAtLogin(enabled);
            ShowError(null);
        }
        catch (Exception ex)
        {
            ShowError(L10n.F("Couldn't change launch at login: {0}", ex.Message));
        }

        // Reflect what Windows actually holds rather than what was asked for.
        Refresh();
    }

    // ------------------------------------------------- shortcut recorder

    private void StartRecording()
    {
        // The hint is cleared for a fresh attempt before the model is told that recording has
        // begun.
        _recording = true;
        _recordHint = null;
        // Stop the running shortcut so a chord being typed again doesn't fire it.
        _app.SetRecordingShortcut(true);
        Refresh();
    }

    /// <summary>
    /// Does nothing when not recording, so Closed, Deactivated and Reset can call it freely.
    /// </summary>
    private void StopRecording()
    {
        if (!_recording)
        {
            return;
        }

        _recording = false;
        _app.SetRecordingShortcut(false);
        Refresh();
    }

    /// <summary>
    /// Only acts while recording. Every key is marked handled, so Tab, Enter and the rest never
    /// reach other controls during recording.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!_recording)
        {
            return;
        }

        e.Handled = true;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for example,
        // Alt+V arrives as System with SystemKey V.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Converts the WPF key to a Win32 virtual-key code; 0 means the key has no mapping.
        var vk = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        var modifiers = System.Windows.Input.Keyboard.Modifiers;

        // Escape cancels; a modifier on its own does nothing.
        if (key == System.Windows.Input.Key.Escape && modifiers == System.Windows.Input.ModifierKeys.None)
        {
            // Escape with no modifiers cancels and keeps the current shortcut. Escape with
            // modifiers goes through the checks below like any other key.
            _recordHint = null;
            StopRecording();
            return;
        }

        // A modifier pressed alone, or an unmapped key, leaves recording on and waits for the full
        // combination.
        if (KeyCombo.IsModifierKey(vk) || vk == 0)
        {
            return;
        }

        // Each held WPF modifier becomes the matching HotkeyModifiers flag; for example,
        // Ctrl+Shift+V gives Control | Shift with the virtual-key code for V.
        var combo = new KeyCombo(
            (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) ? HotkeyModifiers.Control : 0)
            | (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) ? HotkeyModifiers.Alt : 0)
            | (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? HotkeyModifiers.Shift : 0)
            | (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows) ? HotkeyModifiers.Win : 0),
            vk);
        // Problem is checked before IsReserved. In both cases recording stays on, so the user can
        // simply press another combination.
        var problem = combo.Problem;
        if (problem is not null)
        {
            _recordHint = problem;
            // The key press is swallowed, so signal the problem with a beep.
            System.Media.SystemSounds.Beep.Play();
            Refresh();
            return;
        }
        if (combo.IsReserved)
        {
            _recordHint = L10n.F("{0} is a Windows shortcut — choose another.", combo.DisplayString);
            System.Media.SystemSounds.Beep.Play();
            Refresh();
            return;
        }

        // A valid combination ends recording here instead of through StopRecording. The new
        // shortcut is stored before recording mode is switched off in the model.
        _recordHint = null;
        _recording = false;

        _app.SetShortcut(combo);
        _app.SetRecordingShortcut(false);
        Refresh();
    }
}
