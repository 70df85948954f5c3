/*
 * Reports the flashing drivers not yet covered, passes that list to DriverCheck.Install from the
 * executable's folder, then reports again so the second list shows what the install left
 * uncovered. An installer that cannot be found ends the run with exit code 1 and skips the second
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FlashMaster {
    internal static class Program {
        // Checks the flashing drivers, installs the missing ones in one batch, then checks again.
        private static int Main() {
            string startupPath=AppDomain.CurrentDomain.BaseDirectory;
            List<DriverCheck.Gap> missing=Report(startupPath,"Missing drivers:");
            try {
                DriverCheck.Install(startupPath,missing);
            }
            catch(FileNotFoundException exception) {
                Console.WriteLine(exception.Message+" "+exception.FileName);
                return 1;
            }
            Report(startupPath,"Still missing:");
            return 0;
        }
        /// <summary>
        /// Prints one success line when nothing is missing, otherwise the heading and one indented
        /// title per gap; the list is returned either way so Main can hand it to Install.
        /// </summary>
        private static List<DriverCheck.Gap> Report(string startupPath,string heading) {
            List<DriverCheck.Gap> missing=DriverCheck.FindMissing(startupPath);
            if(missing.Count==0) {
                Console.WriteLine("Every driver is installed.");
                return missing;
            }
            Console.WriteLine(heading);
            foreach(DriverCheck.Gap gap in missing) {
                Console.WriteLine("  "+gap.Title);
            }
            return missing;
        }
    }
}
