/*
 * Runs an RVIIManager with trace output written to MortalRoar.log, logging start and end times and
 * any exception.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MortalRoar
{
    public class MyGame
    {
        static void Main(string[] args)
        {

            //For file output
            Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(File.Create("MortalRoar.log")));

            RVII.RVIIManager manager;

            DateTime now = DateTime.Now;
            Trace.WriteLine(now.ToString());
            try
            {
                manager = new RVII.RVIIManager(null);
                try
                {
                    manager.Fire();
                }
                finally
                {
                    // Runs whether Fire returns or throws, so Extinguisher is called before the
                    // outer catch logs the exception.
                    manager.Extinguisher();
                }
            }
            catch (Exception te)
            {
                Trace.WriteLine(te.ToString());
            }
            finally
            {
                    Trace.WriteLine(DateTime.Now.ToString());
                    // Pushes buffered trace output to the log file before the program exits.
                    Trace.Flush();
            }
            return;
        }
    }
}
