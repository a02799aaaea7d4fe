/*
 * Starts the service only when exactly one command-line argument is given, passing it on as the
 * key the service posts; any other count exits with code 1.
 */
using System;
using System.ServiceProcess;

namespace PelsaZo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if(args.Length == 1)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new PelsaZo(args[0]) 
                };
                ServiceBase.Run(ServicesToRun);
            
            }else
            {
                Environment.Exit(1);
            }
        }
    }
}
