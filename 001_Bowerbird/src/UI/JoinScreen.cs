/*
 * Builds the join-with-code panel in code and runs one join attempt at a time. The typed text is
 * parsed into a SyncCode and passed to a join delegate supplied by the caller. The result is
 * reported either through the Joined event or as an inline error message. A single _busy flag, set
 * and cleared by SetBusy around the await, stops Enter, the Join button and the auto-submit on
 * load from starting a second attempt, and it disables the inputs meanwhile. JoinDialog wraps the
 * panel in a fixed-width window and maps its Joined and Cancelled events onto DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>The "join with a code" panel: type the 24 characters another device
/// generated, then join. On success it raises <see cref="Joined"/> and the owner
/// decides what comes next.</summary>
internal sealed class JoinForm : StackPanel
{
    /// <summary>
    /// Supplied by the owner; the panel only awaits it and never looks at how joining is done.
    /// </summary>
    private readonly Func<SyncCode, Task> _join;
    private readonly TextBox _code;
    private readonly TextBlock _error;
    private readonly StackPanel _errorRow;
    private readonly StackPanel _working;
    private readonly Button _joinButton;
    private readonly Button? _cancel;
    /// <summary>
    /// True from a successfully parsed code until the join delegate finishes; read by Submit and by
    /// the rule that enables the Join button.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Raised only after the join delegate completes without throwing.
    /// </summary>
    public event Action? Joined;
    public event Action? Cancelled;

    public JoinForm(string prefill, bool autoSubmit, Func<SyncCode, Task> join, bool showCancel)
    {
        _join = join;

        _code = new TextBox { Text = prefill, Tag = "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX", FontSize = 16, MinHeight = 40, Padding = new(12, 7, 12, 8) };
        _code.SetResourceReference(TextBox.FontFamilyProperty, "Font.Mono");
        System.Windows.Automation.AutomationProperties.SetName(_code, L10n.S("Sync code"));
        _code.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Submit(); };
        // The Join button stays disabled for blank or whitespace-only text and while a join is
        // running. Prefill is assigned before this handler is attached, so the handler first runs
        // on a later edit, after _joinButton exists; the button's initial state is set where it is
        // created.
        _code.TextChanged += (_, _) => _joinButton.IsEnabled = !_busy && _code.Text.Trim().Length > 0;

        var icon = new TextBlock { Text = "\uE783" /* Error */, FontSize = 14, Margin = new(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(TextBlock.StyleProperty, "Text.Icon");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
        // Collapsed until ShowError receives a non-null message.
        _errorRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
        _errorRow.Children.Add(icon);
        _errorRow.Children.Add(_error);

        var explain = new TextBlock
        {
            Text = L10n.S("Find the code in Bowerbird's settings on your other device. This PC's history is kept and uploaded to the shared one — only enter a code from your own devices."),
            Margin = new(0, 12, 0, 0),
        };
        explain.SetResourceReference(TextBlock.StyleProperty, "Text.Caption");

        var spinner = new ContentControl();
        spinner.SetResourceReference(StyleProperty, "Spinner");
        var working = new TextBlock { Text = L10n.S("Joining…"), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        working.SetResourceReference(TextBlock.StyleProperty, "Text.Caption");
        _working = new StackPanel { Orientation = Orientation.Horizontal, Visibility = System.Windows.Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        _working.Children.Add(spinner);
        _working.Children.Add(working);

        _joinButton = new Button { Content = "Join", MinWidth = 110, IsEnabled = prefill.Trim().Length > 0 };
        _joinButton.SetResourceReference(StyleProperty, "Button.Accent");
        _joinButton.Click += (_, _) => Submit();

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        if (showCancel)
        {
            // IsCancel makes Esc press this button, so Esc also raises Cancelled.
            _cancel = new Button { Content = L10n.S("Cancel"), MinWidth = 110, Margin = new(0, 0, 8, 0), IsCancel = true };
            _cancel.Click += (_, _) => Cancelled?.Invoke();
            row.Children.Add(_cancel);
        }
        row.Children.Add(_joinButton);

        var buttons = new DockPanel { Margin = new(0, 18, 0, 0), LastChildFill = false };
        buttons.Children.Add(_working);
        // With LastChildFill off, the progress row stays at the left and the button row docks at
        // the right.
        DockPanel.SetDock(row, System.Windows.Controls.Dock.Right);
        buttons.Children.Add(row);

        Children.Add(_code);
        Children.Add(_errorRow);
        Children.Add(explain);
        Children.Add(buttons);

        // Focus and caret are set once the panel is loaded, with the caret placed after any
        // prefilled text. Auto-submit also waits until then, so its progress or error appears in a
        // visible panel.
        Loaded += (_, _) =>
        {
            _code.Focus();
            _code.CaretIndex = _code.Text.Length;
            if (autoSubmit) Submit();
        };
    }

    /// <summary>
    /// A null message hides the error row; any string, even an empty one, shows it.
    /// </summary>
    private void ShowError(string? message)
    {
        _error.Text = message ?? "";
        _errorRow.Visibility = message == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Because this is async void, failures raised by the join are all caught below and turned into
    /// messages rather than left unhandled.
    /// </summary>
    public async void Submit()
    {
        // Ignores repeated Enter presses or clicks while a join is pending.
        if (_busy) return;
        ShowError(null);
        SyncCode code;
        try
        {
            // A format error is reported before SetBusy, so a malformed code never shows the
            // progress row or reaches the join delegate.
            code = SyncCode.Parse(_code.Text);
        }
        catch (SyncCodeFormatException)
        {
            ShowError(L10n.S("That doesn't look like a sync code. It has 24 letters and digits, like XXXX-XXXX-…"));
            return;
        }
        SetBusy(true);
        try
        {
            // "Joining…" keeps standing until the owner's join has finished.
            await _join(code);
            // The catches are tried in order: NotFound, then network failures, then everything
            // else through UserFacingError. An ApiException matching neither filter falls to the
            // last case.
            Joined?.Invoke();
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            ShowError(L10n.S("Sync code not recognized. Check it on your other device."));
        }
        catch (ApiException e) when (e.IsNetwork)
        {
            ShowError(L10n.S("Can't reach the sync server. Check your connection and try again."));
        }
        catch (Exception e)
        {
            ShowError(UserFacingError.Message(e));
        }
        finally
        {
            // Also runs on success, after the Joined handlers return, and restores the inputs.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _working.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _code.IsEnabled = !busy;
        // Applies the same rule as the TextChanged handler, because busy changes don't raise
        // TextChanged.
        _joinButton.IsEnabled = !busy && _code.Text.Trim().Length > 0;
        if (_cancel != null) _cancel.IsEnabled = !busy;
    }
}

/// <summary>"Join with a code": a small window holding the join panel
/// (Join ▸ Cancel). <see cref="System.Windows.Window.DialogResult"/> is true on a
/// successful join.</summary>
internal sealed class JoinDialog : FluentWindow
{
    public JoinDialog(System.Windows.Window? owner, string prefill, bool autoSubmit, Func<SyncCode, Task> join)
    {
        Title = L10n.S("Join with a code");
        Width = 480;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        // A hidden owner window is used neither for centering nor as Owner.
        WindowStartupLocation = owner is { IsVisible: true } ? System.Windows.WindowStartupLocation.CenterOwner : System.Windows.WindowStartupLocation.CenterScreen;
        if (owner is { IsVisible: true }) Owner = owner;
        // Without an owner, the dialog gets its own taskbar entry.
        ShowInTaskbar = Owner == null;

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
        var headingIcon = new TextBlock { Text = "\uE772" /* Link */, FontSize = 22, Margin = new(0, 0, 12, 0) };
        headingIcon.SetResourceReference(TextBlock.StyleProperty, "Text.Icon");
        headingIcon.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
        var headingText = new TextBlock { Text = L10n.S("Join with a code"), VerticalAlignment = VerticalAlignment.Center };
        headingText.SetResourceReference(TextBlock.StyleProperty, "Text.Subtitle");
        heading.Children.Add(headingIcon);
        heading.Children.Add(headingText);

        var form = new JoinForm(prefill, autoSubmit, join, showCancel: true);
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return that value. A dialog the user already closed takes none.
        form.Joined += () => { if (IsVisible) DialogResult = true; };
        form.Cancelled += () => DialogResult = false;

        var panel = new StackPanel { Margin = new(26, 22, 26, 24) };
        panel.Children.Add(heading);
        panel.Children.Add(form);
        Content = panel;
    }
}
