/*
 * Shows and drives an OpenVPN connection window. The constructor runs the configured OpenVPN
 * executable with --version, and only if its output has the expected vendor text does it fill the
 * location list from the server, write the account's user name and password to a file beside the
 * program, and look for a running openvpn process. The detected field holds whether a connection
 * is believed up: setVPN_Click flips it by killing or starting openvpn, and detection() repaints
 * the controls from it. If OpenVPN is missing, the download handler installs it and reopens the
 * window. Other buttons swap to sibling windows at the same position.
 */
namespace IxdaTix
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Net;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows.Input;
    using System.Windows.Media;

    

    /// <summary>
    /// Interaction logic for OpenVPN.xaml
    /// </summary>
    public partial class OpenVPN : Window
    {
        /// <summary>
        /// True while a connection is believed active. It is set from the process check at load and
        /// after each connect or disconnect attempt, and is not checked against running processes
        /// after that.
        /// </summary>
        Boolean detected = false;

        public OpenVPN()
        {
            InitializeComponent();

            userName.Content = Properties.Settings.Default.user;

            try
            {
                // detect openvpn
                Process vpnDetection = new Process();
                // Runs the stored path through cmd.exe /C, quoted so paths with spaces work.
                // Output is redirected so the version banner can be read below.
                vpnDetection.StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = @"/C """ + Properties.Settings.Default.vpnPath + @""" --version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                vpnDetection.Start();
                // ReadToEnd comes before WaitForExit so the child cannot block on a full output
                // pipe while this thread waits for it.
                string vpnVersion = vpnDetection.StandardOutput.ReadToEnd();
                vpnDetection.WaitForExit();

                // The vendor text is the only install check. Any other output, including empty
                // output, takes the install branch.
                if (vpnVersion.IndexOf("OpenVPN Technologies") >= 0)
              {
                    vpnList.Visibility = Visibility.Visible;
                    setVPN.Visibility = Visibility.Visible;
                    detectionLabel.Visibility = Visibility.Visible;

                    using (WebClient wc = new WebClient())
                    {

                        // add vpn list
                        string response = wc.DownloadString("https://www.streamgate.example/api/get_vpn_list");
                        ComboboxItem vpnItem;
                        string[] vpnVal;
                        // The list body holds records separated by '%', each as 'value#text'. For
                        // example "nl#Netherlands%us#USA" gives two items with values nl and us. A
                        // record without '#' makes vpnVal[1] throw, and that lands in the catch
                        // below.
                        string[] vpns = response.Split('%');
                        // Index of the item whose value matches the saved location. It stays -1 if
                        // no item matches.
                        int selectedVPN = -1;
                        for (int i = 0; i < vpns.Length; i++)
                        {
                            vpnVal = vpns[i].Split('#');
                            vpnItem = new ComboboxItem();
                            vpnItem.Value = vpnVal[0];
                            vpnItem.Text = vpnVal[1];
                            this.vpnList.Items.Add(vpnItem);
                            if (vpnVal[0] == Properties.Settings.Default.vpn)
                            {
                                selectedVPN = i;
                            }
                        }
                        // When the saved location is not in the list, for example on first run,
                        // the first item is selected instead.
                        if (selectedVPN != -1)
                        {
                            this.vpnList.SelectedIndex = selectedVPN;
                        }
                        else {
                            this.vpnList.SelectedIndex = 0;
                        }
                        
                        NameValueCollection postVars = new NameValueCollection();
                        // Posts the stored user key. The ASCII reply has the form
                        // 'user[x]password' and is split on the "[x]" marker below.
                        postVars.Add("key", Properties.Settings.Default.userKey);
                        byte[] usernameResponse = wc.UploadValues("https://www.streamgate.example/api/get_username_password", postVars);
                        response = System.Text.Encoding.ASCII.GetString(usernameResponse);

                        // auth
                        string authFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", "auth_openvpn.txt");
                        // Creates or empties the file and releases the handle at once, so the
                        // writer below can open it.
                        File.Create(authFilePath).Dispose();
                        TextWriter tw = new StreamWriter(authFilePath);
                        string[] authParts = response.Split(new string[] { "[x]" }, StringSplitOptions.None);
                        // Line one holds the user name and line two the password. This is the
                        // two-line layout that --auth-user-pass reads in setVPN_Click.
                        tw.WriteLine(authParts[0]);
                        tw.WriteLine(authParts[1]);
                        tw.Close();

                        // Any running openvpn process counts as connected, including one left from
                        // an earlier session.
                        Process[] openvpnProcesses = Process.GetProcessesByName("openvpn");
                        if (openvpnProcesses.Length == 0)
                            detected = false;
                        else
                            detected = true;
                    }

                    // Paints the controls for the state just found.
                    detection();
                }
                else
              {
                    // show message to install openvpn
                    installOpenVPN.Visibility = Visibility.Visible;
                    downloadOpenVPN.Visibility = Visibility.Visible;
              }


            }
            catch
            {
                // Every failure in the block ends here with the same message: the version launch,
                // the downloads, the parsing or the auth file write.
                MessageBox.Show("Couldn't check if OpenVPN is installed. Please try again.");
            }
        }



        /// <summary>
        /// Shows the downloading notice on press. The download in the mouse-up handler then blocks
        /// the UI thread, and the notice is already on screen.
        /// </summary>
        private void downloadOpenVPN_MouseDown(object sender, MouseButtonEventArgs e)
        {
            downloadingLabel.Visibility = Visibility.Visible;
        }

        // DownloadOpenVPN
        private void downloadOpenVPN_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
                // Everything here runs on the UI thread. The download, the installer wait and the
                // delete freeze the window until the installer exits.
                try
                {
                    string installerFileName = "";

                    // Picks one of four installer names from the OS version and bitness. For
                    // example, 64-bit Windows 7 gives openvpn_64.exe and 32-bit XP gives
                    // openvpn_xp_32.exe.
                    if (IsWinVistaOrHigher())
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            installerFileName = "openvpn_64.exe";
                        }
                        else
                        {
                            installerFileName = "openvpn_32.exe";
                        }
                    }
                    else
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            installerFileName = "openvpn_xp_64.exe";
                        }
                        else
                        {
                            installerFileName = "openvpn_xp_32.exe";
                        }
                    }

                    string localPath = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", installerFileName);
                    WebClient wcDownloadInstaller = new WebClient();
                    wcDownloadInstaller.DownloadFile("https://www.streamgate.example/download/openvpn/" + installerFileName, localPath);

                    // Waits until the installer closes so the file can be deleted and the install
                    // checked.
                    Process installation = Process.Start(localPath);
                    installation.WaitForExit();
                    File.Delete(localPath);

                    // Only the default install folder is checked. If openvpn.exe is there, its
                    // path is saved and a fresh window opens, and that window's constructor reruns
                    // detection.
                    if (File.Exists("C:\\Program Files\\OpenVPN\\bin\\openvpn.exe"))
                    {
                        Properties.Settings.Default.vpnPath = "C:\\Program Files\\OpenVPN\\bin\\openvpn.exe";
                        Properties.Settings.Default.Save();
                        OpenVPN openVPN = new OpenVPN();
                        openVPN.Left = this.Left;
                        openVPN.Top = this.Top;
                        openVPN.Show();
                        openVPN.Hide();
                        openVPN.Show();
                        this.Close();
                    }
                    else
                    {
                        // Otherwise the user is offered a restart. Yes launches a new copy of the
                        // program and ends this one with exit code 0.
                        if (MessageBox.Show("To use OpenVPN, you must restart IxdaTix Configuration Tool.\nDo you want to restart it now?", "Restart Application", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {

                            System.Diagnostics.Process.Start(Assembly.GetExecutingAssembly().Location);
                            Environment.Exit(0);

                        }
                    }
                }
                catch
                {
                    // Any failure here shows this message, not only a network one.
                    MessageBox.Show("You must be connected to the internet!");
                }
        }

        /// <summary>
        /// Logs out. It deletes the PelsaZo service through sc, clears the stored user fields and
        /// returns to the login window. A failure to start the delete is ignored so the logout
        /// still completes, and the delete is not waited on.
        /// </summary>
        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // remove service
                Process deleteService = new Process();
                deleteService.StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C sc delete PelsaZo",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                deleteService.Start();
            }
            catch (Exception)
            {

            }

            Properties.Settings.Default.userKey = "";
            Properties.Settings.Default.userPac = "";
            Properties.Settings.Default.user = "";
            // Saved at once so the cleared values are kept for the next start.
            Properties.Settings.Default.Save();


            // close current window
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();
            Close();
        }

        private void statusButton_Click(object sender, RoutedEventArgs e)
        {
            Control control = new Control();
            control.Left = this.Left;
            control.Top = this.Top;
            control.Show();
            control.Hide();
            control.Show();
            this.Close();
        }

        private void setVPN_Click(object sender, RoutedEventArgs e)
        {
            // detected decides the action, so the same button both connects and disconnects.
            if (detected)
            {
                // disconnect
                try
                {
                    // Logged before acting. logAction swallows its own errors, so logging never
                    // stops the disconnect.
                    logAction("deactivate-openvpn");
                    Process disconnect = new Process();
                    // taskkill /F /IM ends every openvpn.exe process, not only one started by this
                    // window.
                    disconnect.StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = @"/C taskkill.exe /F /IM openvpn.exe",
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true
                    };
                    disconnect.Start();
                    
                    // Marked disconnected as soon as taskkill starts, without waiting for it to
                    // finish.
                    detected = false;
                }

                catch (Exception)
                {
                    MessageBox.Show("OpenVPN couldn't be deactivated. Please restart your PC and try again.");
                }

            }
            else
            {
                // connect

                try
                {
                    logAction("activate-openvpn");

                    // The selected item's value plus .ovpn names the config file: the value "nl"
                    // gives nl.ovpn. The bare value is saved so the list reselects it next time.
                    // With no selection, the cast yields null and the catch below runs.
                    string vpnSelected = ((ComboboxItem)this.vpnList.SelectedItem).Value.ToString() + ".ovpn";
                    Properties.Settings.Default.vpn = vpnSelected.Replace(".ovpn", "");
                    Properties.Settings.Default.Save();
                    string source = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", vpnSelected);
                    string authFile = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", "auth_openvpn.txt");


                    WebClient wc = new WebClient();
                    // The config is downloaded again on each connect and written next to the
                    // executable, overwriting any earlier copy.
                    wc.DownloadFile("https://www.streamgate.example/download/openvpn/config/" + vpnSelected, source);

                    Process connect = new Process();
                    // Starts OpenVPN directly with the downloaded config and the auth file written
                    // at load. Both paths are quoted for spaces.
                    connect.StartInfo = new ProcessStartInfo
                    {
                        FileName = Properties.Settings.Default.vpnPath,
                        Arguments = @"--config """ + source + @""" --auth-user-pass """ + authFile + @"""",
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true
                    };
                    connect.Start();
                    // Marked connected as soon as the process starts. Whether the tunnel comes up
                    // is not checked.
                    detected = true;
                }

                catch
                {
                    // Any failure here shows this message and leaves detected unchanged.
                    MessageBox.Show("You must be connected to the internet!");
                }

            }



            // Runs after either branch, even after a caught failure, so the controls match
            // detected.
            detection();
        }

        /// <summary>
        /// Sets the status label, the button text and colour, the list lock, the connected
        /// indicators and the info text from detected. The list is disabled while connected so the
        /// location cannot change mid-session.
        /// </summary>
        private void detection()
        {
            if (detected)
            {
                detectionLabel.Content = "Status: VPN Connected";
                setVPN.Content = "Disconnect";
                setVPN.Background = new SolidColorBrush(Color.FromRgb(169, 68, 66));
                vpnList.IsEnabled = false;
                detectionLabel_OK.Visibility = Visibility.Visible;
                detectionLabel_OK_left.Visibility = Visibility.Visible;
                detectionLabel_OK_right.Visibility = Visibility.Visible;
                vpnInfo.Height = 55;

                vpnInfo.Text = "The VPN connection does not close when you close this window.\nPlease disconnect when you wish to stop the VPN connection.";
            }
            else
            {
                detectionLabel.Content = "Status: VPN Not Connected";
                setVPN.Content = "Connect";
                setVPN.Background = new SolidColorBrush(Color.FromRgb(107, 182, 34));
                vpnList.IsEnabled = true;
                detectionLabel_OK.Visibility = Visibility.Hidden;
                detectionLabel_OK_left.Visibility = Visibility.Hidden;
                detectionLabel_OK_right.Visibility = Visibility.Hidden;
                // The disconnected text is longer, so the box is taller here: 80 against 55.
                vpnInfo.Height = 80;

                vpnInfo.Text = "Our VPN service allows you to access your favorite sites from anywhere around the world. Your IP address is changed, making it look like you are in a different location like travelling instantly to another country.";
            }
        }

        /// <summary>
        /// A Windows NT major version of 6 or higher means Vista or later. XP reports 5, so it gets
        /// the xp installers.
        /// </summary>
        private static bool IsWinVistaOrHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }

        private void detectionLabel_OK_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the channels page through shell execute, which hands the address to the
            // default browser.
            ProcessStartInfo channelsPage = new ProcessStartInfo("http://www.streamgate.example/channels.html");
            Process.Start(channelsPage);
        }

        /// <summary>
        /// Posts the key, the operation and an optional description to the log endpoint. The
        /// description is left out when empty, and every error is swallowed so callers carry on.
        /// </summary>
        private void logAction(string operation, string description = "")
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    NameValueCollection postVars = new NameValueCollection();
                    postVars.Add("key", Properties.Settings.Default.userKey);
                    postVars.Add("operation", operation);
                    if (description != "")
                        postVars.Add("description", description);
                    wc.UploadValues("https://www.streamgate.example/api/log", postVars);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Opens the target window at this one's position, then closes this one. The other
        /// navigation handlers follow the same pattern.
        /// </summary>
        private void channelSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ChannelSettings channelSettings = new ChannelSettings();
            channelSettings.Left = this.Left;
            channelSettings.Top = this.Top;
            channelSettings.Show();
            channelSettings.Hide();
            channelSettings.Show();
            Close();
        }

        private void updateIpButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateIp updateIp = new UpdateIp();
            updateIp.Left = this.Left;
            updateIp.Top = this.Top;
            updateIp.Show();
            updateIp.Hide();
            updateIp.Show();
            Close();
        }

        private void openVPNButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new instance of this window, which repeats all of the load-time detection
            // and downloads.
            OpenVPN openVPN = new OpenVPN();
            openVPN.Left = this.Left;
            openVPN.Top = this.Top;
            openVPN.Show();
            openVPN.Hide();
            openVPN.Show();
            Close();
        }

        /// <summary>
        /// The tooltip text is set as it opens, so it reflects the current detected state.
        /// </summary>
        private void vpnList_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (detected)
            {
                vpnList.ToolTip = "To change your VPN Location, you first need to click on Disconnect.";
            }
            else
            {
                vpnList.ToolTip = "DNS servers";
            }
        }
    }

    /// <summary>
    /// A list entry that pairs display text with a value. ToString returns Text, so the combo box
    /// shows the text.
    /// </summary>
    internal class ComboboxItem
    {
        public string Text { get; set; }

        public object Value { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
