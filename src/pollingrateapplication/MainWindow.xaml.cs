/*
 * Measures a mouse's report rate and draws it as a gauge needle and a scrolling line graph.
 * Window_Loaded sizes the layout, picks the first raw-input mouse, styles the window from that
 * device's path, and wires a BackgroundWorker. While Testing is true, WndProc passes each WM_INPUT
 * message to the RawMouse object, which fills its Pktlist. The worker's busy loop fires
 * ReportProgress once every Common.sampletime milliseconds. ProgressChanged then runs on the UI
 * thread, drains the entries stamped no later than samplestartclock, and plots that count. Keys S,
 * P, C, M and Escape start, pause, clear, reconfigure and quit the test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace pollingrateapplication
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Index values passed to GetDeviceCaps in GetSystemDpi, not DPI values themselves.
        /// </summary>
        private static readonly int LOGPIXELSX = 88;  /* x dpi */
        private static readonly int LOGPIXELSY = 90;  /* y dpi */
        /// <summary>
        /// Running tick number, handed to ReportProgress as user state; ProgressChanged never reads
        /// it.
        /// </summary>
        public static long sampleno = 0;
        RawInput.RawMouse mouse = null;
        bool Testing = false;
        bool pause = false;
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Performance-counter value at the start of the current sample window. DoWork writes it on
        /// the worker thread and ProgressChanged reads it on the UI thread as the cut-off for
        /// counting packets.
        /// </summary>
        long samplestartclock;
        /// <summary>
        /// Needle angle in degrees; 225 is the zero-rate position used at load and on reset.
        /// </summary>
        int curangle = 225;
        IntPtr DevHandle = IntPtr.Zero;
        BackgroundWorker bgWorker_PollingRate = null;
        /// <summary>
        /// History of per-window packet counts, one entry per tick; the graph plots its last 91
        /// entries.
        /// </summary>
        public Queue<int> pollingratelist = new Queue<int>();
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double sys_height = SystemParameters.PrimaryScreenHeight;
            double sys_width = SystemParameters.PrimaryScreenWidth;
            // Takes the larger of the width and height ratios against a 1920x1080 design size. For
            // example, 1920x1200 gives 1.0 against about 1.111, so the scale is about 1.111.
            double sys_scale = (sys_width / 1920 > sys_height / 1080) ? (sys_width / 1920) : (sys_height / 1080);
            Point p = GetSystemDpi();

            // Multiplies by DPI/96 as well, so at 144 DPI with scale 1.0 the layout grows by 1.5
            // in each direction.
            mainlayout.LayoutTransform = new ScaleTransform(sys_scale * p.X / 96, sys_scale * p.Y / 96);

            razerhand.RenderTransform = new RotateTransform(225);

            // The frequency must be stored before testing starts, because DoWork divides counter
            // ticks by Common.freq to get milliseconds.
            if (QueryPerformanceFrequency(out Common.freq) == false)
            {
                MessageBox.Show("QueryPerformanceFrequency Fail!");
                return;
            }
            // The window handle is passed to RawMouse, and its raw-input messages come back
            // through the WndProc hook added in OnSourceInitialized.
            mouse = new RawInput.RawMouse(new WindowInteropHelper(Application.Current.MainWindow).Handle, false);
            mouse.EnumerateDevices();
            // Takes the first entry of the enumerated list; each entry's key is a device path and
            // its value is the handle that ProcessRawInput filters on.
            DevHandle = mouse._deviceList.ElementAt(0).Value;

            labeltitle.Content = mouse.GetDevProductName(mouse._deviceList.ElementAt(0).Key);
            String devpath = mouse._deviceList.ElementAt(0).Key.ToUpper();
            // Stored upper-cased; the S key later matches it case-insensitively against the
            // refreshed device list.
            Common.testdevpath = devpath;

            int npos = devpath.IndexOf("VID");
            // Reads the four characters that start one place after the "VID" text plus its
            // separator. For "...VID_ABCD&..." this yields "ABCD".
            if (devpath.Substring(npos+4, 4) == "1532")
            {
                Common.isIxtelinDev = true;
            }
            else
            {
                Common.isIxtelinDev = false;
            }

            if (Common.isIxtelinDev)
            {
                labeltitle.Foreground = Brushes.Lime;
                razermeter.Source = new BitmapImage(new Uri("/ixtelin_device.png", UriKind.Relative));
                razerhand.Source = new BitmapImage(new Uri("/hand.png", UriKind.Relative));
                razergraph.Source = new BitmapImage(new Uri("/ixtelin_graph.png", UriKind.Relative));
                israzerdev.Content = "IXTELIN";
                israzerdev.Foreground = Brushes.Lime;
                transmissionstability.Foreground = Brushes.Lime;

                pollingratehig.Content = Common.targetpollingrate.ToString() + " Hz";
                pollingratehig.Foreground = Brushes.Lime;
                // Sets the graph and label band to 15% of the target. With a target of 1000, low
                // is 150, so the labels read 1000, 925 and 850 Hz.
                Common.pollingratelow = Common.targetpollingrate * 150 / 1000;
                pollingratemid.Content = (Common.targetpollingrate - Common.pollingratelow / 2).ToString() + " Hz";
                pollingratemid.Foreground = Brushes.Lime;
                pollingratelow.Content = (Common.targetpollingrate - Common.pollingratelow).ToString() + " Hz";
                pollingratelow.Foreground = Brushes.Lime;
            }
            else
            {
                labeltitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                razermeter.Source = new BitmapImage(new Uri("/other_device.png", UriKind.Relative));
                razerhand.Source = new BitmapImage(new Uri("/other_hand.png", UriKind.Relative));
                razergraph.Source = new BitmapImage(new Uri("/other_graph.png", UriKind.Relative));
                israzerdev.Content = "COMPETITOR";
                israzerdev.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                transmissionstability.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));

                pollingratehig.Content = Common.targetpollingrate.ToString() + " Hz";
                pollingratehig.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                Common.pollingratelow = Common.targetpollingrate * 150 / 1000;
                pollingratemid.Content = (Common.targetpollingrate - Common.pollingratelow / 2).ToString() + " Hz";
                pollingratemid.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                pollingratelow.Content = (Common.targetpollingrate - Common.pollingratelow).ToString() + " Hz";
                pollingratelow.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
            }

            labeltitle.FontWeight = FontWeights.Bold;
            labeltitle.FontSize = 40;
            labeltitle.HorizontalContentAlignment = HorizontalAlignment.Center;
            labeltitle.VerticalContentAlignment = VerticalAlignment.Center;

            // Created on the UI thread, so ReportProgress calls are delivered to ProgressChanged
            // there and it can touch controls.
            bgWorker_PollingRate = new BackgroundWorker();
            bgWorker_PollingRate.WorkerReportsProgress = true;
            bgWorker_PollingRate.WorkerSupportsCancellation = true;
            bgWorker_PollingRate.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
            bgWorker_PollingRate.ProgressChanged += new ProgressChangedEventHandler(BgWorker_ProgressChanged);
            bgWorker_PollingRate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);
        }

        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            
        }

        //background worker polling rate handler
        private void BgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Counts queued packets whose stamp is not later than samplestartclock and removes
            // them. Later packets stay in the queue for the next window.
            Common.samplecount = 0;
            while (mouse.Pktlist.Count > 0)
            {

                if (mouse.Pktlist.First() > samplestartclock)
                {
                    break;
                }
                Common.samplecount++;
                mouse.Pktlist.Dequeue();
            }
            // Caps the count at the target, so vol below stays within 0 to 100.
            if (Common.samplecount > Common.targetpollingrate)
            {
                Common.samplecount = Common.targetpollingrate;
            }
            pollingratelist.Enqueue(Common.samplecount);
            labelpollingrate.Content = Common.samplecount.ToString();
            labelpollingrate.FontWeight = FontWeights.Bold;
            if (Common.isIxtelinDev)
            {
                labelpollingrate.Foreground = Brushes.Lime;
            }
            else
            {
                labelpollingrate.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
            }
        
            // Converts the count to a percentage of the target before mapping it onto a 270-degree
            // needle sweep.
            byte vol = (byte) (Common.samplecount * 100 / Common.targetpollingrate);
            if (vol < 50)
            {
                // Below 50%, the needle moves from 225 toward 360. For example, 40% gives 225 +
                // 108 = 333 degrees.
                curangle = 225 + vol * 270 / 100;
            }
            if (vol >= 50)
            {
                // From 50% up, it wraps past 360 to 0, so 50% gives 0 degrees and 100% gives 135
                // degrees.
                curangle = (vol - 50) * 270 / 100;
            }
            razerhand.RenderTransform = new RotateTransform(curangle);

            // Plots at most 91 points 5 units apart, giving an x range of 0 to 450.
            int max = pollingratelist.Count > 91 ? 91 : pollingratelist.Count;
            PointCollection myPointCollection = new PointCollection();
            int val = 0;
            for (int i = 0; i < max; i++)
            {
                Point point = new Point();
                point.X = i * 5;
                if (pollingratelist.Count > 91)
                {
                    // Once the history is longer than the window, earlier polylines are removed so
                    // only the new one shows. Before that, each new polyline is drawn over the
                    // previous ones.
                    draw.Children.Clear();

                    // Takes the newest 91 entries, so the graph scrolls one step per tick.
                    val = pollingratelist.ElementAt(pollingratelist.Count - 91+i);

                    
                }
                else
                {
                    val = pollingratelist.ElementAt(i);
                }
                if (val <= Common.targetpollingrate - Common.pollingratelow)
                {
                    point.Y = 450;
                }
                else if (val > Common.targetpollingrate)
                {
                    point.Y = 0;
                }
                else
                {
                    // Maps the band linearly onto y from 450 down to 0. With target 1000 and low
                    // 150, a count of 925 gives 450 - 75*450/150 = 225.
                    point.Y = 450 - (val- (Common.targetpollingrate - Common.pollingratelow)) * 450 / Common.pollingratelow;
                }

                if (point.Y <= 450 && point.Y >= 0)
                {
                    myPointCollection.Add(point);
                }
                else
                {
                    break;
                }
            }

            Polyline polyline = new Polyline();
            polyline.StrokeThickness = 2;
            if (Common.isIxtelinDev)
            {
                polyline.Stroke = Brushes.Lime;
            }
            else
            {
                polyline.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
            }
            polyline.Points = myPointCollection;
            draw.Children.Add(polyline);
            razerhand.UpdateLayout();
        }
        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (Testing)
            {
                long currentclock;
                QueryPerformanceCounter(out currentclock);
                // Elapsed milliseconds are ticks / freq * 1000. The loop spins without sleeping
                // until the window length is reached, then restarts the window.
                if ((double)(currentclock - samplestartclock) / Common.freq * 1000.0 >= Common.sampletime)
                {
                    QueryPerformanceCounter(out samplestartclock);
                    // samplestartclock is already reset at this point, and ProgressChanged reads
                    // it whenever the UI thread handles the report.
                    bgWorker_PollingRate.ReportProgress(0, sampleno++);
                }
            }
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            if (key == Key.Escape)
            {
                // Clearing Testing ends the worker loop and stops WndProc from forwarding input,
                // before the window closes.
                Testing = false;
                this.Close();
                return;
            }

            if (key == Key.M)
            {
                Testing = false;
                // Shown modally with the same RawMouse. Afterwards the title and colours are
                // rebuilt from Common.testdevpath and the device flag, which the dialog may have
                // changed.
                MenuSetting menu = new MenuSetting(mouse);
                menu.ShowDialog();
                labeltitle.Content = mouse.GetDevProductName(Common.testdevpath);
                if (Common.isIxtelinDev)
                {
                    labeltitle.Foreground = Brushes.Lime;
                    razermeter.Source = new BitmapImage(new Uri("/ixtelin_device.png", UriKind.Relative));
                    razerhand.Source = new BitmapImage(new Uri("/hand.png", UriKind.Relative));
                    razergraph.Source = new BitmapImage(new Uri("/ixtelin_graph.png", UriKind.Relative));
                    israzerdev.Content = "IXTELIN";
                    israzerdev.Foreground = Brushes.Lime;
                    transmissionstability.Foreground = Brushes.Lime;

                    pollingratehig.Content = Common.targetpollingrate.ToString() + " Hz";
                    pollingratehig.Foreground = Brushes.Lime;
                    Common.pollingratelow = Common.targetpollingrate * 150 / 1000;
                    pollingratemid.Content = (Common.targetpollingrate - Common.pollingratelow / 2).ToString() + " Hz";
                    pollingratemid.Foreground = Brushes.Lime;
                    pollingratelow.Content = (Common.targetpollingrate - Common.pollingratelow).ToString() + " Hz";
                    pollingratelow.Foreground = Brushes.Lime;
                    labelpollingrate.Foreground = Brushes.Lime;
                }
                else
                {
                    labeltitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                    razermeter.Source = new BitmapImage(new Uri("/other_device.png", UriKind.Relative));
                    razerhand.Source = new BitmapImage(new Uri("/other_hand.png", UriKind.Relative));
                    razergraph.Source = new BitmapImage(new Uri("/other_graph.png", UriKind.Relative));
                    israzerdev.Content = "COMPETITOR";
                    israzerdev.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                    transmissionstability.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));

                    pollingratehig.Content = Common.targetpollingrate.ToString() + " Hz";
                    pollingratehig.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                    Common.pollingratelow = Common.targetpollingrate * 150 / 1000;
                    pollingratemid.Content = (Common.targetpollingrate - Common.pollingratelow / 2).ToString() + " Hz";
                    pollingratemid.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                    pollingratelow.Content = (Common.targetpollingrate - Common.pollingratelow).ToString() + " Hz";
                    pollingratelow.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                    labelpollingrate.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047EDC"));
                }
                labelpollingrate.Content = "0";
                labelpollingrate.FontWeight = FontWeights.Bold;

                razerhand.RenderTransform = new RotateTransform(225);
                // Resets the needle, history and graph so the next run starts empty.
                pollingratelist.Clear();
                draw.Children.Clear();
                this.UpdateLayout();
                return;
            }

            if (key == Key.S)
            {
                // Names the log with the current time, in the folder of the running executable.
                Common.logfilepath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\PollingRate_Log_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv";
                if (Common.logfile)
                {
                    // Closes any stream left from an earlier run before creating a new one.
                    if (Common.logstream != null)
                    {
                        Common.logstream.Close();
                    }
                    Common.logstream = File.CreateText(Common.logfilepath);
                    // Writes only the CSV header here; rows come from whatever code writes to
                    // Common.logstream.
                    Common.logstream.WriteLine("X,Y,Delta(ms)");
                }
                Testing = true;
                // After a pause, the history and graph are kept so the plot continues; otherwise S
                // starts a fresh plot.
                if (pause)
                {
                    pause = false;
                }
                else
                {
                    pollingratelist.Clear();
                    draw.Children.Clear();
                }

                // Looks up the handle again because device enumeration can change it. If no path
                // matches, the previous DevHandle stays in use.
                for (int i = 0; i < mouse._deviceList.Count; i++)
                {
                    if (mouse._deviceList.ElementAt(i).Key.ToUpper() == Common.testdevpath.ToUpper())
                    {
                        DevHandle = mouse._deviceList.ElementAt(i).Value;
                        break;
                    }
                }
                // Starts the worker only if it is idle. If a previous loop has not yet seen
                // Testing go false, that loop carries on instead.
                if (!bgWorker_PollingRate.IsBusy)
                {
                    bgWorker_PollingRate.RunWorkerAsync();
                }

                return;
            }

            if (key == Key.P)
            {
                // Stops sampling but records the pause, so the next S keeps the existing graph.
                pause = true;
                Testing = false;
                return;
            }

            if (key == Key.C)
            {
                pollingratelist.Clear();
                draw.Children.Clear();
                return;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook needs the window's HWND, which exists only once the source is initialized.
            base.OnSourceInitialized(e);

            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case RawInput.Const.WM_INPUT:
                    if (Testing)
                    {
                        // Raw input is handed on only while a test runs, with DevHandle so that
                        // only the chosen device is counted.
                        mouse.ProcessRawInput(lParam, DevHandle, Testing);
                    }
                    break;
                case 0x0219: // WM_DEVICECHANGE
                    // Re-enumerates on device change; DevHandle is refreshed only at the next S
                    // press.
                    mouse.EnumerateDevices();
                    break;
            }
            // Returns zero and leaves handled false, so WPF still processes every message.
            return IntPtr.Zero;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (Common.logfile && Common.logstream != null)
            {
                Common.logstream.Close();
            }
            // Closes any other open windows, such as the settings dialog, so they do not outlive
            // the main window.
            foreach (Window window in Application.Current.Windows)
            {
                if (window != this)
                    window.Close();
            }
        }

        private void linkDmsite_Click(object sender, RoutedEventArgs e)
        {
            // Passes the clicked hyperlink's absolute URI to Process.Start.
            Process.Start(new ProcessStartInfo((sender as Hyperlink).NavigateUri.AbsoluteUri));
        }

        private void HLink_MouseMove(object sender, MouseEventArgs e)
        {
            linkHelp.Foreground = new SolidColorBrush(Colors.Lime);
        }

        private void HLink_MouseLeave(object sender, MouseEventArgs e)
        {
            linkHelp.Foreground = new SolidColorBrush(Colors.White);
        }

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Reads horizontal and vertical DPI from the screen device context (null window) and
        /// releases it before returning. At 100% scaling this is typically 96 by 96.
        /// </summary>
        public static Point GetSystemDpi()
        {
            Point dpi = new Point();
            IntPtr hdc = GetDC(IntPtr.Zero);
            dpi.X = GetDeviceCaps(hdc, LOGPIXELSX);
            dpi.Y = GetDeviceCaps(hdc, LOGPIXELSY);
            ReleaseDC(IntPtr.Zero, hdc);
            return dpi;
        }
    }
}
