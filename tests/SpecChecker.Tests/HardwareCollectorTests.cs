/*
 * Feeds HardwareCollector a WMI instances file through the WMI_INSTANCES_FILE variable, which the
 * System.Management stub reads, and checks every label and value of the seven sections and of the
 * summary line. It then collects again with the variable cleared to check the fallback. The
 * theories and the last fact call the collector's static helpers directly, pinning how storage
 * connections, memory makers and the memory total label are chosen. The variable is process-wide,
 * so the first test clears it in a finally block before its second collection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fensara.SpecChecker.Models;
using Fensara.SpecChecker.Services;
using Xunit;

namespace Fensara.SpecChecker.Tests;

/// <summary>
/// "PC 사양 확인": HardwareCollector reads the WMI stand-in's instances file into the seven sections.
/// </summary>
public sealed class HardwareCollectorTests
{
    /// <summary>
    /// Two identical Win32_PhysicalMemory blocks become two banks, and only the first drive has an
    /// MSFT_PhysicalDisk block, whose FriendlyName equals that drive's Model. The expected output
    /// calls the first drive SSD over NVMe and the second HDD over SATA. There is no battery class,
    /// so the battery section is expected to say it has no data. The raw literal drops the closing
    /// quotes' indentation, and the stub trims each line anyway.
    /// </summary>
    private const string Instances = """
        [Win32_Processor]
        Name=13th Gen Intel(R) Core(TM) i5-13400 CPU @ 2.50GHz
        NumberOfCores=10
        NumberOfLogicalProcessors=16
        MaxClockSpeed=2500

        [Win32_BaseBoard]
        Manufacturer=ASUSTeK COMPUTER INC.
        Product=PRIME B660M-A D4

        [Win32_BIOS]
        SMBIOSBIOSVersion=1620
        ReleaseDate=20230115000000.000000+000

        [Win32_PhysicalMemory]
        Capacity=17179869184
        Speed=3200
        Manufacturer=80AD
        SMBIOSMemoryType=26
        MemoryType=0

        [Win32_PhysicalMemory]
        Capacity=17179869184
        Speed=3200
        Manufacturer=80AD
        SMBIOSMemoryType=26
        MemoryType=0

        [Win32_DiskDrive]
        Model=Samsung SSD 980 PRO 1TB
        Size=1000202273280
        InterfaceType=SCSI
        MediaType=Fixed hard disk media
        Status=OK
        PNPDeviceID=SCSI\DISK&VEN_NVME&PROD_SAMSUNG_SSD_980

        [Win32_DiskDrive]
        Model=ST1000DM010-2EP102
        Size=1000202273280
        InterfaceType=IDE
        MediaType=Fixed hard disk media
        Status=OK
        PNPDeviceID=SCSI\DISK&VEN_&PROD_ST1000DM010-2EP1

        [MSFT_PhysicalDisk]
        FriendlyName=Samsung SSD 980 PRO 1TB
        MediaType=4
        BusType=17

        [Win32_VideoController]
        Name=NVIDIA GeForce RTX 3060
        AdapterRAM=4293918720
        DriverVersion=31.0.15.3623
        DriverDate=20230601000000.000000-000

        [Win32_OperatingSystem]
        Caption=Microsoft Windows 11 Pro
        Version=10.0.22631
        BuildNumber=22631
        OSArchitecture=64비트
        """;

    [Fact]
    public async Task CollectAsync_ReadsEverySectionFromWmiAndWithoutWmiMarksThemUnreadable()
    {
        // Expected strings such as 931.5 GB use a decimal point, so the culture is fixed before
        // any number is formatted.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // A GUID in the name keeps concurrent runs from sharing one file.
        string path = Path.Combine(Path.GetTempPath(), $"wmi-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, Instances);
        HardwareReport report;
        try
        {
            // The variable is set inside the try so that the finally clears it even if collection
            // throws; the second collection below depends on it being gone.
            Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", path);
            report = await new HardwareCollector().CollectAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", null);
            File.Delete(path);
        }

        Assert.Equal(["CPU", "메인보드", "메모리", "저장장치", "그래픽카드", "배터리", "Windows"], report.Sections.Select(section => section.Title));
        Assert.Equal(["모델", "코어", "스레드", "최대 클럭"], report.Cpu.Fields.Select(field => field.Name));
        // The fourth CPU field is the clock: MaxClockSpeed 2500 becomes 2500 MHz.
        Assert.Equal("2500 MHz", report.Cpu.Fields[3].Value);
        // ReleaseDate arrives as a WMI datetime, 20230115000000.000000+000, and is expected as its
        // date alone, 2023-01-15.
        Assert.Equal(["ASUSTeK COMPUTER INC.", "PRIME B660M-A D4", "1620", "2023-01-15"], report.Motherboard.Fields.Select(field => field.Value));
        // Each Capacity of 17179869184 bytes is 16 × 1024³, so two equal modules give 32 GB with
        // the x 2개 breakdown; banks are numbered from 1, and the code 80AD is expected as a maker
        // name.
        Assert.Equal(
            ["총 용량: 32 GB (16 GB x 2개)", "뱅크 1: 16 GB / DDR4 / 3200 MHz / 제조사 SK하이닉스", "뱅크 2: 16 GB / DDR4 / 3200 MHz / 제조사 SK하이닉스"],
            report.Memory.Fields.Select(field => $"{field.Name}: {field.Value}"));
        // Both drives report 1000202273280 bytes, which is 931.51 when divided by 1024³, so each
        // shows 931.5 GB.
        Assert.Equal(
            ["디스크 1: SSD / Samsung SSD 980 PRO 1TB / 931.5 GB / NVMe 연결 / OK", "디스크 2: HDD / ST1000DM010-2EP102 / 931.5 GB / SATA 연결 / OK"],
            report.Storage.Fields.Select(field => $"{field.Name}: {field.Value}"));
        // There is exactly one GPU field. AdapterRAM 4293918720 is 1 MiB short of 4 × 1024³ yet is
        // expected as 4 GB, and DriverDate is cut to its date.
        Assert.Equal("NVIDIA GeForce RTX 3060 / 4 GB / 31.0.15.3623 / 2023-06-01", Assert.Single(report.Graphics.Fields).Value);
        Assert.Equal("노트북 배터리 정보 없음 또는 지원 안 됨", Assert.Single(report.Battery.Fields).Value);
        Assert.Equal(["Microsoft Windows 11 Pro", "10.0.22631", "22631", "64비트"], report.OperatingSystem.Fields.Select(field => field.Value));
        // The summary joins the CPU model, memory total, a storage line, the GPU and the OS
        // caption with a bar that has two spaces on each side; the storage part carries only the
        // first disk.
        Assert.Equal(
            "CPU 13th Gen Intel(R) Core(TM) i5-13400 CPU @ 2.50GHz  |  RAM 32 GB (16 GB x 2개)  |  "
            + "저장장치 SSD / Samsung SSD 980 PRO 1TB / 931.5 GB / NVMe 연결 / OK  |  "
            + "GPU NVIDIA GeForce RTX 3060 / 4 GB / 31.0.15.3623 / 2023-06-01  |  OS Microsoft Windows 11 Pro",
            ReportSummaryBuilder.Build(report));

        // With the variable cleared, the stub's Get throws PlatformNotSupportedException, and each
        // of the seven sections is expected to hold one 상태 field saying it could not be read.
        HardwareReport withoutWmi = await new HardwareCollector().CollectAsync();
        Assert.All(withoutWmi.Sections, section => Assert.Equal("상태: 정보를 읽을 수 없음", $"{section.Fields.Single().Name}: {section.Fields.Single().Value}"));
    }

    /// <summary>
    /// A bus code outweighs the text: 11 gives SATA though the PNP id has VEN_NVME, 7 gives USB and
    /// 14 gives 연결 방식 확인 불가. Without a code, VEN_NVME under SCSI gives NVMe, IDE gives SATA and a
    /// USB interface gives USB.
    /// </summary>
    [Theory]
    [InlineData("Samsung SSD 870 EVO 500GB", "SCSI", "11", "SCSI\\DISK&VEN_NVME&PROD_X", "SATA 연결")]
    [InlineData("Kingston DataTraveler 3.0 USB Device", "USB", "7", "USBSTOR\\DISK&VEN_KINGSTON&PROD_DATATRAVELER_3.0", "USB 연결")]
    [InlineData("Samsung SSD 980 PRO 1TB", "SCSI", "", "SCSI\\DISK&VEN_NVME&PROD_SAMSUNG_SSD_980", "NVMe 연결")]
    [InlineData("ST1000DM010-2EP102", "IDE", "", "SCSI\\DISK&VEN_&PROD_ST1000DM010-2EP1", "SATA 연결")]
    [InlineData("Generic Flash Disk USB Device", "USB", "", "USBSTOR\\DISK&VEN_GENERIC", "USB 연결")]
    [InlineData("Msft Virtual Disk", "SCSI", "14", "SCSI\\DISK&VEN_MSFT&PROD_VIRTUAL_DISK", "연결 방식 확인 불가")]
    public void NormalizeStorageConnection_PrefersBusCodesOverTextAndNvmeOverSata(string model, string interfaceType, string busType, string pnpDeviceId, string expected)
    {
        Assert.Equal(expected, HardwareCollector.NormalizeStorageConnection(model, interfaceType, busType, pnpDeviceId));
    }

    /// <summary>
    /// The padded lowercase code shows that input is trimmed and matched without regard to case.
    /// 80AD0000 comes back unchanged, so a code must match whole, while a name is found inside a
    /// longer string; empty input gives 미확인.
    /// </summary>
    [Theory]
    [InlineData(" 80ce ", "삼성")]
    [InlineData("80AD", "SK하이닉스")]
    [InlineData("2C00", "마이크론")]
    [InlineData("9800", "킹스톤")]
    [InlineData("80AD0000", "80AD0000")]
    [InlineData("Crucial Technology", "마이크론")]
    [InlineData("", "미확인")]
    public void NormalizeMemoryManufacturer_MatchesCodesExactlyAndNamesAsSubstrings(string manufacturer, string expected)
    {
        Assert.Equal(expected, HardwareCollector.NormalizeMemoryManufacturer(manufacturer));
    }

    /// <summary>
    /// 17179869184 is 16 × 1024³ and 8589934592 is 8 × 1024³. Mixed sizes, one module, or a list
    /// holding a zero entry give only the total, while three equal 16 GB modules add (16 GB x 3개).
    /// </summary>
    [Fact]
    public void BuildMemoryTotalLabel_ShowsTheBreakdownOnlyForTwoOrMoreEqualModules()
    {
        const ulong sixteen = 17179869184;
        const ulong eight = 8589934592;
        Assert.Equal("24 GB", HardwareCollector.BuildMemoryTotalLabel(sixteen + eight, [sixteen, eight]));
        Assert.Equal("16 GB", HardwareCollector.BuildMemoryTotalLabel(sixteen, [sixteen]));
        Assert.Equal("16 GB", HardwareCollector.BuildMemoryTotalLabel(sixteen, [sixteen, 0]));
        Assert.Equal("48 GB (16 GB x 3개)", HardwareCollector.BuildMemoryTotalLabel(3 * sixteen, [sixteen, sixteen, sixteen]));
    }
}
