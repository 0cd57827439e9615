/*
 * Displays the launcher's progress window and exposes the calls that Program uses to drive it.
 * When the form is first shown, it passes itself and the command-line arguments to
 * Program.RunAsync. RunAsync then reports states, download progress, an update offer or a failure
 * through the internal methods. Each of those methods routes its control changes through OnUi, so
 * it can be called from any thread. The two buttons answer an offer by completing the task from
 * WaitForUpdateChoiceAsync, so that task has to exist before a click for the answer to reach the
 * caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HistoryChecker.Updater;

internal sealed class LauncherForm : Form
{
    private readonly string[] _args;
    private readonly Label _state = new();
    private readonly Label _title = new();
    private readonly Label _detail = new();
    private readonly Label _percent = new();
    private readonly ProgressBar _progress = new();
    private readonly Button _primary = new();
    private readonly Button _secondary = new();
    /// <summary>
    /// Created by WaitForUpdateChoiceAsync and completed by CompleteChoice; while null, a click
    /// only hides the buttons.
    /// </summary>
    private TaskCompletionSource<bool>? _choice;

    internal LauncherForm(string[] args)
    {
        _args = args;
        Text = "History Checker Launcher";
        ClientSize = new Size(610, 350);
        // Size already includes the borders around ClientSize, so pinning both limits to it keeps
        // the window at exactly that size.
        MinimumSize = MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorTranslator.FromHtml("#0F1115");
        ForeColor = ColorTranslator.FromHtml("#ECEFF4");
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;

        Panel logoBox = new() { Location = new(34, 34), Size = new(70, 70), BackColor = ColorTranslator.FromHtml("#15181D") };
        logoBox.Paint += (_, e) => DrawLogo(e.Graphics, logoBox.ClientRectangle);
        Controls.Add(logoBox);
        Label brand = Label("HISTORY CHECKER", 124, 36, 410, 24, 11, true, "#D92B3F");
        _state.SetBounds(124, 68, 420, 22);
        _state.Font = new Font("Consolas", 9F, FontStyle.Bold);
        _state.ForeColor = ColorTranslator.FromHtml("#3CCB7F");
        Controls.Add(brand); Controls.Add(_state);

        Panel line = new() { Location = new(34, 121), Size = new(542, 1), BackColor = ColorTranslator.FromHtml("#2A3038") };
        Controls.Add(line);
        _title.SetBounds(34, 148, 542, 38);
        _title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        _title.Text = "Starting History Checker";
        _detail.SetBounds(34, 192, 542, 44);
        _detail.Font = new Font("Segoe UI", 10F);
        _detail.ForeColor = ColorTranslator.FromHtml("#A5ACB8");
        _detail.Text = "Preparing the launcher...";
        Controls.Add(_title); Controls.Add(_detail);
        _progress.SetBounds(34, 246, 480, 12);
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.MarqueeAnimationSpeed = 28;
        _percent.SetBounds(520, 240, 56, 24);
        _percent.TextAlign = ContentAlignment.MiddleRight;
        _percent.Font = new Font("Consolas", 9F, FontStyle.Bold);
        Controls.Add(_progress); Controls.Add(_percent);
        ConfigureButton(_primary, "UPDATE", 360, 282, "#D92B3F");
        ConfigureButton(_secondary, "LATER", 468, 282, "#1A1F26");
        // Hidden until ShowUpdate or ShowFailure; SetState hides them again on every state change.
        _primary.Visible = _secondary.Visible = false;
        _primary.Click += (_, _) => CompleteChoice(true);
        _secondary.Click += (_, _) => CompleteChoice(false);
        Controls.Add(_primary); Controls.Add(_secondary);

        // Task.Yield lets the Shown handler return first, so the window finishes appearing before
        // the update work begins.
        Shown += async (_, _) =>
        {
            await Task.Yield();
            await Program.RunAsync(this, _args);
        };
    }

    /// <summary>
    /// Known state names choose a title, and any other name falls back to the starting title. When
    /// indeterminate is true, the bar animates, the percentage label is blank and percent is
    /// ignored. Otherwise percent is clamped to 0–100, so 120 shows as 100%.
    /// </summary>
    internal void SetState(string state, string detail, int percent, bool indeterminate)
    {
        OnUi(() =>
        {
            _state.Text = "●  " + state;
            _title.Text = state switch
            {
                "CHECKING" => "Checking for updates",
                "DOWNLOADING" => "Downloading update",
                "VERIFYING" => "Verifying package",
                "INSTALLING" => "Installing update",
                "READY" => "History Checker is ready",
                "LAUNCHER UPDATE" or "UPDATING LAUNCHER" => "Updating launcher",
                _ => "Starting History Checker"
            };
            _detail.Text = detail;
            _primary.Visible = _secondary.Visible = false;
            _progress.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            _progress.MarqueeAnimationSpeed = indeterminate ? 28 : 0;
            if (!indeterminate) _progress.Value = Math.Clamp(percent, 0, 100);
            _percent.Text = indeterminate ? string.Empty : $"{Math.Clamp(percent, 0, 100)}%";
        });
    }

    /// <summary>
    /// Downloaded bytes fill only 0–78 of the bar, leaving the rest for the later states: 5 MB of
    /// 10 MB gives 5×78/10 = 39%. Without a positive total (no Content-Length), nothing changes.
    /// </summary>
    internal void ReportDownload(long received, long? total)
    {
        if (total is null or <= 0) return;
        int percent = (int)Math.Clamp(received * 78 / total.Value, 0, 78);
        OnUi(() =>
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = percent;
            _percent.Text = $"{percent}%";
            // Dividing by 1048576, the number of bytes in a MiB, gives megabytes shown with one
            // decimal.
            _detail.Text = $"Downloaded {received / 1048576.0:0.0} of {total.Value / 1048576.0:0.0} MB";
        });
    }

    /// <summary>
    /// The amber state colour set here is not reset by SetState, so later states keep it.
    /// </summary>
    internal void ShowUpdate(string version)
    {
        OnUi(() =>
        {
            _state.Text = "●  UPDATE AVAILABLE";
            _state.ForeColor = ColorTranslator.FromHtml("#D9A63A");
            _title.Text = $"History Checker {version} is ready";
            _detail.Text = "Install the verified update now. Your local profile and settings will be preserved.";
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _percent.Text = string.Empty;
            _primary.Text = "UPDATE";
            _secondary.Text = "LATER";
            _primary.Visible = _secondary.Visible = true;
        });
    }

    /// <summary>
    /// RunContinuationsAsynchronously stops the awaiting update code from running inline inside the
    /// button's Click handler. Each call replaces the previous source.
    /// </summary>
    internal Task<bool> WaitForUpdateChoiceAsync()
    {
        _choice = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return _choice.Task;
    }

    /// <summary>
    /// RETRY restarts the whole launcher process. OPEN APP is shown and wired only when canLaunch
    /// is true.
    /// </summary>
    internal void ShowFailure(string message, bool canLaunch)
    {
        OnUi(() =>
        {
            _state.Text = "×  UPDATE ERROR";
            _state.ForeColor = ColorTranslator.FromHtml("#D92B3F");
            _title.Text = "The update could not be installed";
            _detail.Text = message;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _percent.Text = string.Empty;
            _primary.Text = "RETRY";
            _primary.Visible = true;
            _secondary.Text = "OPEN APP";
            _secondary.Visible = canLaunch;
            // These handlers are added alongside the constructor's CompleteChoice handlers, so a
            // click still runs both.
            _primary.Click += (_, _) => Application.Restart();
            if (canLaunch)
                _secondary.Click += (_, _) =>
                {
                    Program.LaunchApp(Path.Combine(AppContext.BaseDirectory, "app", "HistoryChecker.Alpha.exe"));
                    CloseSafely();
                };
        });
    }

    /// <summary>
    /// Closing the form passed to Application.Run ends the message loop in Main.
    /// </summary>
    internal void CloseSafely() => OnUi(Close);

    /// <summary>
    /// TrySetResult ignores any later click once the task already has a result.
    /// </summary>
    private void CompleteChoice(bool result)
    {
        _primary.Visible = _secondary.Visible = false;
        _choice?.TrySetResult(result);
    }

    /// <summary>
    /// Off the UI thread, BeginInvoke queues the action without waiting, so callers never block on
    /// the UI.
    /// </summary>
    private void OnUi(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    private static Label Label(string text, int x, int y, int w, int h, float size, bool bold, string color) => new()
    {
        Text = text,
        Location = new(x, y),
        Size = new(w, h),
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = ColorTranslator.FromHtml(color)
    };

    private static void ConfigureButton(Button button, string text, int x, int y, string color)
    {
        button.Text = text;
        button.SetBounds(x, y, 100, 40);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#2A3038");
        button.BackColor = ColorTranslator.FromHtml(color);
        button.ForeColor = ColorTranslator.FromHtml("#ECEFF4");
        button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The rectangle is drawn at 1,1 with width and height reduced by 3, which keeps the 2-pixel
    /// pen inside the panel. The bolt points are fixed pixel coordinates sized for the 70×70 panel.
    /// </summary>
    private static void DrawLogo(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using Pen pen = new(ColorTranslator.FromHtml("#D92B3F"), 2);
        g.DrawRectangle(pen, 1, 1, bounds.Width - 3, bounds.Height - 3);
        using SolidBrush brush = new(ColorTranslator.FromHtml("#D92B3F"));
        Point[] bolt = [new(39, 11), new(19, 38), new(34, 38), new(27, 60), new(53, 30), new(38, 30)];
        g.FillPolygon(brush, bolt);
    }
}
