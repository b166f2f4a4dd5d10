/*
 * Holds shared values for the utility code: a dummy flag with its display suffix, two fixed
 * vendor/product ID pairs, and a helper that makes an installed application exit by running its
 * executable with an exit argument and waiting for it.
 */
using System.IO;

namespace VelleNia.Utility
{
    public class Common
    {
        public static bool is_dummy = false;
        public static string Dummy = " (DUMMY)";

        public static VidPid BarracudaV2Pro_Airoha_Dongle_VidPid = new VidPid("1532", "0592");
        public static VidPid BarracudaV2Pro_Airoha_Headset_VidPid = new VidPid("1532", "0593");
        private static string AnneExePath = @"C:\Program Files\Ixtelin\IxtelinAppEngine\IxtelinAppEngine.exe";
        private static string cmdparameter = "--exit-application";
        /// <summary>
        /// Does nothing when the executable is absent. Otherwise it starts the program directly,
        /// without the shell, and polls every 100 ms until it ends, blocking the calling thread the
        /// whole time.
        /// </summary>
        public static void CloseAnne()
        {
            if (File.Exists(AnneExePath))
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                var startInfo = new System.Diagnostics.ProcessStartInfo(AnneExePath, cmdparameter);
                process.StartInfo = startInfo;
                process.StartInfo.UseShellExecute = false;
                process.Start();
                while (!process.HasExited)
                    System.Threading.Thread.Sleep(100);
                process.Dispose();


            }
        }


    }
}
