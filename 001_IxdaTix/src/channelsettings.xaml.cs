/*
 * Builds a settings window from configuration fetched from a remote API with the stored user key,
 * adding a title, a combo box and, for switch-type entries, a group of radio buttons for each
 * setting, and registering each control by name. The deserialized configuration stays in the
 * settings field, and the switch handler and the save handler walk it again, finding controls by
 * the same generated names, so both depend on the constructor having filled that field. Saving
 * posts the chosen values back, shows the server's reply, schedules a delayed DNS cache flush and
 * logs the action. Other buttons log out by clearing stored credentials, or open other windows at
 * this window's position.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace IxdaTix
{
    /// <summary>
    /// Interaction logic for ChannelSettings.xaml
    /// </summary>
    public partial class ChannelSettings : Window
    {
        /// <summary>
        /// Holds the server's list of setting objects, each read by the keys "title", "name",
        /// "type", "options", "selected" and "description"; it stays unassigned if the fetch fails
        /// before deserialization.
        /// </summary>
        private dynamic settings;

        public ChannelSettings()
        {
            InitializeComponent();

            userName.Content = Properties.Settings.Default.user;

            //Retrieve from server
            try
            {
                using (var client = new WebClient())
                {
                    var values = new NameValueCollection();
                    values.Add("key", Properties.Settings.Default.userKey);

                    // Posts the key as a form field; the reply bytes are decoded as UTF-8 JSON.
                    var response = client.UploadValues("https://www.streamservice.example/api/get_configuration", values);

                    var responseString = Encoding.UTF8.GetString(response);

                    var jss = new JavaScriptSerializer();

                    // With a dynamic target, JavaScriptSerializer turns JSON arrays into object
                    // arrays and JSON objects into Dictionary<string, object>, so s["title"] is a
                    // dictionary lookup and each options entry is a KeyValuePair with Key and
                    // Value.
                    settings = jss.Deserialize<dynamic>(responseString);

                    foreach (var s in settings)
                    {
                        var lb = new Label();
                        lb.Content = s["title"];
                        lb.FontWeight = FontWeights.Bold;
                        lb.FontSize = 18;
                        Thickness thickness = new Thickness();
                        thickness.Top = 20;
                        lb.Margin = thickness;

                        settingsPage.Children.Add(lb);
                    
                        var combo = new ComboBox();
                        combo.Name = s["name"];
                        combo.FontSize = 16;
                        thickness = new Thickness();
                        thickness.Left = 60;
                        // The negative top margin lifts the combo 35 units onto the row of the
                        // title label just added, and the left margin of 60 shifts it to the right
                        // of the title.
                        thickness.Top = -35;
                        thickness.Bottom = 10;
                        combo.Height = 33;
                        combo.Width = 328;
                        combo.Margin = thickness;
                        combo.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                        // Only "dropdown" builds a plain option list; every other type is treated
                        // as an ON/OFF switch with radio buttons for its options.
                        if (s["type"] == "dropdown")
                        {
                            // Stays 0 when no option key equals "selected", so the first option is
                            // shown; with options a, b, c and selected "b", index reaches 1 at the
                            // match.
                            int selectedValue = 0;
                            int index = 0;
                            foreach (var o in s["options"])
                            {
                                ComboboxItem listItem = new ComboboxItem();
                                // The key is what saveSettings_Click later sends back, while Text
                                // is what the user sees.
                                listItem.Value = o.Key;
                                listItem.Text = o.Value;
                                combo.Items.Add(listItem);

                                if (o.Key == s["selected"]) selectedValue = index;

                                index += 1;
                            }
                            combo.SelectedIndex = selectedValue;

                            settingsPage.Children.Add(combo);

                            // saveSettings_Click finds this combo again through FindName with the
                            // same setting name; a duplicate or invalid name throws here and ends
                            // in the catch below.
                            RegisterName(s["name"], combo);
                            var labdesc = new Label();
                            labdesc.Content = s["description"];
                            settingsPage.Children.Add(labdesc);
                        }
                        else
                        {
                            // For a switch, "selected" is either "OFF" or the key of the chosen
                            // radio option, so the combo only holds the fixed ON and OFF items.
                            var listItem = new ComboboxItem();
                            listItem.Value = "ON";
                            listItem.Text = "IxdaTix ON";
                            combo.Items.Add(listItem);
                        
                            listItem = new ComboboxItem();
                            listItem.Value = "OFF";
                            listItem.Text = "IxdaTix OFF";
                            combo.Items.Add(listItem);

                            // OFF is the second item added, hence index 1; any other selected
                            // value shows ON.
                            combo.SelectedIndex = (s["selected"] == "OFF") ? 1 : 0;
                            // Only switch combos get the handler, because only they have radio
                            // buttons to enable or disable.
                            combo.SelectionChanged += combo_SelectionChanged;
                            settingsPage.Children.Add(combo);

                            RegisterName(s["name"], combo);
                            var labdesc = new Label();
                            labdesc.Content = s["description"];
                            settingsPage.Children.Add(labdesc);
                            foreach (var o in s["options"])
                            {
                                var radiobtn = new RadioButton();
                                // Options of a switch that loaded as OFF start disabled and
                                // unchecked.
                                if (s["selected"] == "OFF")
                                    radiobtn.IsEnabled = false;
                                else
                                    radiobtn.IsEnabled = true;
                                // A group per setting keeps each setting's radio buttons exclusive
                                // among themselves without affecting other settings.
                                radiobtn.GroupName = "r_" + s["name"];
                                radiobtn.Content = o.Value;
                                radiobtn.FontSize = 16;
                                thickness = new Thickness();
                                thickness.Left = 15;
                                thickness.Top = 15;
                                radiobtn.Margin = thickness;
                                radiobtn.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                                if (o.Key == s["selected"]) radiobtn.IsChecked = true;

                                settingsPage.Children.Add(radiobtn);

                                // The name is the setting name with the option key appended, for
                                // setting "mode" and key "fast" it is "modefast"; the switch and
                                // save handlers rebuild the same string to find the button.
                                RegisterName(s["name"] + o.Key, radiobtn);
                            }
                        }
                        var separator = new Separator();
                        thickness = new Thickness();
                        thickness.Top = 15;
                        separator.Margin = thickness;
                        settingsPage.Children.Add(separator);
                    }
                }
            }
            catch
            {
                // Network errors, bad JSON and control-building errors all end here, so the page
                // can be left partly built.
                MessageBox.Show("You must be connected to the internet!");
            }
            this.ApplyTemplate();
        }

        /// <summary>
        /// Runs when a switch combo changes, enabling or disabling that setting's radio buttons and
        /// resetting their checks.
        /// </summary>
        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = (ComboBox)sender;

            bool enableRadio = (comboBox.SelectedItem as ComboboxItem).Value.ToString() != "OFF";

            foreach (var s in settings)
            {
                // Matches the setting by the combo's Name, which was set from the setting name;
                // only the "radio" type is updated.
                if (s["type"] == "radio" && s["name"] == comboBox.Name)
                {
                    foreach (var o in s["options"])
                    {
                        RadioButton t = (RadioButton)FindName(comboBox.Name + o.Key);
                        t.IsEnabled = enableRadio;
                        // Checks are restored from the value loaded from the server, not from the
                        // user's last pick. If the loaded value was "OFF", every option is set
                        // checked in turn, and since they share a group each one unchecks the
                        // previous, so with options a, b, c the last one, c, stays checked.
                        // Switching to OFF clears all checks.
                        bool isChecked = enableRadio && (o.Key == s["selected"] || s["selected"] == "OFF");
                        t.IsChecked = isChecked;
                    }
                }
            }
        }

        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs sc delete through a hidden cmd process; a failure to start it is swallowed
                // so logout still proceeds.
                Process pro = new Process();
                pro.StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C sc delete PelsaZo",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                pro.Start();
            }
            catch (Exception) { }

            // Clears the stored key, user and userPac and saves them, so the login window starts
            // with no stored credentials.
            Properties.Settings.Default.userKey = "";
            Properties.Settings.Default.userPac = "";
            Properties.Settings.Default.user = "";
            Properties.Settings.Default.Save();

            LoginWindow newWindow = new LoginWindow();
            newWindow.Show();
            this.Close();
        }

        private void logoButton_Click(object sender, RoutedEventArgs e)
        {
            Control newWindow = new Control();
            newWindow.Left = this.Left;
            newWindow.Top = this.Top;
            newWindow.Show();
            newWindow.Hide();
            newWindow.Show();
            this.Close();
        }

        private void updateIpButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateIp newWindow = new UpdateIp();
            newWindow.Left = this.Left;
            newWindow.Top = this.Top;
            newWindow.Show();
            newWindow.Hide();
            newWindow.Show();
            this.Close();
        }

        private void openVPNButton_Click(object sender, RoutedEventArgs e)
        {   
            // The stored flag may be false even when the account has VPN, so the server is asked
            // before refusing.
            if (Properties.Settings.Default.userVPN == true)
            {
                OpenVPN newWindow = new OpenVPN();
                newWindow.Left = this.Left;
                newWindow.Top = this.Top;
                newWindow.Show();
                newWindow.Hide();
                newWindow.Show();
                this.Close();
            }
            else
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        //check if user has VPN switch on, just in case the user has the VPN enabled, but the switch in the client is off
                        var values = new NameValueCollection();
                        values.Add("key", Properties.Settings.Default.userKey);

                        var response = client.UploadValues("https://www.streamservice.example/api/has_vpn", values);

                        // Only a reply of exactly "1" counts as VPN enabled; the flag is then
                        // saved so later clicks skip the request.
                        var responseString = Encoding.ASCII.GetString(response);
                        if (responseString == "1")
                        {
                            Properties.Settings.Default.userVPN = true;
                            Properties.Settings.Default.Save();

                            OpenVPN newWindow = new OpenVPN();
                            newWindow.Left = this.Left;
                            newWindow.Top = this.Top;
                            newWindow.Show();
                            newWindow.Hide();
                            newWindow.Show();
                            this.Close();
                        }
                        else
                        {
                            MessageBox.Show("The VPN connection is available only for IxdaTix + VPN accounts.\nPlease contact us if you wish to test this connection or if you wish to upgrade your account: contact@streamservice.example");
                        }
                    }
                }
                catch
                {
                    MessageBox.Show("You must be connected to the internet!");
                }
            }
        }

        private void saveSettings_Click(object sender, RoutedEventArgs e)
        {
            //Send to server
            try
            {
                using (var client = new WebClient())
                {
                    var values = new NameValueCollection();
                    values.Add("key", Properties.Settings.Default.userKey);
                    // Builds one form field per setting, named after the setting, alongside the
                    // key.
                    foreach (var s in settings)
                    {
                        ComboBox combo = (ComboBox)FindName(s["name"]);
                        if (s["type"] == "dropdown")
                        {
                            values.Add(combo.Name, (combo.SelectedItem as ComboboxItem).Value.ToString());
                        }
                        else
                        {
                            // A switch set to OFF sends "OFF"; otherwise it sends the key of the
                            // first checked radio button, and if none is checked, nothing is sent
                            // for that setting.
                            if ((combo.SelectedItem as ComboboxItem).Value.ToString() == "OFF")
                            {
                                values.Add(combo.Name, "OFF");
                            }
                            else
                            {
                                foreach (var o in s["options"])
                                {
                                    RadioButton t = (RadioButton)FindName(s["name"] + o.Key);
                                
                                    if(t.IsChecked==true){
                                        values.Add(s["name"], o.Key);
                                        break;
                                    }
                                }
                            
                            }
                        }
                    }

                    var response = client.UploadValues("https://www.streamservice.example/api/set_configuration", values);

                    var responseString = Encoding.ASCII.GetString(response);

                    // The server's reply text is shown as is.
                    showErrors.Content = responseString;
                }
            }
            catch
            {
                MessageBox.Show("You must be connected to the internet!");
                // Returning here skips the DNS flush and the log entry when sending fails.
                return;
            }
            
            //Flush DNS after 2 minutes
            Process p = new Process();
            // A hidden cmd waits 120 seconds and then flushes the DNS cache; the process is
            // started and not awaited, so the window stays responsive.
            p.StartInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C timeout /t 120 /nobreak & ipconfig /flushdns",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            p.Start();

            //Log
            logAction("change-settings");
        }

        /// <summary>
        /// Posts an operation name, plus a description only when one is given, and swallows every
        /// error so logging never interrupts the caller.
        /// </summary>
        private void logAction(string operation, string description = "")
        {
            try
            {
                using (var client = new WebClient())
                {
                    var values = new NameValueCollection();
                    values.Add("key", Properties.Settings.Default.userKey);
                    values.Add("operation", operation);
                    if (description != "") values.Add("description", description);

                    client.UploadValues("https://www.streamservice.example/api/log", values);
                }
            }
            catch (Exception) { }
        }
    }
}
