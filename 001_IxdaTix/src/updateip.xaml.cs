/*
 * Lets the user switch the PelsaZo Windows service on or off for IP updates. The constructor sets
 * the two radio buttons from the saved updateIp flag. saveSettings_Click updates that flag, starts
 * or stops the service through controlService and logs the change. The order of those steps
 * matters, because controlService does nothing while the flag is false. The VPN button opens the
 * OpenVPN window at once when the account is known to have VPN; otherwise it asks the server first
 * and caches a yes.
 */
namespace IxdaTix
{
    using System;
    using System.Collections.Specialized;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Net;
    using System.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Interaction logic for UpdateIp.xaml
    /// </summary>
    public partial class UpdateIp : Window
    {
        public UpdateIp()
        {
            InitializeComponent();

            userName.Content = Properties.Settings.Default.user;

            // The radio pair mirrors the saved flag, with one button checked and the other
            // cleared.
            if (Properties.Settings.Default.updateIp)
            {
                on_Button.IsChecked = true;
                off_Button.IsChecked = false;
            }
            else
            {
                on_Button.IsChecked = false;
                off_Button.IsChecked = true;
            }
        }

        /// <summary>
        /// The same logout as in the OpenVPN window: it deletes the service, clears the stored user
        /// fields and returns to login.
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
            Properties.Settings.Default.Save();


            // close current window

            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();
            Close();
        }

        private void logoButton_Click(object sender, RoutedEventArgs e)
        {
            Control control = new Control();
            control.Left = this.Left;
            control.Top = this.Top;
            control.Show();
            control.Hide();
            control.Show();
            Close();
        }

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

      private void openVPNButton_Click(object sender, RoutedEventArgs e)
      {
        // userVPN caches an earlier positive has_vpn answer, so later clicks skip the request.
        if (Properties.Settings.Default.userVPN)
        {
          OpenVPN openVPN = new OpenVPN();
          openVPN.Left = this.Left;
          openVPN.Top = this.Top;
          openVPN.Show();
          openVPN.Hide();
          openVPN.Show();
          Close();
        }
        else {

          try
          {
            using (WebClient wc = new WebClient())
            {
              NameValueCollection postVars = new NameValueCollection();
              postVars.Add("key", Properties.Settings.Default.userKey);
              byte[] response = wc.UploadValues("https://www.streamgate.example/api/has_vpn", postVars);
              string vpnStatus = System.Text.Encoding.ASCII.GetString(response);
              // Only the exact reply "1" grants access. Any other text shows the upgrade message
              // and caches nothing.
              if (vpnStatus == "1")
              {
                Properties.Settings.Default.userVPN = true;
                Properties.Settings.Default.Save();
                OpenVPN openVPN = new OpenVPN();
                openVPN.Left = this.Left;
                openVPN.Top = this.Top;
                openVPN.Show();
                openVPN.Hide();
                openVPN.Show();
                Close();
              }
              else {
                MessageBox.Show("The VPN connection is available only for IxdaTix + VPN accounts.\nPlease contact us if you wish to test this connection or if you wish to upgrade your account: contact@streamgate.example");

              }
            }
          }
          catch
          {
            // Any failure in the request or in opening the window ends here.
            MessageBox.Show("You must be connected to the internet!");
          }
        }
      }

        /// <summary>
        /// The same logging helper as in the OpenVPN window. Errors are ignored so saving still
        /// completes.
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

        private void saveSettings_Click(object sender, RoutedEventArgs e)
        {

            // IsChecked is bool?, so it is compared with true. A null state counts as off.
            if (on_Button.IsChecked == true)
            {
                // The flag is set before controlService is called so its guard lets the start
                // through.
                Properties.Settings.Default.updateIp = true;
                controlService("start");
                logAction("activate-updateIp");
            }
            else
            {
                // The stop is issued while the flag still holds its old value. If it was on, the
                // service is reconfigured and stopped; if it was already off, controlService
                // returns at once.
                controlService("stop");
                Properties.Settings.Default.updateIp = false;
                logAction("deactivate-updateIp");
            }
            Properties.Settings.Default.Save();
            // Shown even when the sc commands fail, because controlService swallows their errors.
            showErrors.Content = "The information has been saved successfully.";
        }

        /// <summary>
        /// Runs sc against the PelsaZo service, and returns early when updateIp is false. Callers
        /// must therefore set the flag before a start and clear it after a stop.
        /// </summary>
        private void controlService(string operation)
        {
            if (!Properties.Settings.Default.updateIp) return;
            try
            {
                // Before a stop, the service is reconfigured to demand start, so it no longer
                // starts with Windows. Its binPath becomes lib\PelsaZo.exe beside the program,
                // followed by the user key.
                if (operation == "stop")
                {
                    string path = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", "lib\\PelsaZo.exe");
                    Process serviceConfig = new Process();
                    serviceConfig.StartInfo = new ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = "config PelsaZo binPath=\"\\\"" + path + "\\\" " + Properties.Settings.Default.userKey + "\" start=demand",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };
                    serviceConfig.Start();
                }

                // Runs cmd /C sc start or sc stop. Neither this process nor the sc config above is
                // waited on.
                Process serviceControl = new Process();
                serviceControl.StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C sc " + operation + " PelsaZo",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                serviceControl.Start();
            }
            catch (Exception)
            {

            }
        }
    }
}
