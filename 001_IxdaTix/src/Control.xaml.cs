/*
 * Drives the main window once the user is signed in. The constructor downloads a list of DNS
 * servers, fills the combo box and preselects the entry that matches the current DNS. The
 * `detected` flag is the state shared by the methods: the constructor sets it, setDNS_Click flips
 * it, and detection() and the tooltip handler read it. Activating writes the chosen DNS pair to
 * the adapters through WMI, sets the stored PAC URL in the registry, starts the PelsaZo service
 * and logs the action, and deactivating reverses these steps. The other buttons log out, or open a
 * sibling window at this window's position and close this one.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;

namespace IxdaTix {
    
    
    /// <summary>
    /// Control
    /// </summary>
    public partial class Control : System.Windows.Window {
        
        /// <summary>
        /// True while the app counts itself as active. It starts false, the constructor sets it
        /// when the current DNS matches a list entry, and setDNS_Click toggles it before calling
        /// detection().
        /// </summary>
        bool detected = false;
        
        public Control()
        {
            this.InitializeComponent();
            //Greet user
            userName.Content = Properties.Settings.Default.user;
            //Load the DNS server list
            try
            {
                // Any exception from the download, the parsing or detection() lands in the catch
                // below, which shows the connectivity message. detection() is then skipped, so the
                // button and labels keep their XAML state.
                using (var wc = new System.Net.WebClient())
                {                
                    String response = wc.DownloadString("https://www.service.example/api/get_dns_list");
                    string[] dnsList_Lines = response.Split('%');
                    int selectedIndex = -1;

                    //dnsList from online
                    for (int i = 0; i < dnsList_Lines.Length; i++)
                    {
                        string[] dnsList_Line = dnsList_Lines[i].Split('#');
                        ComboboxItem dnsItem = new ComboboxItem();
                        dnsItem.Value = dnsList_Line[0];
                        dnsItem.Text = dnsList_Line[1];
                        dnsList.Items.Add(dnsItem);

                        // GetDnsAddress() runs again on each pass. If several entries match, the
                        // last matching index wins.
                        if (dnsList_Line[0] == GetDnsAddress())
                        {
                            selectedIndex = i;
                            detected = true;
                        }
                        
                    }

                    // With no match the first entry is preselected and `detected` stays false.
                    if (selectedIndex != -1)
                    {
                        dnsList.SelectedIndex = selectedIndex;
                    }
                    else
                    {
                        dnsList.SelectedIndex = 0;
                    }
                }

                //Check if proxies is active and make the correct changes
                detection();

            } catch
            {
                //Tthere is no internet connection on user's device, the whole app request internet connecion for login
                MessageBox.Show("You must be connected to the internet!");
                
            }
        }
        
        // LOGOUT //
        private void logoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Deletes the PelsaZo service through cmd without waiting for it to finish. A failure
            // to start the process is ignored, so logout continues.
            try
            {
                //Stop service
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = "cmd.exe";
                proc.StartInfo.Arguments = "/C sc delete PelsaZo";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
            } catch (Exception err)
            {

            }

            //Remove local settings
            Properties.Settings.Default.userKey = "";
            Properties.Settings.Default.userPac = "";
            Properties.Settings.Default.user = "";
            Properties.Settings.Default.Save();

            // LoginWindow skips its form when userKey is non-empty, so the settings must be
            // cleared and saved before it is created.
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();
            this.Close();
        }
        
        // START or STOP PROXIES & DNS
        private void setDNS_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Toggles on the current flag. The flag is flipped first so that the detection() call
            // at the end shows the new state.
            if (detected)
            {
                detected = false;
                // Deactivation sets a fixed DNS pair, clears the PAC URL, then reconfigures and
                // stops the service.
                activateDNS("8.8.8.8,8.8.4.4");
                activateProxy("");
                controlService("stop");
                logAction("deactivate");
            }
            else
            {
                detected = true;
                string dns = ((ComboboxItem)dnsList.SelectedItem).Value.ToString();
                string secondaryDNS = "";
                // The secondary server is the entry just above the selection, or entry 1 when
                // entry 0 is chosen. For example, with selection 2 the pair is item2,item1, and
                // with selection 0 it is item0,item1. Choosing index 0 needs at least two entries.
                if (dnsList.SelectedIndex == 0)
                {
                    secondaryDNS = ((ComboboxItem)dnsList.Items[1]).Value.ToString();
                }
                else
                {
                    secondaryDNS = ((ComboboxItem)dnsList.Items[dnsList.SelectedIndex - 1]).Value.ToString();
                }
                activateDNS(dns + "," + secondaryDNS);
                activateProxy(Properties.Settings.Default.userPac);
                controlService("start");
                logAction("activate");
            }
            
            // Flushes the DNS cache in a hidden window after either branch, so lookups cached from
            // the old servers are dropped. The process is not awaited.
            System.Diagnostics.Process p = new System.Diagnostics.Process();
			p.StartInfo.FileName = "ipconfig";
			p.StartInfo.Arguments = "/flushdns";
			p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			p.Start();
            
            detection();
        }

        // ACTIVATE DNS
        private bool activateDNS(string dns)
        {
            // Calls SetDNSServerSearchOrder through WMI on every IP-enabled adapter configuration
            // whose Description does not contain "Wireless".
            System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
            System.Management.ManagementObjectCollection moc = mc.GetInstances();
            foreach (System.Management.ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"])
                {
                    var desc = mo["Description"].ToString();
                    if (desc.Contains("Wireless"))
                        continue;
                    try
                    {
                        System.Management.ManagementBaseObject newDNS = mo.GetMethodParameters("SetDNSServerSearchOrder");
                        if (dns == "," || dns == "")
                            newDNS["DNSServerSearchOrder"] = new string[] { };
                        else
                            newDNS["DNSServerSearchOrder"] = dns.Split(',');
                        mo.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                    } catch(Exception v)
                    {
                        // The first failure shows a message and stops the loop. Adapters handled
                        // before it keep their new servers.
                        MessageBox.Show("Preferred DNS set failed");
                        return false;
                    }
                }
            }
            return true;
        }

        // ACTIVATE PROXY
        private void activateProxy(string userPac)
        {
            Microsoft.Win32.RegistryKey internetSettings;
            Microsoft.Win32.RegistryKey policySettings;
            internetSettings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            // OpenSubKey with write access opens the existing Internet Settings key. CreateSubKey
            // opens the policy key, or creates it if it is missing.
            policySettings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Policies\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
            

            // Force windows to use global proxy settings
            policySettings.SetValue("ProxySettingsPerUser", 0);

            // Activate proxy
            internetSettings.SetValue("AutoConfigURL", userPac);

            internetSettings.Close();
            policySettings.Close();
        }

        //Control service
        private void controlService(string operation)
        {
            // Does nothing unless the updateIp setting is true, and its default is True.
            if (!Properties.Settings.Default.updateIp)
                return;
            try
            {
                if(operation == "stop")
                {
                    //Update service
                    string path = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", @"lib\PelsaZo.exe");
                    System.Diagnostics.Process proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = "sc.exe";
                    // The escaped quotes produce binPath="\"<path>\" <userKey>", so the path stays
                    // quoted and the key is passed as an argument. start=demand replaces the
                    // start=auto set at login.
                    proc.StartInfo.Arguments = "config PelsaZo binPath=\"\\\"" + path + "\\\" " + Properties.Settings.Default.userKey + "\" start=demand";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                }
                //Control service
                System.Diagnostics.Process serviceControl = new System.Diagnostics.Process();
                serviceControl.StartInfo.FileName = "cmd.exe";
                serviceControl.StartInfo.Arguments = "/C sc " + operation + " PelsaZo";
                serviceControl.StartInfo.UseShellExecute = false;
                serviceControl.StartInfo.RedirectStandardOutput = true;
                serviceControl.StartInfo.CreateNoWindow = true;
                serviceControl.Start();

            }
            catch (Exception err)
            {

            }
        }

        //Activate UI elements
        private void detection()
        {
            //If proxy detected
            if (detected)
            {
                
                // While active, the method shows the active caption and the check marks and locks
                // the DNS list so the selection cannot change. The else branch restores the
                // inactive caption and unlocks the list.
                this.detectionLabel.Content = "IxdaTix is now active.";
                this.setDNS.Content = "Deactivate IxdaTix";
                this.setDNS.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(169, 68, 66));
                this.detectionLabel_OK.Visibility = System.Windows.Visibility.Visible;
                this.detectionLabel_OK_left.Visibility = System.Windows.Visibility.Visible;
                this.detectionLabel_OK_right.Visibility = System.Windows.Visibility.Visible;
                this.dnsList.IsEnabled = false;

            }
            else
            {
                
                this.detectionLabel.Content = "IxdaTix is not active on your device.";
                this.setDNS.Content = "Activate IxdaTix";
                this.setDNS.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 182, 34));
                this.detectionLabel_OK.Visibility = System.Windows.Visibility.Hidden;
                this.detectionLabel_OK_left.Visibility = System.Windows.Visibility.Hidden;
                this.detectionLabel_OK_right.Visibility = System.Windows.Visibility.Hidden;
                this.dnsList.IsEnabled = true;
            }
        }

        //Check active DNS
        private static string GetDnsAddress()
        {
            // Returns the first DNS address of the first interface that is Up and has one.
            // Interfaces with no DNS addresses fall through, because the inner loop never runs for
            // them. Returns "" when none is found.
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties ipProps = n.GetIPProperties();
                    foreach (IPAddress dnsAddress in ipProps.DnsAddresses)
                    {
                        //return DNS
                        return dnsAddress.ToString();
                    }
                }
            }
            return "";
        }

        private void detectionLabel_OK_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the page with the system's default handler.
            var sInfo = new System.Diagnostics.ProcessStartInfo("http://www.service.example/channels.html");
            System.Diagnostics.Process.Start(sInfo);
        }
        
        /// <summary>
        /// Posts the key, the operation and an optional description as form fields. Errors are
        /// ignored so that logging never blocks the toggle.
        /// </summary>
        private void logAction(string operation, string description = "")
        {
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    var values = new System.Collections.Specialized.NameValueCollection();
                    values.Add("key", Properties.Settings.Default.userKey);
                    values.Add("operation", operation);
                    if (description != "")
                        values.Add("description", description);
                    wc.UploadValues("https://www.service.example/api/log", values);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// The new window takes this window's position before it is shown, then this window closes.
        /// updateIpButton_Click and openVPNButton_Click follow the same pattern.
        /// </summary>
        private void channelSettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IxdaTix.ChannelSettings cs = new IxdaTix.ChannelSettings();
            cs.Left = this.Left;
            cs.Top = this.Top;
            cs.Show();
            cs.Hide();
            cs.Show();
            this.Close();
        }

        private void updateIpButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IxdaTix.UpdateIp ip = new IxdaTix.UpdateIp();
            ip.Left = this.Left;
            ip.Top = this.Top;
            ip.Show();
            ip.Hide();
            ip.Show();
            this.Close();
        }

        void openVPNButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A cached userVPN of true opens the VPN window directly. Otherwise the server is
            // asked and its answer decides.
            if (Properties.Settings.Default.userVPN)
            {
                IxdaTix.OpenVPN cs = new IxdaTix.OpenVPN();
                cs.Left = this.Left;
                cs.Top = this.Top;
                cs.Show();
                cs.Hide();
                cs.Show();
                this.Close();
            }
            else
            {
                //Check if theres any update on vpn access
                try
                {
                    using (var wc = new System.Net.WebClient())
                    {
                        var values = new System.Collections.Specialized.NameValueCollection();
                        values.Add("key", Properties.Settings.Default.userKey);
                        byte[] response = wc.UploadValues("https://www.service.example/api/has_vpn", values);
                        string buffer = System.Text.Encoding.ASCII.GetString(response);

                        // The ASCII body must equal "1" exactly. Any other body, including one
                        // with trailing whitespace, counts as no access. A grant is saved so later
                        // clicks skip the request.
                        if(buffer == "1")
                        {
                            Properties.Settings.Default.userVPN = true;
                            Properties.Settings.Default.Save();
                            IxdaTix.OpenVPN cs = new IxdaTix.OpenVPN();
                            cs.Left = this.Left;
                            cs.Top = this.Top;
                            cs.Show();
                            cs.Hide();
                            cs.Show();
                            this.Close();
                        } else
                        {
                            MessageBox.Show("The VPN connection is available only for IxdaTix + VPN accounts.\nPlease contact us if you wish to test this connection or if you wish to upgrade your account: contact@service.example");
                        }
                    }
                }
                catch
                {
                    MessageBox.Show("You must be connected to the internet!");
                }
            }
        }

        /// <summary>
        /// The tooltip text is chosen each time it opens, from the current value of `detected`.
        /// </summary>
        private void dnsList_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
        {
            if (detected) {
                dnsList.ToolTip = "To change your DNS Location, you first need to click on Deactivate IxdaTix.";
            } else
            {
                dnsList.ToolTip = "DNS servers";
            }
        }
    }
}
