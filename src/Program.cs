/*
 * A console-style entry point that returns a result as the process exit code. It loads the driver
 * for the current architecture and rejects any driver version other than the expected one. It then
 * initializes the driver and returns the number of TDCs it reports. Load or version failures exit
 * with -1 and skip cleanup; an exception during Init or the count exits with 0 after cleanup.
 */
using System;
using System.Windows.Forms;
using TDC8HPTestFW46;
using System.Diagnostics;

namespace TDC8HPTestFW46
{
    static class Program
    {
        //------------------------------------------------------
        // Ändern wenn neue Treiber vorhanden
        //-----------------------------------------------------
        const String x64DriverName = @"hptdc_net4_3.9.5_x64.dll";
        /// <summary>
        /// Both names are passed on because HPTDCManager picks between them by
        /// PROCESSOR_ARCHITECTURE.
        /// </summary>
        const String x86DriverName = "hptdc_net4_3.9.5_x86.dll";
        /// <summary>
        /// Must equal the driver's GetDriverVersion value exactly; any other value ends Main with
        /// -1.
        /// </summary>
        const Int32 DriverVersion = 917;
        const String sDriverVersion = "3.9.5";

        [STAThread]
        static Int32 Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            HPTDC.HPTDCManager tdcManager = null;
            Int32 retVal = -1;
            try
            {
                // The constructor may return without throwing even when the driver failed to load;
                // that case surfaces in the version check below as an exception and -1.
                tdcManager = new HPTDC.HPTDCManager(x86DriverName, x64DriverName);
            }
            catch (Exception exc1)
            {
                Trace.Write(exc1);
                Console.WriteLine(exc1.Message);
                return (-1);
            }

            try
            {
                if (tdcManager.GetDriverVersion() != DriverVersion)
                {
                    return (-1);
                }
            }
            catch (Exception exc4)
            {
                Trace.Write(exc4);
                return (-1);
            }

            try
            {
                tdcManager.Init();
                retVal = tdcManager.GetTDCCount();
            }
            catch (Exception exc5)
            {
                Trace.Write(exc5);
                TDC8HPCleanUp(tdcManager);
                return (0);
            }
            // Cleanup runs only after Init was attempted, on both the success and the failure
            // path.
            TDC8HPCleanUp(tdcManager);
            return retVal;
        }


        //********************************************************************
        public static void TDC8HPCleanUp(HPTDC.HPTDCManager manager)
        {
            // Each step catches and traces its own exception, so a failing Reconfigure does not
            // stop the state check, and Dispose is still reached.
            try
            {
                manager.Reconfigure();
            }
            catch (Exception exc1)
            {
                Trace.Write(exc1);
            }

            try
            {
                // CleanUp is skipped when the driver reports state 1.
                if ((manager != null) && (manager.GetState() != 1))
                {
                    manager.CleanUp();
                }
            }
            catch (Exception exc2)
            {
                Trace.Write(exc2);
            }
            manager.Dispose();
            // Only the local parameter is cleared; the caller's variable still refers to the
            // manager.
            manager = null;
        }
        //************************************************************
    }
}
