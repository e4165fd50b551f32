/*
 * Shows the given image streams one after another, each for DisplayInterval, with a countdown
 * label, an optional repeating ring sound and an optional one-shot warning sound per image. The
 * four System.Timers timers raise their events on thread-pool threads, so window updates go
 * through Dispatcher.Invoke. _currentIndex and _remainingSeconds are shared between those threads
 * and the UI thread. Loading shows the first image and starts the timers. Each display tick moves
 * to the next image and resets the countdown and the warning. The tick after the last image closes
 * the window, and closing stops the timers and disposes the streams.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using System.Timers;
using System.Media;

namespace ArtView
{
    public partial class Slideshow
    {
        /// <summary>
        /// Index into Streams of the image on screen. It grows by one at each display tick.
        /// </summary>
        private int _currentIndex;
        private Timer _displayTimer, _ringTimer, _beforeEndTimer, _countdownTimer;
        /// <summary>
        /// Seconds left for the current image, minus one. Once the first countdown tick has run,
        /// the label shows this value plus one.
        /// </summary>
        private int _remainingSeconds;

        /// <summary>
        /// Streams representing the images to display
        /// </summary>
        public Stream[] Streams { get; set; }

        /// <summary>
        /// Duration of image display
        /// </summary>
        public TimeSpan DisplayInterval { get; set; }

        /// <summary>
        /// Duration between rings
        /// </summary>
        public TimeSpan? RingInterval { get; set; }

        /// <summary>
        /// Time definition before end
        /// </summary>
        public TimeSpan? BeforeEndInterval { get; set; }

        /// <summary>
        /// True if fullscreen, otherwise false
        /// </summary>
        public bool Fullscreen
        {
            get { return WindowState == WindowState.Maximized; }
            set
            {
                // Going fullscreen both maximizes the window and removes its border. The getter
                // reads only the window state, so a window maximized by hand also counts as
                // fullscreen.
                WindowState = value ? WindowState.Maximized : WindowState.Normal;
                WindowStyle = value ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            }
        }

        /// <summary>
        /// Whether the timers are running. It is toggled by the play/pause control and cleared on
        /// close.
        /// </summary>
        public bool TimersPlaying { get; set; }

        public Slideshow()
        {
            InitializeComponent();
        }

        private void Slideshow_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            // Escape first leaves fullscreen, and only an Escape in a normal window closes the
            // slideshow.
            if (Fullscreen)
            {
                Fullscreen = false;
                return;
            }

            Close();
        }

        private void Slideshow_OnLoaded(object sender, EventArgs e)
        {
            // The first image appears at once, and the timers then count from this moment.
            DisplayImage(0);
            this.TimersPlaying = true;

            _countdownTimer = new Timer(1000) {AutoReset = true};
            // The label is updated before the decrement. For a 300 s display, _remainingSeconds
            // starts at 299, so one second in the label reads 00:04:59.
            _countdownTimer.Elapsed += (o, args) =>
                {
                    Dispatcher.Invoke(new Action(UpdateTimer));
                    _remainingSeconds--;
                };
            _countdownTimer.Start();


            // AutoReset makes this timer tick every DisplayInterval until it is stopped.
            _displayTimer = new Timer(DisplayInterval.TotalMilliseconds) {AutoReset = true};
            _displayTimer.Elapsed += DisplayTimerOnElapsed;
            _displayTimer.Start();

            if (RingInterval != null)
            {
                _ringTimer = new Timer(RingInterval.Value.TotalMilliseconds) {AutoReset = true};
                _ringTimer.Elapsed += PlayRing;
                _ringTimer.Start();
            }

            if (BeforeEndInterval != null)
            {
                // A one-shot timer that fires once per image, BeforeEndInterval after the image
                // appears. Each display tick restarts it.
                _beforeEndTimer = new Timer(BeforeEndInterval.Value.TotalMilliseconds) {AutoReset = false};
                _beforeEndTimer.Elapsed += PlayInfoEnd;
                _beforeEndTimer.Start();
            }


        }

        private void UpdateTimer()
        {
            // Splits the seconds into hh:mm:ss with two digits each, so 3725 shows as 01:02:05.
            RemainingTimeLabel.Content = string.Format("{0:D2}:{1:D2}:{2:D2}", _remainingSeconds / 3600, (_remainingSeconds % 3600) / 60, _remainingSeconds % 60);
        }

        private void PlayRing(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            Dispatcher.Invoke(new Action(RingPlay));
        }

        private void RingPlay()
        {
            // Stopping first rewinds the sound, so a ring that comes while the previous one is
            // still playing starts over.
            RingElement.Stop();
            RingElement.Play();
        }

        private void PlayInfoEnd(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            Dispatcher.Invoke(new Action(InfoPlay));
        }

        private void InfoPlay()
        {
            InfoEndElement.Stop();
            InfoEndElement.Play();
        }

        /// <summary>
        /// Called on the UI thread at load and on a timer thread at each tick. It resets the
        /// countdown before the bitmap is swapped through the dispatcher.
        /// </summary>
        private void DisplayImage(int index)
        {
            _remainingSeconds = (int) DisplayInterval.TotalSeconds -1;
            _currentIndex = index;
            Dispatcher.Invoke(new Action(UpdateBitmap));
        }

        private void UpdateBitmap()
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = Streams[_currentIndex];
            // OnLoad reads the whole stream during EndInit, so the shown image no longer depends
            // on the stream. Freezing the bitmap makes it usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            Image.Source = bitmap;
        }

        protected override void OnClosed(EventArgs e)
        {
            TimersPlaying = false;
            base.OnClosed(e);
            _countdownTimer.Stop();
            _displayTimer.Stop();
            
            if(_ringTimer!=null)
                _ringTimer.Stop();
            if (_beforeEndTimer != null)
                _beforeEndTimer.Stop();
            // The window owns the streams it was given and disposes each one on close.
            foreach (var stream in Streams)
                stream.Dispose();
        }

        private void DisplayTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // The tick that comes after the last image has had its full interval closes the
            // window. With three images, index 2 equals Streams.Length - 1, so Close runs.
            if (_currentIndex >= Streams.Length - 1)
            {
                Dispatcher.Invoke(new Action(Close));
                return;
            }

            // A resume may have shortened the intervals, so each new image gets them in full again;
            // starting a stopped one-shot timer counts its interval again from now.
            _displayTimer.Interval = DisplayInterval.TotalMilliseconds;
            if (_beforeEndTimer != null)
            {
                _beforeEndTimer.Interval = BeforeEndInterval.Value.TotalMilliseconds;
                _beforeEndTimer.Start();
            }
            DisplayImage(_currentIndex + 1);
        }

        private void Slideshow_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Fullscreen = !Fullscreen;
        }

        private void PlayPause_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pausing stops the timers; resuming goes on with the time the countdown shows as left for
            // this image, and starts the end warning again only if it is still to come.
            if (this.TimersPlaying)
            {
                PlayImage.Visibility = Visibility.Visible;
                PauseImage.Visibility = Visibility.Hidden;
                _countdownTimer.Stop();
                _displayTimer.Stop();
                if (_ringTimer != null)
                    _ringTimer.Stop();
                if (_beforeEndTimer != null)
                    _beforeEndTimer.Stop();
            } else
            {
                PauseImage.Visibility = Visibility.Visible;
                PlayImage.Visibility = Visibility.Hidden;
                _countdownTimer.Start();
                // Resumes with the seconds the label showed at pause, at least one. If paused at
                // 00:01:40 (_remainingSeconds is 99), the next image comes in 100 s.
                _displayTimer.Interval = Math.Max(1, _remainingSeconds + 1) * 1000;
                _displayTimer.Start();
                if (_ringTimer != null)
                    _ringTimer.Start();
                if (_beforeEndTimer != null)
                {
                    // The wait is the warning's offset minus the time already shown. For a 300 s
                    // display with the warning at 240 s and 100 s left, that is 240 - 200 = 40 s.
                    // With 30 s left the result is -30 s, so the timer stays stopped.
                    var beforeEndLeft = BeforeEndInterval.Value - DisplayInterval + TimeSpan.FromSeconds(_remainingSeconds + 1);
                    if (beforeEndLeft > TimeSpan.Zero)
                    {
                        _beforeEndTimer.Interval = beforeEndLeft.TotalMilliseconds;
                        _beforeEndTimer.Start();
                    }
                }
            }
            // The flag flips only after the timers are set, so it describes the state just
            // entered.
            this.TimersPlaying = !this.TimersPlaying;
        }
    }
}
