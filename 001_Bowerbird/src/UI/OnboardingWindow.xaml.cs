/*
 * Walks the first run through three stacked panels, welcome, join and created, and each Show
 * method makes exactly one of them visible. Creating calls StartHistory.RunAsync while the welcome
 * buttons are locked, then shows the returned code as a QR image and as text. Joining hosts a
 * fresh JoinForm wired to _app.JoinAsync. Skip, Done and a successful join all end in Finish,
 * which raises Finished and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>The first-run window. Two options: start a new history (then show its code + QR) or
/// join one. When the user is through, <see cref="Finished"/> fires.</summary>
internal sealed partial class OnboardingWindow : FluentWindow
{
    private readonly AppModel _app;
    private readonly Action<SyncCode> _copyCode;
    /// <summary>
    /// Set only by ShowCreated, so Copy does nothing until a history has been created.
    /// </summary>
    private SyncCode? _created;

    public OnboardingWindow(AppModel app, Action<SyncCode> copyCode)
    {
        _app = app;
        _copyCode = copyCode;
        InitializeComponent();
        Localizer.Apply(this);
        ShortcutTip.Text = L10n.F("Press {0} anywhere to open your history. Pick an item and press Enter to paste it.", _app.Shortcut.DisplayString);

        CreateOption.Click += (_, _) => Create();
        JoinOption.Click += (_, _) => ShowJoin("", autoSubmit: false);
        BackButton.Click += (_, _) => ShowWelcome();
        SkipButton.Click += (_, _) => Finish();
        DoneButton.Click += (_, _) => Finish();
        CreatedCopyButton.Click += (_, _) => { if (_created is not null) _copyCode(_created); };
    }

    /// <summary>Fired once the user is through (joined, created-and-continued, or skipped).</summary>
    public event Action? Finished;

    /// <summary>
    /// True only while the join step is visible, since ShowWelcome and ShowCreated both collapse
    /// it.
    /// </summary>
    public bool IsShowingJoin => JoinStep.Visibility == Visibility.Visible;

    private void Finish()
    {
        // Raised before Close, so handlers run while the window is still open.
        Finished?.Invoke();
        Close();
    }

    // MARK: steps

    public void ShowWelcome()
    {
        WelcomeStep.Visibility = Visibility.Visible;
        JoinStep.Visibility = Visibility.Collapsed;
        CreatedStep.Visibility = Visibility.Collapsed;
    }

    public void ShowJoin(string prefill, bool autoSubmit)
    {
        // A new form replaces the hosted one on every call, so each visit starts from the given
        // prefill; a successful join ends onboarding through Finish.
        var form = new JoinForm(prefill, autoSubmit, code => _app.JoinAsync(code), showCancel: false);
        form.Joined += Finish;
        JoinHost.Content = form;

        WelcomeStep.Visibility = Visibility.Collapsed;
        JoinStep.Visibility = Visibility.Visible;
        CreatedStep.Visibility = Visibility.Collapsed;
    }

    public void ShowCreated(SyncCode code)
    {
        _created = code;
        CreatedQr.Source = QrCode.Create(code.JoinUrl);
        CreatedCode.Text = code.Formatted;

        WelcomeStep.Visibility = Visibility.Collapsed;
        JoinStep.Visibility = Visibility.Collapsed;
        CreatedStep.Visibility = Visibility.Visible;
    }

    private async void Create()
    {
        WelcomeErrorRow.Visibility = Visibility.Collapsed;
        SetCreating(true);
        try
        {
            // A null result leaves the welcome step in place with no error shown.
            if (await StartHistory.RunAsync(this, _app) is { } code)
                ShowCreated(code);
        }
        catch (ApiException ex) when (ex.IsNetwork)
        {
            // Network failures get this fixed hint toward Skip; every other exception falls
            // through to the general mapping below.
            ShowWelcomeError(L10n.S("Can't reach the sync server. Check your connection, or skip for now."));
        }
        catch (Exception ex)
        {
            ShowWelcomeError(UserFacingError.Message(ex));
        }
        finally
        {
            // Runs after success, failure or a null result, so the options are always unlocked
            // again.
            SetCreating(false);
        }
    }

    private void ShowWelcomeError(string text)
    {
        WelcomeError.Text = text;
        WelcomeErrorRow.Visibility = Visibility.Visible;
    }

    /// <summary>While "Start a new history" is in flight, swap the chevron for the spinner and lock
    /// the options so a second click can't fire.</summary>
    private void SetCreating(bool creating)
    {
        CreateSpinner.Visibility = creating ? Visibility.Visible : Visibility.Collapsed;
        CreateChevron.Visibility = creating ? Visibility.Collapsed : Visibility.Visible;
        CreateOption.IsEnabled = JoinOption.IsEnabled = SkipButton.IsEnabled = !creating;
    }
}
