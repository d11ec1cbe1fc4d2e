/*
 * Runs only the last of a burst of actions, once a fixed interval passes with no newer call. Each
 * call disposes the pending System.Threading.Timer and starts a new one-shot timer, so an action
 * queued earlier is dropped. Debounce runs the action on a thread-pool thread, and DebounceUI
 * hands it to the WPF dispatcher. Both methods share the one _timer, so a call to either replaces
 * whatever the other had pending.
 */
using System;
using System.Threading;
using System.Windows;

namespace FenraNor
{
    public class Debouncer
    {
        private Timer _timer;
        private readonly int _intervalMs;

        public Debouncer(int intervalMs)
        {
            _intervalMs = intervalMs;
        }

        public void Debounce(Action action)
        {
            _timer?.Dispose(); // Reset the timer

            _timer = new Timer(_ =>
            {
                action.Invoke();
            }, null, _intervalMs, Timeout.Infinite); // Execute once after the interval
        }

        public void DebounceUI(Action action)
        {
            _timer?.Dispose(); // Reset the timer

            _timer = new Timer(_ =>
            {
                // When Application.Current is null, neither branch runs the action, because both
                // reach the dispatcher through null-conditional access.
                if (Application.Current?.Dispatcher.CheckAccess() == true)
                {
                    action.Invoke();
                }
                else
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        action.Invoke();
                    }));
                }
            }, null, _intervalMs, Timeout.Infinite); // Execute once after the interval
        }
    }
}
