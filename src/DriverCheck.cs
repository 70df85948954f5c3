/*
 * Works out which USB drivers that firmware flashing relies on (ESP32 JTAG, STM32 DFU, ST-Link)
 * are absent or older than the copies bundled with the program, and installs just those.
 * FindMissing builds the needs, reading minimum dates and versions from bundled INF files. It
 * loads the WinUSB-related oem*.inf files once and checks every hardware ID of each need against
 * them, falling back to the registry Enum and device-class keys. Install turns each returned Gap
 * into shell commands joined into one cmd.exe line, started with the runas verb. Nothing is
 * cached: each FindMissing call reads the disk and registry afresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FlashMaster {
    internal static class DriverCheck {
        /// <summary>
        /// Registry path of a device class whose numbered instance subkeys ClassKeyCovers scans for
        /// a MatchingDeviceId equal to a hardware ID.
        /// </summary>
        private const string UsbDeviceClass="SYSTEM\\CurrentControlSet\\Control\\Class\\{88bae032-5a81-49f0-bc3d-a4ff138216d6}";
        /// <summary>
        /// Result item handed to callers. Install matches Id against "esp32", "stm32-dfu" and
        /// "stlink"; any other Id adds no command.
        /// </summary>
        public sealed class Gap {
            public string Id;
            public string Title;
        }
        /// <summary>
        /// One required component. It counts as covered only when every entry of HardwareIds is
        /// covered. MinDate and MinVersion are read only when RequireMinVersion is true.
        /// </summary>
        private sealed class Need {
            public string Id;
            public string Title;
            public string[] HardwareIds;
            public bool RequireMinVersion;
            public DateTime MinDate;
            public int[] MinVersion;
        }
        /// <summary>
        /// Facts parsed from one published INF. Date and Version stay at DateTime.MinValue and an
        /// empty array when its DriverVer line does not parse. Id lookups ignore case.
        /// </summary>
        private sealed class PublishedInf {
            public bool WinUsb;
            public bool HasDriverVer;
            public DateTime Date;
            public int[] Version;
            private readonly HashSet<string> ids=
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public void AddId(string hardwareId) {
                ids.Add(hardwareId);
            }
            public bool HasId(string hardwareId) {
                return ids.Contains(hardwareId);
            }
        }
        // Returns only the components that firmware flashing needs but that
        // are not already installed, or are installed in a version older than
        // the one this release ships. An empty list means every needed driver
        // is present and new enough and no installer need run.
        public static List<Gap> FindMissing(string startupPath) {
            // Loaded once and reused for every need, so the INF folder is scanned a single time
            // per call.
            List<PublishedInf> published=LoadPublishedInfs();
            List<Need> needs=BuildNeeds(startupPath);
            List<Gap> missing=new List<Gap>();
            foreach(Need need in needs) {
                if(!Covers(need,published)) {
                    missing.Add(new Gap { Id=need.Id,Title=need.Title });
                }
            }
            return missing;
        }
        // One elevated batch (single UAC prompt) running only the installers
        // for the missing components.
        public static void Install(string startupPath,IList<Gap> missing) {
            // A null or empty list returns before any process is created, so no elevation prompt
            // appears.
            if(missing==null) {
                return;
            }
            if(missing.Count==0) {
                return;
            }
            // The ESP32 and STM32 DFU cases share this one installer. ST-Link uses dpinst, chosen
            // by operating-system bitness.
            string dfuInstaller=Path.Combine(startupPath,"dfu-util","wdi-simple.exe");
            string stlinkFolder=Path.Combine(startupPath,"openocd","drivers","ST-Link");
            string dpinst=Path.Combine(
                stlinkFolder,Environment.Is64BitOperatingSystem ?
                "dpinst_amd64.exe":"dpinst_x86.exe");
            List<string> batch=new List<string>();
            foreach(Gap gap in missing) {
                switch(gap.Id) {
                    case "esp32":
                        // Installer existence is checked while the batch is being built, so a
                        // missing file throws before anything runs and no partial batch starts.
                        if(!File.Exists(dfuInstaller)) {
                            throw new FileNotFoundException(
                                "ESP32 driver installer was not found.",dfuInstaller);
                        }
                        // VID 303A and PID 1001 match the ESP32 need's hardware ID. Interface 2
                        // corresponds to its MI_02 suffix.
                        batch.Add(
                            Quote(dfuInstaller)+" --vid 303A --pid 1001 -i 2"+
                            " -t 0 -n \"USB JTAG debug unit\" -b");
                        break;
                    case "stm32-dfu":
                        if(!File.Exists(dfuInstaller)) {
                            throw new FileNotFoundException(
                                "STM32 DFU driver installer was not found.",dfuInstaller);
                        }
                        batch.Add(
                            Quote(dfuInstaller)+" --vid 0483 --pid DF11 -t 0 -n \"STM32 DFU\" -b");
                        break;
                    case "stlink":
                        if(!File.Exists(dpinst)) {
                            throw new FileNotFoundException(
                                "ST-Link driver installer was not found.",dpinst);
                        }
                        // cd /d also switches drive, so dpinst starts with the ST-Link driver
                        // folder as its working directory even when that folder is on another
                        // drive.
                        batch.Add("cd /d "+Quote(stlinkFolder));
                        batch.Add(Quote(dpinst));
                        break;
                }
            }
            // The commands go straight onto the elevated command line, so no
            // intermediate file exists that could change before the launch.
            using(Process process=new Process()) {
                process.StartInfo.FileName=Path.Combine(Environment.SystemDirectory,"cmd.exe");
                // With /s, cmd removes only the outer pair of quotes, which keeps the quoted paths
                // inside intact. /d skips AutoRun commands. " & " runs each command whatever the
                // previous one returned.
                process.StartInfo.Arguments="/d /s /c \""+string.Join(" & ",batch)+"\"";
                // The runas verb only takes effect through the shell, so UseShellExecute must be
                // true.
                process.StartInfo.UseShellExecute=true;
                process.StartInfo.Verb="runas";
                process.StartInfo.WindowStyle=ProcessWindowStyle.Hidden;
                process.Start();
                // Blocks until the whole batch finishes. The exit code is not read, so callers
                // learn the outcome only by calling FindMissing again.
                process.WaitForExit();
            }
        }
        private static List<Need> BuildNeeds(string startupPath) {
            List<Need> needs=new List<Need>();
            // Minimum acceptable versions come from the drivers this release
            // ships; reading the files keeps them in sync automatically.
            DateTime esp32Date;
            int[] esp32Version;
            // The fallback date and version are used when the bundled INF is absent or has no
            // parsable DriverVer line.
            ReadDriverVer(Path.Combine(
                startupPath,"driver","USB_JTAG_debug_unit.inf"
            ),new DateTime(2021,7,14),new[]{ 6,1,7600,16386 },out esp32Date,out esp32Version);
            needs.Add(new Need {
                Id="esp32",
                Title="ESP32 USB-JTAG (SC01)",
                HardwareIds=new[] { @"USB\VID_303A&PID_1001&MI_02" },
                RequireMinVersion=true,
                MinDate=esp32Date,
                MinVersion=esp32Version
            });
            // No minimum for DFU: any WinUSB binding of the ID is enough.
            needs.Add(new Need {
                Id="stm32-dfu",
                Title="STM32F4 and STM32H7 DFU",
                HardwareIds=new[] { @"USB\VID_0483&PID_DF11" },
                RequireMinVersion=false,
                MinDate=DateTime.MinValue,
                MinVersion=new int[0]
            });
            DateTime stlinkDate;
            int[] stlinkVersion;
            ReadDriverVer(Path.Combine(
                startupPath,"openocd","drivers","ST-Link","stlink_dbg_winusb.inf"
            ),new DateTime(2013,1,21),new[]{ 1,1 },out stlinkDate,out stlinkVersion);
            // All three IDs must be covered, so a single uncovered ST-Link variant reports the
            // whole component as missing.
            needs.Add(new Need {
                Id="stlink",
                Title="STM32F103 ST-Link",
                HardwareIds=new[] {
                    @"USB\VID_0483&PID_3748",
                    @"USB\VID_0483&PID_374A&MI_00",
                    @"USB\VID_0483&PID_374B&MI_00"
                },
                RequireMinVersion=true,
                MinDate=stlinkDate,
                MinVersion=stlinkVersion
            });
            return needs;
        }
        /// <summary>
        /// The outputs start at the fallbacks and are replaced only after a successful parse. Read
        /// errors from ReadInf are not caught here, so they propagate out of FindMissing.
        /// </summary>
        private static void ReadDriverVer(
            string infPath,DateTime fallbackDate,int[] fallbackVersion,
            out DateTime date,out int[] version
        ) {
            date=fallbackDate;
            version=fallbackVersion;
            if(!File.Exists(infPath)) {
                return;
            }
            DateTime parsedDate;
            int[] parsedVersion;
            if(TryReadDriverVer(ReadInf(infPath),out parsedDate,out parsedVersion)) {
                date=parsedDate;
                version=parsedVersion;
            }
        }
        /// <summary>
        /// Returns false at the first uncovered ID. A need with no hardware IDs would count as
        /// covered.
        /// </summary>
        private static bool Covers(Need need,List<PublishedInf> published) {
            foreach(string hardwareId in need.HardwareIds) {
                if(!IdCovered(hardwareId,need,published)) {
                    return false;
                }
            }
            return true;
        }
        private static bool IdCovered(
            string hardwareId,Need need,List<PublishedInf> published
        ) {
            // Only WinUSB INFs that list this exact ID are considered. The first one that meets
            // the minimum settles it.
            foreach(PublishedInf inf in published) {
                if(!inf.WinUsb||!inf.HasId(hardwareId)) {
                    continue;
                }
                if(!need.RequireMinVersion) {
                    return true;
                }
                // An INF whose DriverVer line failed to parse keeps DateTime.MinValue and an empty
                // version, so it fails this comparison against any real minimum.
                if(IsNewEnough(inf.Date,inf.Version,need.MinDate,need.MinVersion)) {
                    return true;
                }
            }
            // No published INF matched; fall back to the registry record of
            // the driver Windows actually loaded.
            return RegistryCovers(hardwareId,need);
        }
        /// <summary>
        /// Both registry checks swallow access and I/O errors and report such failures as not
        /// covered.
        /// </summary>
        private static bool RegistryCovers(string hardwareId,Need need) {
            // Prefer the exact hardware instance Windows enumerated; the device
            // class keys are the fallback.
            if(EnumWinUsbCovers(hardwareId,need)) {
                return true;
            }
            return ClassKeyCovers(hardwareId,need);
        }
        /// <summary>
        /// Strips "USB\" to reach the Enum key. For example, USB\VID_0483&amp;PID_DF11 opens
        /// ...\Enum\USB\VID_0483&amp;PID_DF11, whose subkeys are device instances. An instance
        /// counts only if its Service is WinUSB. The 64-bit registry view is used so that a 32-bit
        /// process still reads the native hive.
        /// </summary>
        private static bool EnumWinUsbCovers(string hardwareId,Need need) {
            if(!hardwareId.StartsWith("USB\\",StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            string instance=hardwareId.Substring(4);
            try {
                using(RegistryKey hive=RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,RegistryView.Registry64
                ))
                using(RegistryKey enumKey=hive.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Enum\\USB\\"+instance
                )) {
                    if(enumKey==null) {
                        return false;
                    }
                    foreach(string serial in enumKey.GetSubKeyNames()) {
                        using(RegistryKey serialKey=enumKey.OpenSubKey(serial)) {
                            if(serialKey==null) {
                                continue;
                            }
                            object service=serialKey.GetValue("Service");
                            if(service==null||!string.Equals(
                                service.ToString(),"WinUSB",
                                StringComparison.OrdinalIgnoreCase
                            )) {
                                continue;
                            }
                            if(!need.RequireMinVersion) {
                                return true;
                            }
                            // Driver holds a path relative to Control\Class, which
                            // ClassInstanceIsNewEnough opens to read the installed date and
                            // version.
                            object driver=serialKey.GetValue("Driver");
                            if(driver!=null&&ClassInstanceIsNewEnough(
                                hive,driver.ToString(),need
                            )) {
                                return true;
                            }
                        }
                    }
                }
            }
            catch(SecurityException) {
            }
            catch(UnauthorizedAccessException) {
            }
            catch(IOException) {
            }
            return false;
        }
        private static bool ClassInstanceIsNewEnough(
            RegistryKey hive,string driverValue,Need need
        ) {
            using(RegistryKey deviceKey=hive.OpenSubKey(
                "SYSTEM\\CurrentControlSet\\Control\\Class\\"+driverValue
            )) {
                if(deviceKey==null) {
                    return false;
                }
                return KeyIsNewEnough(deviceKey,need);
            }
        }
        /// <summary>
        /// Scans each instance subkey of the class for an exact, case-insensitive MatchingDeviceId
        /// match. Subkeys whose names are empty or do not start with a digit are skipped.
        /// </summary>
        private static bool ClassKeyCovers(string hardwareId,Need need) {
            try {
                using(RegistryKey hive=RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,RegistryView.Registry64
                ))
                using(RegistryKey classKey=hive.OpenSubKey(UsbDeviceClass)) {
                    if(classKey==null) {
                        return false;
                    }
                    foreach(string instance in classKey.GetSubKeyNames()) {
                        if(instance.Length==0||!char.IsDigit(instance[0])) {
                            continue;
                        }
                        // The inner catches skip one unreadable instance and let the scan go on to
                        // the rest.
                        try {
                            using(RegistryKey deviceKey=classKey.OpenSubKey(instance)) {
                                if(deviceKey==null) {
                                    continue;
                                }
                                object matching=deviceKey.GetValue("MatchingDeviceId");
                                if(matching==null||!string.Equals(
                                    matching.ToString(),hardwareId,
                                    StringComparison.OrdinalIgnoreCase
                                )) {
                                    continue;
                                }
                                if(!need.RequireMinVersion) {
                                    return true;
                                }
                                if(KeyIsNewEnough(deviceKey,need)) {
                                    return true;
                                }
                            }
                        }
                        catch(UnauthorizedAccessException) {
                        }
                        catch(SecurityException) {
                        }
                    }
                }
            } catch(SecurityException) {
            } catch(UnauthorizedAccessException) {
            } catch(IOException) {
            }
            return false;
        }
        /// <summary>
        /// A missing or unparsable DriverDate fails the check. A missing DriverVersion becomes an
        /// empty array, which compares as all zeros.
        /// </summary>
        private static bool KeyIsNewEnough(RegistryKey key,Need need) {
            object driverDate=key.GetValue("DriverDate");
            object driverVersion=key.GetValue("DriverVersion");
            DateTime date;
            if(!TryParseDate((driverDate==null) ? "":driverDate.ToString(),out date)) {
                return false;
            }
            int[] parsedVersion=ParseVersion((driverVersion==null)?"":driverVersion.ToString());
            return IsNewEnough(date,parsedVersion,need.MinDate,need.MinVersion);
        }
        /// <summary>
        /// Only INFs that mention winusb.inf or libwdi are kept. Per-file I/O and access errors
        /// skip that file instead of aborting the scan.
        /// </summary>
        private static List<PublishedInf> LoadPublishedInfs() {
            List<PublishedInf> result=new List<PublishedInf>();
            string infFolder=Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "INF");
            if(!Directory.Exists(infFolder)) {
                return result;
            }
            foreach(string path in Directory.GetFiles(infFolder,"oem*.inf")) {
                try {
                    FileInfo info=new FileInfo(path);
                    // Skips empty files and files over 2097152 bytes (2 MiB) before reading them
                    // into memory.
                    if(info.Length<=0||info.Length>2097152) {
                        continue;
                    }
                    string text=ReadInf(path);
                    PublishedInf published=new PublishedInf();
                    published.WinUsb=
                        text.IndexOf("winusb.inf",StringComparison.OrdinalIgnoreCase)>=0||
                        text.IndexOf("libwdi",StringComparison.OrdinalIgnoreCase)>=0;
                    DateTime infDate;
                    int[] infVersion;
                    published.HasDriverVer=
                        TryReadDriverVer(text,out infDate,out infVersion);
                    published.Date=infDate;
                    published.Version=infVersion;
                    // Collects every USB\VID_xxxx&PID_xxxx ID in the text, with or without an
                    // &MI_xx suffix, stored uppercase.
                    foreach(Match match in Regex.Matches(
                        text,@"USB\\VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}(?:&MI_[0-9A-Fa-f]{2})?"
                    ))
                    {
                        published.AddId(match.Value.ToUpperInvariant());
                    }
                    // Some INFs give the ID as DeviceID="VID_0483&PID_DF11";
                    // rebuild the USB\ form from it.
                    Match deviceId=Regex.Match(
                        text,
                        @"DeviceID\s*=\s*""(VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}(?:&MI_[0-9A-Fa-f]{2})?)""",
                        RegexOptions.IgnoreCase
                    );
                    if(deviceId.Success) {
                        published.AddId(@"USB\"+deviceId.Groups[1].Value.ToUpperInvariant());
                    }
                    if(published.WinUsb) {
                        result.Add(published);
                    }
                }
                catch(IOException) {
                }
                catch(UnauthorizedAccessException) {
                }
            }
            return result;
        }
        /// <summary>
        /// Picks the encoding from the byte-order mark: FF FE gives UTF-16 little-endian and EF BB
        /// BF gives UTF-8, with the mark skipped. Anything else is decoded with the system default
        /// encoding.
        /// </summary>
        private static string ReadInf(string path) {
            byte[] bytes=File.ReadAllBytes(path);
            if(bytes.Length>=2&&bytes[0]==0xff&&bytes[1]==0xfe) {
                return Encoding.Unicode.GetString(bytes,2,bytes.Length-2);
            }
            if(bytes.Length>=3&&bytes[0]==0xef&&bytes[1]==0xbb&&bytes[2]==0xbf) {
                return Encoding.UTF8.GetString(bytes,3,bytes.Length-3);
            }
            return Encoding.Default.GetString(bytes);
        }
        /// <summary>
        /// For example, "DriverVer = 07/14/2021,6.1.7600.16386" yields July 14, 2021 and
        /// [6,1,7600,16386]. A missing line or a bad date returns false with DateTime.MinValue and
        /// an empty version.
        /// </summary>
        private static bool TryReadDriverVer(string text,out DateTime date,out int[] version) {
            date=DateTime.MinValue;
            version=new int[0];
            Match match=Regex.Match(
                text,@"DriverVer\s*=\s*([0-9]{1,2}/[0-9]{1,2}/[0-9]{4})\s*,\s*([0-9.]+)",
                RegexOptions.IgnoreCase
            );
            // TryParseExact leaves date at DateTime.MinValue on failure, so the documented failure
            // values still hold.
            if(!match.Success||!DateTime.TryParseExact(
                match.Groups[1].Value,new[] { "M/d/yyyy","MM/dd/yyyy" },
                CultureInfo.InvariantCulture,DateTimeStyles.None,out date
            )) {
                return false;
            }
            version=ParseVersion(match.Groups[2].Value);
            return true;
        }
        /// <summary>
        /// Null, empty or whitespace-only input fails and returns false.
        /// </summary>
        private static bool TryParseDate(string text,out DateTime date) {
            text=(text??"").Trim();
            return DateTime.TryParseExact(
                text,
                // US month/day/year order, with slashes or dashes.
                new[] { "M/d/yyyy","MM/dd/yyyy","M-d-yyyy","MM-dd-yyyy" },
                CultureInfo.InvariantCulture,DateTimeStyles.None,out date
            );
        }
        /// <summary>
        /// Empty segments are dropped and non-numeric ones become 0. For example, "1.2..x" gives
        /// [1,2,0], and null or "" gives an empty array.
        /// </summary>
        private static int[] ParseVersion(string text) {
            string[] parts=(text??"").Split(new[] { '.' },StringSplitOptions.RemoveEmptyEntries);
            int[] result=new int[parts.Length];
            for(int index=0;index<parts.Length;index++) {
                int value;
                if(!int.TryParse(
                    parts[index],NumberStyles.Integer,CultureInfo.InvariantCulture,out value
                )) {
                    value=0;
                }
                result[index]=value;
            }
            return result;
        }
        /// <summary>
        /// Compares calendar days only, ignoring time. A later day passes whatever the version, and
        /// an earlier day fails. Versions decide only on the same day. For example, 6.1.7600.16385
        /// against a minimum of 6.1.7600.16386 on the same day fails.
        /// </summary>
        private static bool IsNewEnough(
            DateTime installedDate,int[] installedVersion,DateTime minDate,int[] minVersion
        ) {
            if(installedDate.Date>minDate.Date) {
                return true;
            }
            if(installedDate.Date<minDate.Date) {
                return false;
            }
            return CompareVersion(installedVersion,minVersion)>=0;
        }
        /// <summary>
        /// The shorter array is padded with zeros, so [1,1] equals [1,1,0,0]. A null array counts
        /// as empty.
        /// </summary>
        private static int CompareVersion(int[] left,int[] right) {
            int length=Math.Max(
                (left==null)?0:left.Length,(right==null)?0:right.Length);
            for(int index=0;index<length;index++) {
                int leftValue=(left!=null&&index<left.Length)?left[index]:0;
                int rightValue=(right!=null&&index<right.Length)?right[index]:0;
                if(leftValue!=rightValue) {
                    return leftValue.CompareTo(rightValue);
                }
            }
            return 0;
        }
        /// <summary>
        /// Wraps the path in double quotes so that a path containing spaces stays one argument on
        /// the cmd line.
        /// </summary>
        private static string Quote(string path) {
            return "\""+path+"\"";
        }
    }
}
