/*
 * Exercises DriverCheck against a throwaway folder and a registry file that Mono is pointed to
 * once per test run. Each test publishes INF files into the folder's INF subfolder or writes
 * registry values, then compares the ids FindMissing returns. The constructor makes the folder the
 * working directory, and Dispose removes both the folder and the written SYSTEM tree, so every
 * test starts with nothing covered. The last two tests check Install: one runs the built program
 * with stub executables first on PATH and checks the launch order, the other checks the early
 * failure for an absent installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The working folder and the registry path are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace FlashMaster.Tests {
    public sealed class DriverCheckTests:IDisposable {
        /// <summary>
        /// Parent of the numbered subkeys where the registry test writes each driver's date,
        /// version and matching device id.
        /// </summary>
        private const string ClassKey=
            "SYSTEM\\CurrentControlSet\\Control\\Class\\{88bae032-5a81-49f0-bc3d-a4ff138216d6}";
        private const string EspId=@"USB\VID_303A&PID_1001&MI_02";
        private const string DfuId=@"USB\VID_0483&PID_DF11";
        private static readonly string[] StLinkIds={
            @"USB\VID_0483&PID_3748",@"USB\VID_0483&PID_374A&MI_00",@"USB\VID_0483&PID_374B&MI_00"
        };
        /// <summary>
        /// Unique per test instance, since xUnit builds a new instance for each test.
        /// </summary>
        private readonly string folder=
            Path.Combine(Path.GetTempPath(),"flashmaster-"+Guid.NewGuid().ToString("N"));
        static DriverCheckTests() {
            // Mono reads this once, on first use of the registry; the machine's own store is
            // never touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",Path.Combine(
                Path.GetTempPath(),"flashmaster-registry-"+Guid.NewGuid().ToString("N")));
        }
        public DriverCheckTests() {
            // Publish writes into INF without creating it, so the subfolder must exist first.
            Directory.CreateDirectory(Path.Combine(folder,"INF"));
            Environment.CurrentDirectory=folder;
        }
        public void Dispose() {
            // The working directory is moved out before the folder is deleted, because Windows
            // refuses to delete a process's current directory.
            Environment.CurrentDirectory=Path.GetTempPath();
            // Passing false means no exception when a test wrote no registry keys.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM",false);
            Directory.Delete(folder,true);
        }
        /// <summary>
        /// Builds INF text with a DriverVer line, the winusb.inf include and one model line per id;
        /// for example, passing DfuId adds the line %Name%=Install,USB\VID_0483&amp;PID_DF11.
        /// </summary>
        private static string Inf(string driverVer,params string[] ids) {
            return "[Version]\r\nDriverVer="+driverVer+"\r\n[Install]\r\nInclude=winusb.inf\r\n"+
                string.Join("",ids.Select(id => "%Name%=Install,"+id+"\r\n"));
        }
        private void Publish(string name,string text) {
            File.WriteAllText(Path.Combine(folder,"INF",name),text);
        }
        /// <summary>
        /// Joins the gap ids in returned order, so an empty string means every driver is covered.
        /// </summary>
        private string Missing() {
            return string.Join(",",DriverCheck.FindMissing(folder).Select(gap => gap.Id));
        }
        /// <summary>
        /// Takes alternating names and values, so the count must be even.
        /// </summary>
        private static void SetValues(string path,params string[] namesAndValues) {
            using(RegistryKey key=Registry.LocalMachine.CreateSubKey(path)) {
                for(int index=0;index<namesAndValues.Length;index+=2) {
                    key.SetValue(namesAndValues[index],namesAndValues[index+1]);
                }
            }
        }
        [Fact]
        public void FindMissingListsTheUncoveredDriversInInstallOrder() {
            Publish("oem3.inf",Inf("01/01/2020,1.0",DfuId));
            List<DriverCheck.Gap> missing=DriverCheck.FindMissing(folder);
            // Only the DFU id is covered, so ESP32 and ST-Link remain, in the order FindMissing
            // returns them.
            Assert.Equal(new[] { "esp32","stlink" },missing.Select(gap => gap.Id));
            Assert.Equal(
                new[] { "ESP32 USB-JTAG (SC01)","STM32F103 ST-Link" },
                missing.Select(gap => gap.Title));
        }
        [Fact]
        public void MinimumComparesTheDateFirstAndTheVersionOnlyOnTheSameDay() {
            // The ESP32 fallback minimum is 07/14/2021 with 6.1.7600.16386.
            string[] covered={ "08/01/2021,1.0","7/14/2021,6.1.7600.16386" };
            // One revision lower on the same day, and a higher version one day earlier, both fall
            // short because the date is compared first.
            string[] tooOld={ "07/14/2021,6.1.7600.16385","07/13/2021,9.0" };
            foreach(string driverVer in covered.Concat(tooOld)) {
                // Each pass overwrites oem1.inf, so only the current DriverVer counts; DfuId is
                // included so that stlink stays as the only other gap.
                Publish("oem1.inf",Inf(driverVer,EspId,DfuId));
                Assert.Equal(tooOld.Contains(driverVer) ? "esp32,stlink":"stlink",Missing());
            }
        }
        [Fact]
        public void ShippedInfRaisesTheMinimumAboveTheFallback() {
            Directory.CreateDirectory(Path.Combine(folder,"driver"));
            // This shipped INF lists no ids; its DriverVer of 09/01/2021 is what makes the
            // published 08/01/2021 too old.
            File.WriteAllText(
                Path.Combine(folder,"driver","USB_JTAG_debug_unit.inf"),Inf("09/01/2021,1.0"));
            Publish("oem1.inf",Inf("08/01/2021,1.0",EspId,DfuId));
            Assert.Equal("esp32,stlink",Missing());
        }
        [Fact]
        public void PublishedInfsCountOnlyWithWinUsbAndInEveryForm() {
            // Neither winusb.inf nor libwdi: the INF is ignored.
            Publish("oem1.inf",Inf("08/01/2021,1.0",EspId).Replace("winusb.inf","usbser.sys"));
            // UTF-16 with a byte order mark.
            File.WriteAllBytes(
                Path.Combine(folder,"INF","oem2.inf"),
                new byte[] { 0xff,0xfe }.Concat(
                    Encoding.Unicode.GetBytes(Inf("08/01/2021,1.0",StLinkIds))).ToArray());
            // The DeviceID="VID_…&PID_…" form, with libwdi instead of winusb.inf.
            Publish("oem3.inf","; libwdi\r\nDeviceID=\"VID_0483&PID_DF11\"\r\n");
            // The usbser INF is ignored, while the UTF-16 and DeviceID forms cover ST-Link and
            // DFU, leaving only ESP32.
            Assert.Equal("esp32",Missing());
        }
        [Fact]
        public void StLinkIsCoveredOnlyWhenAllThreeIdsAre() {
            Publish("oem1.inf",Inf("08/01/2021,1.0",EspId,DfuId,StLinkIds[0],StLinkIds[1]));
            Assert.Equal("stlink",Missing());
            // The third ST-Link id comes from a second INF with an older date, so coverage
            // combines across files and all gaps close.
            Publish("oem2.inf",Inf("01/21/2013,1.1",StLinkIds[2]));
            Assert.Equal("",Missing());
        }
        [Fact]
        public void RegistryCoversFromTheEnumInstanceOrAMatchingClassKey() {
            // The ESP32 instance is bound to WinUSB; its Driver value leads to the version.
            SetValues(
                "SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_303A&PID_1001&MI_02\\6&1",
                "Service","WinUSB","Driver","{88bae032-5a81-49f0-bc3d-a4ff138216d6}\\0001");
            SetValues(ClassKey+"\\0001","DriverDate","8-1-2021","DriverVersion","1.0.0.0");
            // DFU is covered by a matching class key alone, with no date or version written.
            SetValues(ClassKey+"\\0002","MatchingDeviceId","usb\\vid_0483&pid_df11");
            // An old ST-Link install is found by its class keys but is not new enough.
            for(int index=0;index<StLinkIds.Length;index++) {
                SetValues(
                    ClassKey+"\\000"+(index+3),"MatchingDeviceId",StLinkIds[index],
                    "DriverDate","1-1-2012","DriverVersion","9.9");
            }
            // ESP32 is covered through its Enum instance, whose Driver value points at subkey 0001
            // dated 8-1-2021.
            Assert.Equal("stlink",Missing());
            // Moving that date one day before the fallback minimum uncovers ESP32 again.
            SetValues(ClassKey+"\\0001","DriverDate","7-13-2021");
            Assert.Equal("esp32,stlink",Missing());
        }
        [Fact]
        public void ProgramInstallsTheMissingDriversInOneBatchAndScansAgain() {
            string output;
            string binary=AppDomain.CurrentDomain.BaseDirectory;
            // The stubs folder sits four levels above the test binaries and is put first on PATH,
            // so its executables are found before any others.
            string stubs=Path.GetFullPath(Path.Combine(binary,"..","..","..","..","stubs"));
            ProcessStartInfo start=
                new ProcessStartInfo("mono","\""+Path.Combine(binary,"FlashMaster.exe")+"\"");
            start.UseShellExecute=false;
            start.RedirectStandardOutput=true;
            start.WorkingDirectory=folder;
            start.EnvironmentVariables["PATH"]=
                stubs+Path.PathSeparator+Environment.GetEnvironmentVariable("PATH");
            using(Process process=Process.Start(start)) {
                output=process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0,process.ExitCode);
            }
            // Single requires exactly one output line starting with cmd.exe, which is the batch
            // the launch order is read from.
            string batch=output.Split('\n').Single(line => line.StartsWith("cmd.exe"));
            string stlinkFolder=Path.Combine(binary,"openocd","drivers","ST-Link");
            int[] order={
                batch.IndexOf("wdi-simple.exe --vid 303A --pid 1001"),
                batch.IndexOf("wdi-simple.exe --vid 0483 --pid DF11"),
                batch.IndexOf("cd /d "+stlinkFolder),
                batch.IndexOf(Path.Combine(stlinkFolder,"dpinst"))
            };
            // Requires the ESP32 command to be present and the four positions to ascend; a later
            // command that is absent gives -1, which sorts first and fails the check.
            Assert.True(order[0]>=0&&order.SequenceEqual(order.OrderBy(index => index)),batch);
            // The second report must still list all three titles, ending the output.
            Assert.EndsWith(
                "Still missing:\n  ESP32 USB-JTAG (SC01)\n  STM32F4 and STM32H7 DFU\n"+
                "  STM32F103 ST-Link\n",output);
        }
        [Fact]
        public void InstallThrowsForAnAbsentInstallerBeforeLaunching() {
            Directory.CreateDirectory(Path.Combine(folder,"dfu-util"));
            // Only the wdi-simple installer exists, so Install must fail on the missing ST-Link
            // installer before anything is launched.
            File.WriteAllText(Path.Combine(folder,"dfu-util","wdi-simple.exe"),"");
            DriverCheck.Gap[] missing={
                new DriverCheck.Gap { Id="esp32" },new DriverCheck.Gap { Id="stlink" }
            };
            FileNotFoundException thrown=Assert.Throws<FileNotFoundException>(
                () => DriverCheck.Install(folder,missing));
            // Only the dpinst_ prefix under openocd's ST-Link folder is checked; the rest of the
            // file name is left open.
            Assert.StartsWith(
                Path.Combine(folder,"openocd","drivers","ST-Link","dpinst_"),thrown.FileName);
        }
    }
}
