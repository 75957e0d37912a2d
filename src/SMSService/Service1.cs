/*
 * Hosts GSMModem as a Windows service. OnStart starts a worker thread that runs StartSMSServer and
 * then RunSMSServer, and OnStop stops the server and asks that loop to end. Main registers the
 * service when given no arguments and runs the same two calls on its own thread when given the
 * single argument "-debug".
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.IO;

namespace SMSService
{
   public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// One static instance serves both the debug path in Main and the service's worker thread.
        /// </summary>
        static private GSMModem modem = new GSMModem();
        private EventLog eventLogSMSService = new EventLog();
        
        public Service1()
        {
            InitializeComponent();
            
        }

        static void Main(string[] args)
        {
            Service1 SMSService = new Service1();

            if (args.Length == 1)
            {
                if (args[0].CompareTo("-debug") == 0)
                {
                    modem.StartSMSServer();
                    modem.RunSMSServer();
                }
            }

            if (args.Length == 0)
            {
                ServiceBase.Run(SMSService);
            }
             
        }

        protected override void OnStart(string[] args)
        {
            ThreadWatchSMSService();
            
            try
            {
                // Writes the OS version and the current and base directories to a fixed text file;
                // any failure is ignored.
                StreamWriter Log = new System.IO.StreamWriter(@"c:\dump.txt");
                Log.WriteLine("START");
                Log.Write("======os=====\n");
                Log.Write(Environment.OSVersion.ToString());
                Log.Write("\n=====cwd=====\n");
                Log.Write(Environment.CurrentDirectory);
                Log.Write("\n=====appbase=====\n");
                Log.Write(AppDomain.CurrentDomain.BaseDirectory);
                Log.Close();
            }
            catch(Exception ex)
            {

            }
        }

        /// <summary>
        /// Clears the running flag and closes the port first, then sets CloseMainThread, so a pass
        /// that starts after both are set ends with true.
        /// </summary>
        protected override void OnStop()
        {
            modem.StopSMSServer();
            System.Threading.Thread.Sleep(50);
            modem.CloseMainThread = true;
        }

        void ThreadWatchSMSService()
        {
            System.Threading.Thread thread = new System.Threading.Thread(ThreadMethodSMSService);
            thread.Start();
        }

        void ThreadMethodSMSService()
        {
            if (modem.StartSMSServer())
            {
                modem.RunSMSServer();
            }
            else
            {
                modem.StopSMSServer();
                modem.CloseMainThread = true;
            }
            
        }

        /// <summary>
        /// Writes under the "Application" source with a "SMSService: " prefix; failures go only to
        /// debug output.
        /// </summary>
        static public void WriteToEventLog(string entry, EventLogEntryType eventType)
        {
            EventLog eventLogSMSService = new EventLog();
            entry = "SMSService: " + entry;

            try
            {
                eventLogSMSService.Source = "Application";
                eventLogSMSService.WriteEntry(entry, eventType);
            }
            catch (System.Exception ex)
            {
                Debug.Print(ex.Message);
            }
            eventLogSMSService.Dispose();
        }

    }

   
}
