/*
 * Shows notifications one at a time from a queue. AddNotification enqueues a (title, content)
 * pair, and ShowNotification dequeues it into the bound BarTitle and BarContent and fades in. A
 * one-shot thread-pool timer then fires after five seconds and hands FadeOut to the UI dispatcher.
 * When the fade-out completes, the control collapses, clears its text and _timer, and calls
 * ShowNotification again, so the queue drains as a chain. A non-null _timer means a notification
 * is on screen, and the cancel button ends it early by disposing the timer and fading out.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Threading;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for InfoBar.xaml
    /// </summary>
    public partial class InfoBar : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises change notifications for the XAML bindings, which resolve against this control
        /// because the constructor sets DataContext to itself.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// One-shot timer for the notification on screen. It is non-null from StartTimer until
        /// FadeOut completes or the cancel button clears it.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Pending (title, content) pairs. Tuple equality compares both strings by value, so
        /// Contains in AddNotification finds duplicates.
        /// </summary>
        private readonly Queue<Tuple<string, string>> _notifications = new Queue<Tuple<string, string>>();
        /// <summary>
        /// How long a notification stays fully visible before the fade-out starts.
        /// </summary>
        private readonly int _intervalMs = 5000;


        // Title
        string _title = "";
        public string BarTitle
        {
            get { return _title; }
            set
            {
                // Raises a notification only on a real change, so clearing an already empty title
                // does not re-render.
                if (value != _title)
                {
                    _title = value;
                    OnPropertyChanged("BarTitle");
                }
            }
        }
        // Content
        private string _content = "";
        public string BarContent
        {
            get { return _content; }
            set
            {
                if (value != _content)
                {
                    _content = value;
                    OnPropertyChanged("BarContent");
                }
            }
        }


        public InfoBar()
        {
            InitializeComponent();
            // Set binding
            DataContext = this;

            // Starts fully transparent so nothing shows until the first FadeIn.
            Opacity = 0;
        }

        public void AddNotification(string title, string content, bool isUnique = false)
        {
            // check if this is the first notificaiton
            bool firstNotification = _notifications.Count == 0;
            // check if the notifcation is unique
            var newNotification = new Tuple<string, string>(title, content);
            // A unique notification is dropped if an equal pair is queued, or if it matches the
            // text on screen while the timer runs. For example, adding ("Saved", "Done") twice
            // with isUnique while the first is showing returns on the second call.
            if (isUnique)
            {
                // if it is queued or it is the active notification => already exists
                if (_notifications.Contains(newNotification) || (_timer != null && BarTitle == title && BarContent == content))
                {
                    return;
                }
            }
            _notifications.Enqueue(newNotification);

            // show the notification immediately if this is the first one and timer is not running
            if (firstNotification && _timer == null)
            {
                // Shows at once only when the queue was empty before this call and nothing is on
                // screen. Otherwise the FadeOut completion chain dequeues the item later.
                ShowNotification();
            }
        }

        private void ShowNotification()
        {
            // On an empty queue nothing happens, and the control stays collapsed until the next
            // AddNotification.
            if (_notifications.Count > 0)
            {
                var notification = _notifications.Dequeue();

                BarTitle = notification.Item1;
                BarContent = notification.Item2;

                // Start fade-in
                FadeIn();

                // Wait 5s and starts the fade-out
                StartTimer();
            }
        }

        private void StartTimer()
        {
            _timer?.Dispose();
            // The callback runs on a thread-pool thread, but FadeOut touches dependency
            // properties, so it goes through the dispatcher unless already on it. The due time is
            // _intervalMs with period Infinite, so it fires once. With no Application.Current,
            // nothing runs.
            _timer = new Timer(x =>
            {
                if (Application.Current?.Dispatcher.CheckAccess() == true)
                {
                    FadeOut();
                }
                else
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FadeOut();
                    }));
                }
            }, null, _intervalMs, Timeout.Infinite);
        }

        public void FadeIn()
        {
            // Made visible again because the previous FadeOut completion collapsed the control.
            Visibility = Visibility.Visible;

            DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromSeconds(0.5)));
            // BeginAnimation replaces any opacity animation still running, such as a fade-out in
            // progress.
            BeginAnimation(OpacityProperty, doubleAnimation);
        }

        public void FadeOut()
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromSeconds(0.5)));
            // The next notification starts only after the fade-out finishes. Clearing _timer
            // before ShowNotification lets the next item start its own timer, and lets
            // AddNotification show immediately once the queue is empty.
            doubleAnimation.Completed += delegate (object? sender, EventArgs e)
            {
                // Hide user control
                Visibility = Visibility.Collapsed;

                _timer = null;

                BarTitle = "";
                BarContent = "";

                ShowNotification();
            };
            BeginAnimation(OpacityProperty, doubleAnimation);
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Disposing first keeps the pending timer from triggering a second FadeOut after this
            // one.
            _timer?.Dispose();
            _timer = null;
            FadeOut();
        }
    }
}
