/*
 * Runs as a Windows service that posts a form field named key, carrying the string passed to its
 * constructor, to the URL in the ipUpdateUrl app setting, one second after start and then every
 * five minutes. Errors are written to the event log and do not stop the service.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceProcess;

namespace PelsaZo
{
    public class PelsaZo : ServiceBase
    {
        private String userKey = "";
        private IContainer components = null;
        private System.Threading.Timer timer;

        public PelsaZo(String userKey)
        {
           
            InitializeComponent();
            this.userKey = userKey;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Due time is 1000 ms and the period is 300000 ms, which is five minutes; the
                // callback runs on thread-pool threads.
                timer = new System.Threading.Timer(new System.Threading.TimerCallback(updateIP), null, 1000, 300000);
            }
            catch (Exception eX)
            {
                EventLog.WriteEntry("error in braritraservice", eX.Message + Environment.NewLine + eX.StackTrace);
            }
        }

        protected override void OnStop()
        {
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// Each tick opens a new WebClient and catches every exception, so a failed post is only
        /// logged and the next tick tries again.
        /// </summary>
        private void updateIP(Object source)
        {
            try
            {
                using (var client = new WebClient())
                {
                    var values = new NameValueCollection();
                    values.Add("key", userKey);

                    client.UploadValues(ConfigurationManager.AppSettings["ipUpdateUrl"], values);
                }
            }
            catch (Exception eX)
            {
                EventLog.WriteEntry("error in braritraservice", eX.Message + Environment.NewLine + eX.StackTrace);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.CanShutdown = true;
            this.ServiceName = "PelsaZo";
        }
    }
}
