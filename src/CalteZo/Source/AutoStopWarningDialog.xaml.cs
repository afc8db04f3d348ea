/*
 * Counts down once per second from the given number and closes itself at zero, unless the Keep
 * Going button closes it first. KeptGoing reports which happened: it is true only after the
 * button.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace BrilaVex;

public partial class AutoStopWarningDialog : Window
{
    private readonly int _countdownSeconds;
    private int _remaining;
    private DispatcherTimer? _timer;

    public bool KeptGoing { get; private set; }

    public AutoStopWarningDialog(int countdownSeconds)
    {
        _countdownSeconds = countdownSeconds;
        _remaining = countdownSeconds;
        InitializeComponent();
        UpdateMessage();
        // The countdown starts on Loaded, so ticks never touch a window that isn't displayed.
        Loaded += (s, e) => StartCountdown();
    }

    private void StartCountdown()
    {
        _timer = new DispatcherTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (s, e) =>
        {
            _remaining--;
            UpdateMessage();
            // Using <= also handles a start of zero or less, which closes on the first tick.
            if (_remaining <= 0)
            {
                _timer.Stop();
                KeptGoing = false;
                Close();
            }
        };
        _timer.Start();
    }

    private void UpdateMessage()
    {
        // Pluralizes by count: 1 gives "1 second", 5 gives "5 seconds".
        MessageTextBlock.Text = $"Capture will stop automatically in {_remaining} second{(_remaining == 1 ? "" : "s")}.";
    }

    private void KeepGoingButton_Click(object sender, RoutedEventArgs e)
    {
        _timer?.Stop();
        KeptGoing = true;
        Close();
    }
}
