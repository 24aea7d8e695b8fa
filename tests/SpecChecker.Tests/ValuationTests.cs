/*
 * Runs ValuationServer on a free loopback port and sends the sample report through
 * SpecCheckApiClient. It then checks the component names posted and the texts that
 * SpecValuationPresenter builds from the answer. The other tests cover the client's errors for a
 * refused key, an empty report and a proxy's HTML page, and how SpecCheckPayloadBuilder names
 * drives. Prices come from the server's catalogue.csv rows, matched by type and by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Fensara.SpecChecker.Models;
using Fensara.SpecChecker.Services;
using Fensara.SpecChecker.Stubs;
using Xunit;

namespace Fensara.SpecChecker.Tests;

/// <summary>
/// "예상 매입가 조회": SpecCheckApiClient posts the report to the valuation stand-in and
/// SpecValuationPresenter turns the answer into card and summary texts, as MainWindow joins them.
/// </summary>
public sealed class ValuationTests
{
    /// <summary>
    /// This is the key the server starts with; WithServer can write a different one into the
    /// client's config to get the 401 answer.
    /// </summary>
    private const string ApiKey = "test-key";

    /// <summary>
    /// A report with the fields HardwareCollector writes: three memory banks, an NVMe SSD and an HDD.
    /// </summary>
    internal static HardwareReport SampleReport() => new()
    {
        Cpu = new HardwareSection("CPU", [new HardwareField("모델", "13th Gen Intel(R) Core(TM) i5-13400 CPU @ 2.50GHz"), new HardwareField("코어", "10")]),
        Motherboard = new HardwareSection("메인보드", [new HardwareField("제조사", "ASUSTeK COMPUTER INC."), new HardwareField("모델", "PRIME B660M-A D4")]),
        Memory = new HardwareSection("메모리",
        [
            new HardwareField("총 용량", "48 GB"),
            new HardwareField("뱅크 1", "16 GB / DDR4 / 3200 MHz / 제조사 SK하이닉스"),
            new HardwareField("뱅크 2", "16 GB / DDR4 / 3200 MHz / 제조사 SK하이닉스"),
            new HardwareField("뱅크 3", "16 GB / DDR4 / 3200 MHz / 제조사 킹스톤"),
        ]),
        Storage = new HardwareSection("저장장치",
        [
            new HardwareField("디스크 1", "SSD / WDC WDS100T3B0C-00SJG0 / 931.5 GB / NVMe 연결 / OK"),
            new HardwareField("디스크 2", "HDD / ST1000DM010-2EP102 / 931.5 GB / SATA 연결 / OK"),
        ]),
        Graphics = new HardwareSection("그래픽카드", [new HardwareField("GPU 1", "NVIDIA GeForce RTX 3060 / 12 GB / 31.0.15.3623 / 2023-06-01")]),
    };

    [Fact]
    public async Task ValueAsync_PricesTheReportAndThePresenterShowsSectionsAndAdjustedTotal()
    {
        HardwareReport report = SampleReport();
        SpecCheckValuationResponse response = await WithServer(client => client.ValueAsync(report));

        // Seven components are expected: the CPU model shortened, one memory entry per bank, the
        // SSD with its retail size of 1000GB, and the GPU; the HDD is not sent.
        Assert.Equal(
            ["Intel Core i5-13400", "PRIME B660M-A D4", "SK하이닉스 DDR4 16GB 3200MHz", "SK하이닉스 DDR4 16GB 3200MHz", "킹스톤 DDR4 16GB 3200MHz", "WDC WDS100T3B0C-00SJG0 1000GB", "NVIDIA GeForce RTX 3060 12GB"],
            response.Matches.Select(match => match.ComponentName));

        // The board is expected to match nothing. Memory is 25,000 × 3 banks = 75,000, and in the
        // storage detail the SSD's name is cut to its first 28 characters plus ..., with a second
        // line counting the HDD left out.
        var prices = SpecValuationPresenter.BuildSectionPrices(response, report);
        Assert.Equal(
            [
                "CPU: 150,000원 | 매칭 1/1",
                "메인보드: 가격조회 실패 | 관리자에게 문의주세요",
                "메모리: 75,000원 | 단가 25,000원 x 3개",
                $"저장장치: 70,000원 | WDC WDS100T3B0C-00SJG0 1000G... 70,000원{Environment.NewLine}HDD 가격 제외 1개",
                "그래픽카드: 180,000원 | 매칭 1/1",
            ],
            prices.OrderBy(item => Array.IndexOf(["CPU", "메인보드", "메모리", "저장장치", "그래픽카드"], item.Key))
                .Select(item => $"{item.Key}: {item.Value.PriceText} | {item.Value.DetailText}"));
        // 150,000 + 75,000 + 70,000 + 180,000 = 475,000, and 5 of the 7 components sent were
        // matched. This line break is a literal \r\n, unlike the storage detail above.
        Assert.Equal("부품별 합산 475,000원\r\n총 예상 매입가 475,000원 · 매칭 5/7", SpecValuationPresenter.BuildSummary(response, report));
    }

    [Fact]
    public async Task ValueAsync_ReportsTheServersErrorAndRefusesAReportWithoutParts()
    {
        // The server answers 401 with a JSON error, and the client is expected to throw with that
        // text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => WithServer(client => client.ValueAsync(SampleReport()), "other-key"));
        Assert.Equal("API 키가 허용되지 않습니다.", refused.Message);

        // The server never produces this message, so the client itself is expected to refuse a
        // report without parts.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(
            () => WithServer(client => client.ValueAsync(new HardwareReport())));
        Assert.Equal("전송할 부품 정보가 없습니다. 먼저 사양을 새로고침해 주세요.", empty.Message);

        // This uses default settings and a handler that never touches the network; the body is
        // HTML rather than JSON, and the expected message holds no markup.
        var gateway = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SpecCheckApiClient(new HttpClient(new GatewayErrorHandler()), new ApiIntegrationSettings()).ValueAsync(SampleReport()));
        Assert.Equal("API 요청 실패: 502 Bad Gateway", gateway.Message);
    }

    [Fact]
    public void Build_SendsEachDriveWithItsModelAndRetailSize()
    {
        var report = new HardwareReport
        {
            Storage = new HardwareSection("저장장치",
            [
                new HardwareField("디스크 1", "SSD / WDC WDS200T2B0A / 1863 GB / SATA 연결 / OK"),
                new HardwareField("디스크 2", "SSD / Samsung SSD 870 EVO 500GB / 465.8 GB / SATA 연결 / OK"),
            ]),
        };

        // Each drive is sent with its retail size, 2000GB for 1863 GB and 500GB for 465.8 GB, even
        // when the model already ends in 500GB.
        Assert.Equal(
            ["WDC WDS200T2B0A 2000GB", "Samsung SSD 870 EVO 500GB 500GB"],
            SpecCheckPayloadBuilder.Build(report).Components.Select(component => component.Name));
    }

    /// <summary>
    /// A proxy in front of the service that answers with its own HTML error page.
    /// </summary>
    private sealed class GatewayErrorHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html><body><h1>502 Bad Gateway</h1></body></html>") });
    }

    /// <summary>
    /// Starts the stand-in on a free loopback port and points a client at it through a config file.
    /// </summary>
    private static async Task<T> WithServer<T>(Func<SpecCheckApiClient, Task<T>> call, string clientKey = ApiKey)
    {
        // Port 0 lets the system pick a free port, and the probe is closed before the server binds
        // that port.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        string configPath = Path.Combine(Path.GetTempPath(), $"api-{Guid.NewGuid():N}.config");
        File.WriteAllLines(configPath, [$"endpoint=http://127.0.0.1:{port}/api/spec-check/valuation", $"apiKey={clientKey}"]);
        try
        {
            using ValuationServer server = ValuationServer.Start($"http://127.0.0.1:{port}/", ApiKey);
            // The legacy path never exists, so only this file configures the client.
            var settings = ApiIntegrationSettings.Load(configPath, configPath + ".legacy");
            // The server is disposed at the end of the try, after the awaited call finishes, so it
            // keeps listening for the whole request.
            return await call(new SpecCheckApiClient(new HttpClient(), settings));
        }
        finally
        {
            File.Delete(configPath);
        }
    }
}
