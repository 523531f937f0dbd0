/*
 * Shows a cancellable progress dialog while archive work runs on a thread-pool thread. The runner
 * starts the work, then runs a message loop on the calling thread around the form. The form
 * receives progress as an IProgress, throttles it on both the reporting and the UI side, and
 * cancels its token when the user closes it. When the work task ends, a continuation keeps the
 * dialog up for a minimum time, then marshals completion and loop exit to the UI thread. The
 * runner then rethrows any captured exception on the caller's thread.
 */
using System.Runtime.ExceptionServices;
using ALNEVEX;

namespace ALNEVEX.Cli;

/// <summary>右クリック操作中に表示する進捗ダイアログ。</summary>
internal sealed class OperationProgressForm : Form, IProgress<CompressionProgress>
{
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    private readonly Label _detailLabel;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Touched only on the UI thread, by ApplyReport.
    /// </summary>
    private long _lastReportTicks;
    /// <summary>
    /// Written by the reporting thread through Volatile; zero means nothing has been queued yet.
    /// </summary>
    private long _lastEnqueueTicks;
    /// <summary>
    /// Reports closer together than this are dropped unless they mark completion.
    /// </summary>
    private const int MinReportIntervalMs = 30;

    public OperationProgressForm(string title)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(460, 88);

        _statusLabel = new Label
        {
            AutoSize = false,
            Location = new Point(12, 10),
            Size = new Size(436, 20),
            Text = "準備しています…",
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(12, 34),
            Size = new Size(436, 22),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
        };

        _detailLabel = new Label
        {
            AutoSize = false,
            Location = new Point(12, 62),
            Size = new Size(436, 20),
            Text = string.Empty,
        };

        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_detailLabel);

        // A user close requests cancellation, which the running work sees through Token.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && !_cts.IsCancellationRequested)
                _cts.Cancel();
        };
    }

    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Called from the worker thread. It drops a non-terminal report that arrives within 30 ms of
    /// the last queued one; for example, reports at 0, 10 and 35 ms queue only the first and third.
    /// A report with Completed &gt;= Total &gt; 0 always passes, and accepted reports are posted to
    /// the UI thread without waiting.
    /// </summary>
    public void Report(CompressionProgress value)
    {
        if (IsDisposed)
            return;

        var now = Environment.TickCount64;
        var isTerminal = value.Total > 0 && value.Completed >= value.Total;
        // 完了以外の報告は、前回の送信から一定時間経っていなければスキップ
        var lastEnqueue = Volatile.Read(ref _lastEnqueueTicks);
        if (!isTerminal && lastEnqueue != 0 && now - lastEnqueue < MinReportIntervalMs)
            return;

        Volatile.Write(ref _lastEnqueueTicks, now);

        if (InvokeRequired)
            BeginInvoke(() => ApplyReport(value));
        else
            ApplyReport(value);
    }

    private void ApplyReport(CompressionProgress value)
    {
        if (IsDisposed)
            return;

        var now = Environment.TickCount64;
        // A second throttle on the UI thread, since posted reports can arrive bunched; here only
        // Completed < Total counts as unfinished, so a report with Total 0 is always applied.
        if (_lastReportTicks != 0 &&
            now - _lastReportTicks < MinReportIntervalMs &&
            value.Completed < value.Total)
        {
            return;
        }

        _lastReportTicks = now;
        _statusLabel.Text = string.IsNullOrEmpty(value.CurrentItem)
            ? value.Phase
            : $"{value.Phase}: {value.CurrentItem}";

        if (value.IsIndeterminate)
        {
            _progressBar.Style = ProgressBarStyle.Marquee;
            _detailLabel.Text = string.Empty;
        }
        else if (value.HasByteProgress)
        {
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Maximum = 100;
            _progressBar.Value = Math.Clamp(value.BytePercent, 0, 100);
            // A byte total of exactly 100 is treated as a percentage scale, so item counts are
            // shown instead of sizes, e.g. 40%（2 / 5）.
            if (value.BytesTotal == 100)
            {
                _detailLabel.Text = value.Total > 1
                    ? $"{value.BytePercent}%（{value.Completed} / {value.Total}）"
                    : $"{value.BytePercent}%";
            }
            else
            {
                _detailLabel.Text =
                    $"{value.BytePercent}%（{FormatBytes(value.BytesCompleted)} / {FormatBytes(value.BytesTotal)}）";
            }
        }
        else
        {
            _progressBar.Style = ProgressBarStyle.Continuous;
            // Maximum stays at least 1 even when Total is 0; for example Completed 3 of Total 4
            // fills three quarters of the bar.
            var max = Math.Max(1, value.Total);
            _progressBar.Maximum = max;
            _progressBar.Value = Math.Clamp(value.Completed, 0, max);
            _detailLabel.Text = $"{value.Percent}%（{value.Completed} / {value.Total}）";
        }

        // Forces an immediate repaint and pumps pending messages between posted updates.
        Refresh();
        Application.DoEvents();
    }

    public void SetComplete(string phase)
    {
        // A 1-of-1 report counts as terminal, so neither throttle drops it.
        Report(new CompressionProgress(phase, 1, 1, string.Empty));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _cts.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Binary units with at most one decimal: 1536 becomes 1.5 KB, while 1023 stays 1023 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long kb = 1024;
        const long mb = kb * 1024;
        const long gb = mb * 1024;
        if (bytes >= gb) return $"{bytes / (double)gb:0.#} GB";
        if (bytes >= mb) return $"{bytes / (double)mb:0.#} MB";
        if (bytes >= kb) return $"{bytes / (double)kb:0.#} KB";
        return $"{bytes} B";
    }
}

internal static class OperationProgressRunner
{
    /// <summary>
    /// Minimum time the dialog stays visible after it is shown.
    /// </summary>
    private const int MinVisibleMs = 400;

    public static void Run(
        string title,
        bool showProgress,
        Action<IProgress<CompressionProgress>?, CancellationToken> action)
    {
        // Without a dialog the action runs synchronously on the caller's thread with no progress
        // sink and a token that never cancels, so its exceptions propagate directly.
        if (!showProgress || !OperatingSystem.IsWindows())
        {
            action(null, CancellationToken.None);
            return;
        }

        WinFormsAppBootstrap.EnsureInitialized();

        using var form = new OperationProgressForm(title);
        Exception? fault = null;

        // The work runs off the UI thread; its exception is stored rather than thrown, so it can
        // be rethrown after the message loop ends.
        var work = Task.Run(() =>
        {
            try
            {
                action(form, form.Token);
            }
            catch (Exception ex)
            {
                fault = ex;
            }
        });

        // Blocks until the context calls ExitThread after the work has finished.
        Application.Run(new OperationProgressApplicationContext(form, work, MinVisibleMs));

        // Cancellation is rethrown as is; other faults keep their original stack trace through
        // ExceptionDispatchInfo.
        if (fault is OperationCanceledException)
            throw fault;
        if (fault is not null)
            ExceptionDispatchInfo.Capture(fault).Throw();
    }

    private sealed class OperationProgressApplicationContext : ApplicationContext
    {
        public OperationProgressApplicationContext(
            OperationProgressForm form,
            Task work,
            int minVisibleMs)
        {
            MainForm = form;
            // A user close only cancels the token; the dialog stays until the work has ended, so
            // Run never returns, or disposes the form, while the work still runs.
            form.FormClosing += (_, e) => e.Cancel = !work.IsCompleted;
            form.Show();
            // Reading Handle creates the window handle now, so InvokeRequired and BeginInvoke work
            // from the continuation even if the work finishes immediately.
            _ = form.Handle;

            var shownAt = Environment.TickCount64;
            // Runs on the default scheduler whether the work succeeded or failed; if the work
            // ended after 150 ms, it sleeps 250 ms to reach the 400 ms minimum.
            _ = work.ContinueWith(
                _ =>
                {
                    var elapsed = Environment.TickCount64 - shownAt;
                    if (elapsed < minVisibleMs)
                        Thread.Sleep((int)(minVisibleMs - elapsed));

                    EndUi(this, form);
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }

        private void EndUi(OperationProgressApplicationContext ctx, OperationProgressForm form)
        {
            // Runs on the UI thread: a final 1-of-1 report, then closing the form, then ExitThread
            // to end Application.Run; the disposed check skips the first two when the form is
            // already gone.
            void Finish()
            {
                if (!form.IsDisposed)
                {
                    form.SetComplete("完了");
                    form.Close();
                }

                ctx.ExitThread();
            }

            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(Finish));
                return;
            }

            Finish();
        }
    }
}
