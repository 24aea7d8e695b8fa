/*
 * Gathers a hardware snapshot of the local Windows machine through WMI queries and turns it into
 * titled sections of name/value text fields. CollectAsync runs every section collector in turn on
 * a pool thread. Each collector is wrapped by SafeSection, so a failing query yields an
 * unavailable section instead of failing the report. Collectors pull rows through the lazy Query
 * iterators, read properties with Text and keep only non-blank values through Add. The public
 * static Describe, Normalize and label helpers hold the string rules that turn raw WMI text into
 * memory and storage lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services
{
    public sealed class HardwareCollector : IHardwareCollector
    {
        /// <summary>
        /// Cancellation is checked once, before any query starts; after that the token is not
        /// observed, so a collection that has begun runs through all sections. A token that is
        /// already cancelled when Task.Run is called gives a cancelled task without running the
        /// work.
        /// </summary>
        public Task<HardwareReport> CollectAsync(CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Sections are evaluated one after another in the order written here. The title
                // passed to SafeSection is used only for the fallback section when that collector
                // throws.
                return new HardwareReport
                {
                    GeneratedAt = DateTimeOffset.Now,
                    Cpu = SafeSection("CPU", CollectCpu),
                    Motherboard = SafeSection("메인보드", CollectMotherboard),
                    Memory = SafeSection("메모리", CollectMemory),
                    Storage = SafeSection("저장장치", CollectStorage),
                    Graphics = SafeSection("그래픽카드", CollectGraphics),
                    Battery = SafeSection("배터리", CollectBattery),
                    OperatingSystem = SafeSection("Windows", CollectOperatingSystem),
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Joins up to four parts with " / " and drops blank ones: capacity in GB, DDR generation,
        /// speed and manufacturer. The manufacturer part is never blank, because
        /// NormalizeMemoryManufacturer returns a placeholder for empty input, so the result is
        /// never empty. Example: "8589934592", "3200", "Samsung", "26", "" gives "8 GB / DDR4 /
        /// 3200 MHz / 제조사 삼성".
        /// </summary>
        public static string DescribeMemoryModule(string capacityText, string speed, string manufacturer, string smbiosMemoryType, string memoryType)
        {
            return string.Join(
                " / ",
                new[]
                {
                    FormatBytes(capacityText),
                    FormatMemoryType(smbiosMemoryType, memoryType),
                    string.IsNullOrWhiteSpace(speed) ? "" : speed + " MHz",
                    "제조사 " + NormalizeMemoryManufacturer(manufacturer),
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// The media type from MSFT_PhysicalDisk, already mapped to HDD/SSD/SCM, takes precedence.
        /// Only when it is blank is a type guessed from the model and the Win32 media text. Parts
        /// that come out blank, such as an unparseable size, are left out of the joined line.
        /// </summary>
        public static string DescribeStorageDrive(string model, string size, string interfaceType, string mediaType, string status, string physicalDiskType, string busType, string pnpDeviceId)
        {
            return string.Join(
                " / ",
                new[]
                {
                    string.IsNullOrWhiteSpace(physicalDiskType) ? InferStorageType(model, mediaType) : physicalDiskType,
                    model,
                    FormatBytes(size),
                    NormalizeStorageConnection(model, interfaceType, busType, pnpDeviceId),
                    status,
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        public static string MemoryBankName(int oneBasedIndex)
        {
            return $"뱅크 {oneBasedIndex}";
        }

        /// <summary>
        /// Returns the total in GB and adds a per-module breakdown only when every reported
        /// capacity is the same. The group chosen is the one with the largest capacity, not the
        /// most frequent one. It counts only when it holds two or more modules and matches the
        /// whole list, so a zero or a mixed capacity drops the suffix. Example: [8 GiB, 8 GiB] with
        /// total 17179869184 gives "16 GB (8 GB x 2개)"; [16 GiB, 8 GiB] gives just "24 GB".
        /// </summary>
        public static string BuildMemoryTotalLabel(ulong totalBytes, IReadOnlyCollection<ulong> moduleCapacities)
        {
            string totalLabel = FormatBytes(totalBytes.ToString(CultureInfo.InvariantCulture));

            IGrouping<ulong, ulong> dominantGroup = moduleCapacities
                .Where(capacity => capacity != 0)
                .GroupBy(capacity => capacity)
                .OrderByDescending(group => group.Key)
                .FirstOrDefault();

            if (dominantGroup == null || dominantGroup.Count() <= 1 || dominantGroup.Count() != moduleCapacities.Count)
            {
                return totalLabel;
            }

            return $"{totalLabel} ({FormatBytes(dominantGroup.Key.ToString(CultureInfo.InvariantCulture))} x {dominantGroup.Count()}개)";
        }

        /// <summary>
        /// Maps a raw manufacturer string to a display name. Names are matched as case-insensitive
        /// substrings, while code strings match only as exact trimmed, upper-cased values, and the
        /// first matching rule wins. Unmatched input comes back trimmed but otherwise unchanged,
        /// and blank input gives the "미확인" placeholder.
        /// </summary>
        public static string NormalizeMemoryManufacturer(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return "미확인";
            }

            string value = manufacturer.Trim();
            string upper = value.ToUpperInvariant();

            if (upper.Contains("SAMSUNG") || upper == "80CE")
            {
                return "삼성";
            }

            if (upper.Contains("HYNIX") || upper == "AD00" || upper == "80AD")
            {
                return "SK하이닉스";
            }

            if (upper.Contains("MICRON") || upper.Contains("CRUCIAL") || upper == "2C00")
            {
                return "마이크론";
            }

            if (upper.Contains("KINGSTON") || upper == "9800")
            {
                return "킹스톤";
            }

            if (upper.Contains("ADATA"))
            {
                return "ADATA";
            }

            if (upper.Contains("G.SKILL") || upper.Contains("GSKILL"))
            {
                return "G.SKILL";
            }

            if (upper.Contains("CORSAIR"))
            {
                return "커세어";
            }

            return value;
        }

        /// <summary>
        /// A recognised busType code decides first. Otherwise substring checks run in order over
        /// the combined upper-cased model, interface, bus and device ID text, and the first hit
        /// wins, so text containing both "SATA" and "USB" reports SATA. Example: an empty busType
        /// with a device ID containing "NVME" gives "NVMe 연결".
        /// </summary>
        public static string NormalizeStorageConnection(string model, string interfaceType, string busType, string pnpDeviceId)
        {
            string value = (model + " " + interfaceType + " " + busType + " " + pnpDeviceId).ToUpperInvariant();

            // busType is compared as raw text from MSFT_PhysicalDisk and wins over the text, so a
            // USB stick named "DataTraveler" is not taken for SATA; an empty or unknown value falls
            // through to the text checks.
            string byBusType = busType switch
            {
                "17" => "NVMe 연결",
                "11" => "SATA 연결",
                "7" => "USB 연결",
                _ => "",
            };

            if (!string.IsNullOrEmpty(byBusType))
            {
                return byBusType;
            }

            // NVMe is tested before the SATA/ATA checks, so NVMe text that also contains "ATA" is
            // still labelled NVMe.
            if (value.Contains("NVME") || value.Contains("NVM EXPRESS"))
            {
                return "NVMe 연결";
            }

            if (value.Contains("SATA") || value.Contains("IDE") || value.Contains("ATA"))
            {
                return "SATA 연결";
            }

            if (value.Contains("USB"))
            {
                return "USB 연결";
            }

            if (value.Contains("SAS"))
            {
                return "SAS 연결";
            }

            return "연결 방식 확인 불가";
        }

        /// <summary>
        /// Runs one collector and turns any exception into an unavailable section with the given
        /// title. This includes WMI errors raised while the collector enumerates Query, so one
        /// broken WMI class does not fail CollectAsync.
        /// </summary>
        private static HardwareSection SafeSection(string title, Func<HardwareSection> collect)
        {
            try
            {
                return collect();
            }
            catch
            {
                return HardwareSection.Unavailable(title, "정보를 읽을 수 없음");
            }
        }

        private static HardwareSection CollectCpu()
        {
            var fields = new List<HardwareField>();

            foreach (ManagementObject item in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
            {
                Add(fields, "모델", Text(item, "Name"));
                Add(fields, "코어", Text(item, "NumberOfCores"));
                Add(fields, "스레드", Text(item, "NumberOfLogicalProcessors"));
                Add(fields, "최대 클럭", FormatMHz(Text(item, "MaxClockSpeed")));
                // Only the first instance is read. Leaving the foreach disposes the Query
                // iterator, which releases its searcher and result collection.
                break;
            }

            return SectionOrUnavailable("CPU", fields);
        }

        private static HardwareSection CollectMotherboard()
        {
            var fields = new List<HardwareField>();

            // Board and BIOS data come from two separate queries into one section. If either query
            // throws, the exception escapes to SafeSection and the whole section becomes
            // unavailable.
            foreach (ManagementObject board in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            {
                Add(fields, "제조사", Text(board, "Manufacturer"));
                Add(fields, "모델", Text(board, "Product"));
                break;
            }

            foreach (ManagementObject bios in Query("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
            {
                Add(fields, "BIOS 버전", Text(bios, "SMBIOSBIOSVersion"));
                Add(fields, "BIOS 날짜", FormatWmiDate(Text(bios, "ReleaseDate")));
                break;
            }

            return SectionOrUnavailable("메인보드", fields);
        }

        /// <summary>
        /// Sums the parseable capacities for the total while listing every module as its own bank
        /// line. A module whose Capacity does not parse still gets a line but is left out of
        /// moduleCapacities and the total.
        /// </summary>
        private static HardwareSection CollectMemory()
        {
            var fields = new List<HardwareField>();
            var moduleCapacities = new List<ulong>();
            ulong totalBytes = 0;
            int moduleIndex = 1;

            foreach (ManagementObject item in Query("SELECT Capacity, Speed, Manufacturer, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory"))
            {
                string capacityText = Text(item, "Capacity");
                if (ulong.TryParse(capacityText, out ulong capacity))
                {
                    totalBytes += capacity;
                    moduleCapacities.Add(capacity);
                }

                string description = DescribeMemoryModule(
                    capacityText,
                    Text(item, "Speed"),
                    Text(item, "Manufacturer"),
                    Text(item, "SMBIOSMemoryType"),
                    Text(item, "MemoryType"));

                // The description always contains the manufacturer part, so Add never skips it and
                // bank numbers stay consecutive.
                Add(fields, MemoryBankName(moduleIndex), description);
                moduleIndex++;
            }

            // The total is inserted at index 0 so it is listed before the bank lines. With no
            // parseable capacity it is omitted.
            if (totalBytes > 0)
            {
                fields.Insert(0, new HardwareField("총 용량", BuildMemoryTotalLabel(totalBytes, moduleCapacities)));
            }

            return SectionOrUnavailable("메모리", fields);
        }

        private static HardwareSection CollectStorage()
        {
            var fields = new List<HardwareField>();
            // Storage-namespace details are read once, before the drive loop. Each Win32_DiskDrive
            // row is then matched to them by model name. A missing match yields
            // PhysicalDiskInfo.Empty, and DescribeStorageDrive falls back to the Win32 text.
            Dictionary<string, PhysicalDiskInfo> physicalDiskInfos = ReadPhysicalDiskInfos();
            int diskIndex = 1;

            foreach (ManagementObject disk in Query("SELECT Model, Size, InterfaceType, MediaType, Status, PNPDeviceID FROM Win32_DiskDrive"))
            {
                string model = Text(disk, "Model");
                PhysicalDiskInfo physicalDiskInfo = FindPhysicalDiskInfo(model, physicalDiskInfos);
                string description = DescribeStorageDrive(
                    model,
                    Text(disk, "Size"),
                    Text(disk, "InterfaceType"),
                    Text(disk, "MediaType"),
                    Text(disk, "Status"),
                    physicalDiskInfo.MediaType,
                    physicalDiskInfo.BusType,
                    Text(disk, "PNPDeviceID"));

                Add(fields, $"디스크 {diskIndex}", description);
                diskIndex++;
            }

            return SectionOrUnavailable("저장장치", fields);
        }

        private static HardwareSection CollectGraphics()
        {
            var fields = new List<HardwareField>();
            int index = 1;

            // Each adapter becomes one line. AdapterRAM goes through FormatBytes, so a zero or
            // missing value is dropped, and the driver date keeps only its year, month and day.
            foreach (ManagementObject item in Query("SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController"))
            {
                string description = string.Join(
                    " / ",
                    new[]
                    {
                        Text(item, "Name"),
                        FormatBytes(Text(item, "AdapterRAM")),
                        Text(item, "DriverVersion"),
                        FormatWmiDate(Text(item, "DriverDate")),
                    }.Where(value => !string.IsNullOrWhiteSpace(value)));

                Add(fields, $"GPU {index}", description);
                index++;
            }

            return SectionOrUnavailable("그래픽카드", fields);
        }

        /// <summary>
        /// Uses its own unavailable message rather than SectionOrUnavailable. The cycle count is
        /// read separately, so the section can hold only a cycle line when Win32_Battery returns
        /// nothing but BatteryCycleCount does.
        /// </summary>
        private static HardwareSection CollectBattery()
        {
            var fields = new List<HardwareField>();

            foreach (ManagementObject battery in Query("SELECT Name, EstimatedChargeRemaining, BatteryStatus, DesignCapacity, FullChargeCapacity FROM Win32_Battery"))
            {
                Add(fields, "장치", Text(battery, "Name"));
                Add(fields, "충전량", FormatPercent(Text(battery, "EstimatedChargeRemaining")));
                Add(fields, "상태 코드", Text(battery, "BatteryStatus"));
                Add(fields, "설계 용량", FormatMilliwattHours(Text(battery, "DesignCapacity")));
                Add(fields, "완충 용량", FormatMilliwattHours(Text(battery, "FullChargeCapacity")));
                break;
            }

            // TryReadBatteryCycleCount catches its own failures, so a missing root\wmi class
            // leaves the other battery fields intact.
            string cycleCount = TryReadBatteryCycleCount();
            if (!string.IsNullOrWhiteSpace(cycleCount))
            {
                Add(fields, "사이클", cycleCount + "회");
            }

            return fields.Count == 0
                ? HardwareSection.Unavailable("배터리", "노트북 배터리 정보 없음 또는 지원 안 됨")
                : new HardwareSection("배터리", fields);
        }

        private static HardwareSection CollectOperatingSystem()
        {
            var fields = new List<HardwareField>();

            foreach (ManagementObject os in Query("SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem"))
            {
                Add(fields, "제품", Text(os, "Caption"));
                Add(fields, "버전", Text(os, "Version"));
                Add(fields, "빌드", Text(os, "BuildNumber"));
                Add(fields, "아키텍처", Text(os, "OSArchitecture"));
                break;
            }

            return SectionOrUnavailable("Windows", fields);
        }

        /// <summary>
        /// Runs the WQL query lazily: nothing executes until the first MoveNext, so query errors
        /// surface inside the caller's foreach. The using declarations dispose the searcher and
        /// collection when enumeration ends or the caller breaks out. The yielded objects
        /// themselves are not disposed here.
        /// </summary>
        private static IEnumerable<ManagementBaseObject> Query(string query)
        {
            using var searcher = new ManagementObjectSearcher(query);
            using ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject item in results)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Same as Query(string), but runs against the given WMI namespace instead of the default
        /// one.
        /// </summary>
        private static IEnumerable<ManagementBaseObject> Query(string scope, string query)
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject item in results)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from FriendlyName to the mapped media type and the raw bus
        /// type. Rows with a blank name are skipped, and a repeated name keeps the last row. If the
        /// namespace or class is missing, or enumeration fails part way, the rows read so far are
        /// returned instead of an exception.
        /// </summary>
        private static Dictionary<string, PhysicalDiskInfo> ReadPhysicalDiskInfos()
        {
            var infos = new Dictionary<string, PhysicalDiskInfo>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (ManagementObject disk in Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, MediaType, BusType FROM MSFT_PhysicalDisk"))
                {
                    string friendlyName = Text(disk, "FriendlyName");
                    string mediaType = Text(disk, "MediaType");
                    string busType = Text(disk, "BusType");

                    if (!string.IsNullOrWhiteSpace(friendlyName))
                    {
                        infos[friendlyName] = new PhysicalDiskInfo(FormatPhysicalDiskMediaType(mediaType), busType);
                    }
                }
            }
            catch
            {
                return infos;
            }

            return infos;
        }

        /// <summary>
        /// Scans entries in dictionary order and returns the first whose key contains the model or
        /// is contained in it, ignoring case. The blank-model guard is needed because an empty
        /// string is found at index 0 of every key and would match the first entry.
        /// </summary>
        private static PhysicalDiskInfo FindPhysicalDiskInfo(string model, IReadOnlyDictionary<string, PhysicalDiskInfo> physicalDiskInfos)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return PhysicalDiskInfo.Empty;
            }

            foreach (KeyValuePair<string, PhysicalDiskInfo> item in physicalDiskInfos)
            {
                if (model.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.Key.IndexOf(model, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return item.Value;
                }
            }

            return PhysicalDiskInfo.Empty;
        }

        /// <summary>
        /// Returns the first instance's CycleCount as text. It returns an empty string when there
        /// is no instance, when the class cannot be queried, or when the value is null.
        /// </summary>
        private static string TryReadBatteryCycleCount()
        {
            try
            {
                foreach (ManagementObject item in Query(@"root\wmi", "SELECT CycleCount FROM BatteryCycleCount"))
                {
                    return Text(item, "CycleCount");
                }
            }
            catch
            {
                return "";
            }

            return "";
        }

        private static HardwareSection SectionOrUnavailable(string title, IReadOnlyList<HardwareField> fields)
        {
            return fields.Count == 0
                ? HardwareSection.Unavailable(title, "정보 없음")
                : new HardwareSection(title, fields);
        }

        /// <summary>
        /// Blank values are skipped and kept values are trimmed. A section therefore lists only
        /// fields that have data, and a collector that finds nothing ends up unavailable.
        /// </summary>
        private static void Add(ICollection<HardwareField> fields, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                fields.Add(new HardwareField(name, value.Trim()));
            }
        }

        /// <summary>
        /// Never throws and never returns null. A null property value, or any exception from the
        /// lookup such as a property the object does not carry, becomes an empty string.
        /// </summary>
        private static string Text(ManagementBaseObject item, string propertyName)
        {
            try
            {
                return item[propertyName]?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Keyword guess used only when MSFT_PhysicalDisk gave no media type. SSD/NVMe are checked
        /// first, so text naming both kinds reports SSD. No hit returns empty, which drops the type
        /// part.
        /// </summary>
        private static string InferStorageType(string model, string mediaType)
        {
            string value = (model + " " + mediaType).ToUpperInvariant();

            if (value.Contains("SSD") || value.Contains("NVME"))
            {
                return "SSD";
            }

            if (value.Contains("HDD") || value.Contains("HARD DISK"))
            {
                return "HDD";
            }

            return "";
        }

        /// <summary>
        /// Any value outside these codes, including blank, returns empty, so DescribeStorageDrive
        /// falls back to InferStorageType.
        /// </summary>
        private static string FormatPhysicalDiskMediaType(string value)
        {
            return value switch
            {
                "3" => "HDD",
                "4" => "SSD",
                "5" => "SCM",
                _ => "",
            };
        }

        /// <summary>
        /// Prefers the SMBIOS code and uses MemoryType only when that code is blank. A non-blank
        /// SMBIOS code outside the table gives empty even if MemoryType would match. Example:
        /// SMBIOS "" and MemoryType "24" gives "DDR3".
        /// </summary>
        private static string FormatMemoryType(string smbiosMemoryType, string memoryType)
        {
            string typeCode = string.IsNullOrWhiteSpace(smbiosMemoryType) ? memoryType : smbiosMemoryType;

            return typeCode switch
            {
                "20" => "DDR",
                "21" => "DDR2",
                "24" => "DDR3",
                "26" => "DDR4",
                "34" => "DDR5",
                _ => "",
            };
        }

        /// <summary>
        /// Holds the two MSFT_PhysicalDisk values matched to a Win32 drive. Empty is a shared blank
        /// instance returned instead of null when nothing matches.
        /// </summary>
        private sealed class PhysicalDiskInfo
        {
            public static PhysicalDiskInfo Empty { get; } = new PhysicalDiskInfo("", "");

            public PhysicalDiskInfo(string mediaType, string busType)
            {
                MediaType = mediaType;
                BusType = busType;
            }

            public string MediaType { get; }

            public string BusType { get; }
        }

        /// <summary>
        /// Converts a byte count to binary gigabytes with at most one decimal, rounded and
        /// formatted in the current culture. Unparseable or zero input yields an empty string, so
        /// callers drop the part. Example: 1610612736 prints "1.5 GB", and 4293918720 (about 3.999)
        /// prints "4 GB".
        /// </summary>
        private static string FormatBytes(string value)
        {
            if (!ulong.TryParse(value, out ulong bytes) || bytes == 0)
            {
                return "";
            }

            const double divisor = 1024d * 1024d * 1024d;
            double gigabytes = bytes / divisor;
            return $"{gigabytes:0.#} GB";
        }

        /// <summary>
        /// These unit helpers append a suffix to any non-blank text without parsing it, so a
        /// non-numeric value still gets its suffix.
        /// </summary>
        private static string FormatMHz(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value + " MHz";
        }

        private static string FormatPercent(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value + "%";
        }

        private static string FormatMilliwattHours(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value + " mWh";
        }

        /// <summary>
        /// Reads only the first eight characters as year, month and day, the leading part of WMI
        /// datetime text, and rewrites them with dashes. Shorter or invalid text yields empty, so
        /// that date is dropped.
        /// </summary>
        private static string FormatWmiDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 8)
            {
                return "";
            }

            if (DateTime.TryParseExact(
                value.Substring(0, 8),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsed))
            {
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return "";
        }
    }
}
