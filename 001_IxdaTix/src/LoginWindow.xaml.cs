/*
 * Signs the user in to the web service and hands over to the Control window. If a saved key
 * exists, the constructor opens Control centred and closes itself without showing the form. The
 * login button and the Enter key both call sendForm, which posts the credentials. On success it
 * parses the reply, logs the login, saves the settings, registers the PelsaZo service and opens
 * Control at this window's position. Otherwise it shows the reply text.
 */
using System;
using System.Windows;

namespace IxdaTix {
    
    
    /// <summary>
    /// LoginWindow
    /// </summary>
    public partial class LoginWindow : System.Windows.Window {
        
        public LoginWindow()
        {
            this.InitializeComponent();

            //If key save, logon
            if (Properties.Settings.Default.userKey != "")
            {
                Control ctrl = new Control();
                ctrl.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                ctrl.Show();
                this.Close();
            }
        }
            
        private void loginButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            sendForm();
        }

        private void passwordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the password box submits the form just as the button does.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                sendForm();
            }
        }
        
        private void sendForm()
        {
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    var values = new System.Collections.Specialized.NameValueCollection();
                    values.Add("username", this.emailBox.Text);
                    values.Add("password", this.passwordBox.Password);

                    byte[] response = wc.UploadValues("https://www.service.example/api/login", values);
                    string buffer = System.Text.Encoding.ASCII.GetString(response);
                    // Success is recognised by "KEY:" anywhere in the reply. The expected form is
                    // "KEY:<key>#<pac>#<flag>", so "KEY:abc#p#1" gives key "abc", PAC "p" and
                    // userVPN true. A reply with fewer than three fields throws at one of the
                    // index reads and ends in the outer catch.
                    if (buffer.Contains("KEY:"))
                    {

                        string[] responseArray = buffer.Split('#');
                        var userKey = responseArray[0].Replace("KEY:", "");
                        var userPac = responseArray[1];


                        //Log login
                        try
                        {
                            // Reuses the same WebClient. A logging failure is ignored so that the
                            // login still completes.
                            values = new System.Collections.Specialized.NameValueCollection();
                            values.Add("key", userKey);
                            values.Add("operation", "login-succes");
                            wc.UploadValues("https://www.service.example/api/log", values);
                        }
                        catch (Exception e)
                        {
                        }


                        //Save key localy
                        Properties.Settings.Default.userKey = userKey;
                        Properties.Settings.Default.userPac = userPac;
                        Properties.Settings.Default.user = emailBox.Text;
                        // Only a third field of exactly "1" enables VPN. Save() persists all four
                        // values, which Control and the next LoginWindow read.
                        Properties.Settings.Default.userVPN = responseArray[2] == "1";
                        Properties.Settings.Default.Save();

                        //Create service
                        try
                        {
                            string path = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("IxdaTix.exe", @"lib\PelsaZo.exe");
                            System.Diagnostics.Process proc = new System.Diagnostics.Process();
                            proc.StartInfo.FileName = "sc.exe";
                            // Registers the service with the same quoted binPath form that
                            // controlService uses, but with start=auto. sc.exe runs without being
                            // awaited and its failures are ignored.
                            proc.StartInfo.Arguments = "create PelsaZo binPath=\"\\\"" + path +"\\\" "+ userKey + "\" start=auto";
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.RedirectStandardOutput = true;
                            proc.StartInfo.CreateNoWindow = true;
                            proc.Start();
                        }
                        catch (Exception err)
                        {

                        }

                        //Dsiplay window
                        IxdaTix.Control ctrl = new IxdaTix.Control();
                        ctrl.Left = this.Left;
                        ctrl.Top = this.Top;
                        ctrl.Show();
                        this.Close();

                    }
                    else
                    {
                        // Removes "<p>" and turns "</p>" into a newline, so "<p>Wrong
                        // password</p>" is shown as "Wrong password" followed by a line break.
                        this.result.Text = buffer.Replace("<p>", "").Replace("</p>", "\n");
                        this.result.Visibility = System.Windows.Visibility.Visible;
                    }
                    
                }
            }catch
            {
                //Tthere is no internet connection on user's device, the whole app request internet connecion for login
                MessageBox.Show("You must be connected to the internet!");
            }
        }

        private void forgotPassword_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the page with the system's default handler, as subscribe_MouseDown does.
            var sInfo = new System.Diagnostics.ProcessStartInfo("https://www.service.example/account/reset_password");
            System.Diagnostics.Process.Start(sInfo);
        }

        private void subscribe_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var sInfo = new System.Diagnostics.ProcessStartInfo("https://www.service.example/account/subscribe");
            System.Diagnostics.Process.Start(sInfo);
        }
    }
}
