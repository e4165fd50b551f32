/*
 * Settings window for the slideshow. On load it fills nine hour/minute/second spin boxes from an
 * XML settings file, falling back to built-in defaults, and asks a web address for the latest
 * version number. On close it writes the boxes back to the same file. The chosen image files are
 * kept as open streams until Launch passes them to a new Slideshow window, together with the
 * display time and the optional ring settings, and then drops its own reference.
 */
using System;
using System.Net;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;

namespace ArtView
{
    public partial class MainWindow
    {
        /// <summary>
        /// Serialized as-is to the config file. The field initializers are the defaults used when
        /// the file is missing or unreadable. All three values are seconds, so 300 is five minutes
        /// of display.
        /// </summary>
        public class XmlParams
        {
            public int DisplayTimeSec = 300;
            public int RingEverySec = 150;
            public int RingBeforeEndSec = 60;
        }

        /// <summary>
        /// A relative path, so the file is read and written in the process's current directory.
        /// </summary>
        private const string _location = "./config";
        private XmlParams _params;
        /// <summary>
        /// Streams opened from the latest file selection. This is null before any selection and
        /// after each launch.
        /// </summary>
        private Stream[] _streams;
        public static int Version = 1;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Deserialize();
            TestLatestVersion();
        }

        private void TestLatestVersion() {
            try
            {
                WebRequest request = WebRequest.Create ("http://slideshow.example/latestversion");
                WebResponse response = request.GetResponse ();
                using (Stream responseStream = response.GetResponseStream()) {
                    byte[] data = new byte[4];
                    responseStream.Read(data, 0, data.Length);
                    // The first two bytes of the response are read as one UTF-16 character, which
                    // must be a single digit for the parse to succeed. Any network or parse
                    // failure lands in the empty catch, and the check is skipped without a
                    // message.
                    int latestVersion = int.Parse(BitConverter.ToChar(data, 0).ToString());
                    if (latestVersion != Version) {
                        if (MessageBox.Show("A new version is available. Do you want to go on the website and download it ?", "New version available", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                            // Reuses the link handler to open the download page. That handler does
                            // not read its event args, so null is passed.
                            UIElement_OnMouseDown(this, null);
                        }
                    }
                }
            } catch (Exception) { }
        }

        private void Deserialize()
        {
            // Defaults are set first, so a missing or unreadable file, whose exception is
            // swallowed, leaves them in place.
            _params = new XmlParams();
            try
            {
                using (var sr = new StreamReader(_location))
                {
                    _params = new XmlSerializer(typeof(XmlParams)).Deserialize(sr) as XmlParams;
                }
            } catch (Exception) { }
            Dispatcher.Invoke(new Action(AssignValues));
        }

        /// <summary>
        /// Thread to invoke:
        /// Assign the loaded values into the GUI
        /// </summary>
        private void AssignValues()
        {
            // Each value is split by integer division. For example, 3725 s gives 1 h, (125 / 60) =
            // 2 min and 5 s, and the default 150 gives 0 h, 2 min and 30 s.
            HoursUpDown.Value = _params.DisplayTimeSec / 3600;
            MinutesUpDown.Value = (_params.DisplayTimeSec % 3600) / 60;
            SecondsUpDown.Value = _params.DisplayTimeSec % 60;
            
            EndHoursUpDown.Value = _params.RingBeforeEndSec / 3600;
            EndMinutesUpDown.Value = (_params.RingBeforeEndSec % 3600) / 60;
            EndSecondsUpDown.Value = _params.RingBeforeEndSec % 60;
            
            RingHoursUpDown.Value = _params.RingEverySec / 3600;
            RingMinutesUpDown.Value = (_params.RingEverySec % 3600) / 60;
            RingSecondsUpDown.Value = _params.RingEverySec % 60;
        }

        private void Serialize()
        {
            try
            {
                // Inverse of AssignValues, with an empty box counted as 0. For example, 1 h, an
                // empty minutes box and 5 s is stored as 3605.
                _params.DisplayTimeSec = (HoursUpDown.Value ?? 0)*3600 + (MinutesUpDown.Value ?? 0)*60 + (SecondsUpDown.Value ?? 0);
                _params.RingBeforeEndSec = (EndHoursUpDown.Value ?? 0)*3600 + (EndMinutesUpDown.Value ?? 0)*60 + (EndSecondsUpDown.Value ?? 0);
                _params.RingEverySec = (RingHoursUpDown.Value ?? 0)*3600 + (RingMinutesUpDown.Value ?? 0)*60 + (RingSecondsUpDown.Value ?? 0);
                // A failure while writing falls into the empty catch, and nothing is reported.
                using (var sw = new StreamWriter(_location)) new XmlSerializer(typeof(XmlParams)).Serialize(sw, _params);
            }
            catch (Exception) { }
        }

        private void SelectImagesButton_OnClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Image Files (*.png, *.jpg, *.bmp)|*.png;*.jpg;*.bmp"
            };
            // Cancelling the dialog keeps the current selection and its open streams.
            if (openFileDialog.ShowDialog() == false)
                return;

            // A new selection closes the streams of the one it replaces; launched streams pass to the
            // slideshow, which closes them when it closes.
            if (_streams != null)
                foreach (var stream in _streams)
                    stream.Dispose();
            // One stream per selected file. They stay open until a new selection replaces them or
            // a slideshow closes them.
            _streams = openFileDialog.OpenFiles();
        }

        private void Launch_OnClick(object sender, RoutedEventArgs e)
        {
            if (_streams == null || _streams.Length == 0)
            {
                MessageBox.Show("Select at least one image");
                return;
            }

            // An empty spin box counts as 0, here and wherever the boxes are read.
            if ((HoursUpDown.Value ?? 0) * 3600 + (MinutesUpDown.Value ?? 0) * 60 + (SecondsUpDown.Value ?? 0) <= 0)
            {
                MessageBox.Show("Please select a time greater than 0");
                return;
            }

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnLaunch));
        }

        /// <summary>
        /// Thread to invoke:
        /// Display the Slideshow
        /// </summary>
        private void OnLaunch()
        {
            // TimeSpan normalizes out-of-range parts, so 0 h 90 min 0 s becomes 1 h 30 min.
            var slideshow = new Slideshow
                {
                    Streams = _streams,
                    DisplayInterval = new TimeSpan(HoursUpDown.Value ?? 0, MinutesUpDown.Value ?? 0, SecondsUpDown.Value ?? 0)
                };

            // Only the second mode entry enables the bell options. In any other mode, RingInterval
            // and BeforeEndInterval stay null and the slideshow starts no timers for them.
            if (ModeBox.SelectedIndex == 1)
            {
                if (EndRingBox.IsChecked == true) {
                    // The end warning is stored as an offset from the start of each image. With a
                    // 300 s display and a 60 s warning it fires 240 s in. A warning as long as the
                    // display time or longer leaves it unset.
                    var timeWithoutBefore = slideshow.DisplayInterval - new TimeSpan(EndHoursUpDown.Value ?? 0, EndMinutesUpDown.Value ?? 0, EndSecondsUpDown.Value ?? 0);
                    if(timeWithoutBefore.TotalSeconds > 0)
                        slideshow.BeforeEndInterval = timeWithoutBefore;
                }

                if (RingEveryBox.IsChecked == true)
                {
                    var ringInterval = new TimeSpan(RingHoursUpDown.Value ?? 0, RingMinutesUpDown.Value ?? 0, RingSecondsUpDown.Value ?? 0);
                    // Intervals under one second are dropped, so an all-zero ring time turns
                    // ringing off.
                    if(ringInterval.TotalSeconds >= 1)
                        slideshow.RingInterval = ringInterval;
                }


            }

            // The slideshow now owns these streams. Forgetting them here stops a later selection
            // from disposing them, and a second Launch asks for new images.
            _streams = null;

            slideshow.Show();
        }

        private void UIElement_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the project page with the system's default handler for the address.
            Process.Start("http://slideshow.example/");
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            // Settings are saved only when this window closes.
            Serialize();
        }
    }
}
