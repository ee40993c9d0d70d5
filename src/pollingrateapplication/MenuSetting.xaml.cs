/*
 * A settings dialog that reads the current choices from Common and the device list of the given
 * RawMouse, and writes them back to Common when OK is pressed. Switching between mice and
 * keyboards re-registers raw input on the main window, enumerates again and refills the list, so
 * the list always shows devices of the chosen type. Device paths are stored upper-cased in
 * Common.testdevpath, which is why every comparison with it upper-cases the list key first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace pollingrateapplication
{
    /// <summary>
    /// The M menu: test device, mice or keyboards, target polling rate and the CSV log.
    /// </summary>
    public partial class MenuSetting : Window
    {
        RawInput.RawMouse mouse = null;
        public MenuSetting(RawInput.RawMouse mouse)
        {
            InitializeComponent();
            this.mouse = mouse;
            FillDevices();
            if (Common.devtype == 0)
            {
                radiomouse.IsChecked = true;
            }
            else
            {
                radiokeyboard.IsChecked = true;
            }
            foreach (RadioButton rate in panelrate.Children)
            {
                // Each rate button's Tag holds its rate as text, so with the default of 1000 only
                // the button tagged "1000" ends up checked.
                rate.IsChecked = (string)rate.Tag == Common.targetpollingrate.ToString();
            }
            checklog.IsChecked = Common.logfile;
        }

        private void FillDevices()
        {
            listdevices.Items.Clear();
            foreach (var dev in mouse._deviceList)
            {
                ListBoxItem item = new ListBoxItem();
                item.Content = mouse.GetDevProductName(dev.Key) + "    " + dev.Key;
                item.Tag = dev.Key;
                listdevices.Items.Add(item);
                if (dev.Key.ToUpper() == Common.testdevpath)
                {
                    listdevices.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// Setting IsChecked in the constructor also raises this handler; the early return below
        /// keeps that from re-registering and clearing the selection when the type has not changed.
        /// </summary>
        private void DevType_Checked(object sender, RoutedEventArgs e)
        {
            int devtype = (radiokeyboard.IsChecked == true) ? 1 : 0;
            if (devtype == Common.devtype)
            {
                return;
            }
            Common.devtype = devtype;
            mouse.RegisterHidDev(new WindowInteropHelper(Application.Current.MainWindow).Handle, false);
            mouse.EnumerateDevices();
            FillDevices();
            // Selecting the first entry means OK picks a device of the new type unless the user
            // chooses another.
            listdevices.SelectedIndex = 0;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list nothing is selected and the current device stays.
            ListBoxItem item = listdevices.SelectedItem as ListBoxItem;
            if (item != null)
            {
                String devpath = ((string)item.Tag).ToUpper();
                Common.testdevpath = devpath;
                // Expects "VID_" plus four hex digits in the path: for
                // "...HID#VID_1532&PID_0084..." npos + 4 skips "VID_" and the substring is "1532".
                int npos = devpath.IndexOf("VID");
                Common.isIxtelinDev = devpath.Substring(npos + 4, 4) == "1532";
            }
            // Only one rate button in the panel is expected to be checked; each Tag must parse as
            // an int.
            foreach (RadioButton rate in panelrate.Children)
            {
                if (rate.IsChecked == true)
                {
                    Common.targetpollingrate = int.Parse((string)rate.Tag);
                }
            }
            Common.logfile = checklog.IsChecked == true;
            this.Close();
        }
    }
}
