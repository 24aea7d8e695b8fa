/*
 * Checks two texts the program hands outward: ReportFormatter.Format's clipboard text for a report
 * with only the CPU filled, and the buyback address that SpecCheckWebsiteLinkBuilder builds from
 * settings, the shared sample report and an optional valuation. The Query helper decodes one
 * parameter so assertions compare plain text.
 */
using System;
using System.Linq;
using System.Net;
using Fensara.SpecChecker.Models;
using Fensara.SpecChecker.Services;
using Xunit;

namespace Fensara.SpecChecker.Tests;

/// <summary>
/// "결과 복사" and "홈페이지 매입 신청": the clipboard text and the buyback page's address.
/// </summary>
public sealed class ReportTests
{
    [Fact]
    public void Format_WritesTheHeaderAndEverySectionWithoutATrailingBlankLine()
    {
        // Only CPU is set; every other section keeps its default and is expected as one 상태: 정보 없음
        // line. GeneratedAt is expected in its own +09:00 offset.
        var report = new HardwareReport
        {
            GeneratedAt = new DateTimeOffset(2026, 12, 13, 9, 30, 0, TimeSpan.FromHours(9)),
            Cpu = new HardwareSection("CPU", [new HardwareField("모델", "Intel Core i5-13400"), new HardwareField("코어", "10")]),
        };

        string[] expected =
        [
            "예시컴퓨터 PC 사양 확인",
            "홈페이지: https://pcstore.example",
            "생성일시: 2026-12-13 09:30:00 +09:00",
            "",
            "[CPU]",
            "모델: Intel Core i5-13400",
            "코어: 10",
            "",
            "[메인보드]", "상태: 정보 없음", "",
            "[메모리]", "상태: 정보 없음", "",
            "[저장장치]", "상태: 정보 없음", "",
            "[그래픽카드]", "상태: 정보 없음", "",
            "[배터리]", "상태: 정보 없음", "",
            "[Windows]", "상태: 정보 없음",
        ];
        // Lines are joined with Environment.NewLine, and no blank line follows the last section.
        Assert.Equal(string.Join(Environment.NewLine, expected), ReportFormatter.Format(report));
    }

    [Fact]
    public void BuildBuybackUrl_CarriesTheSpecsAndTheAdjustedTotal()
    {
        HardwareReport report = ValuationTests.SampleReport();
        // The server's total is 450000, but the address is expected to carry 475000: 400000 for
        // the CPU plus the 25000 memory unit price times three, the sample report's bank count,
        // although the fourth memory match has no price or item.
        var valuation = new SpecCheckValuationResponse
        {
            TotalEstimatedPrice = 450000,
            Matches =
            [
                new SpecCheckMatch { ComponentType = "cpu", EstimatedPrice = 400000, MatchedItem = new SpecCheckMatchedItem() },
                new SpecCheckMatch { ComponentType = "memory", EstimatedPrice = 25000, MatchedItem = new SpecCheckMatchedItem() },
                new SpecCheckMatch { ComponentType = "memory", EstimatedPrice = 25000, MatchedItem = new SpecCheckMatchedItem() },
                new SpecCheckMatch { ComponentType = "memory" },
            ],
        };
        var settings = new ApiIntegrationSettings { HomepageUrl = "https://shop.example/buyback?ref=pc" };

        string url = SpecCheckWebsiteLinkBuilder.BuildBuybackUrl(settings, report, valuation);

        // The settings' own ref=pc query is kept, and the new parameters follow it after &.
        Assert.StartsWith("https://shop.example/buyback?ref=pc&source=spec-checker&itemName=", url);
        Assert.Equal("475000", Query(url, "estimatedPrice"));
        Assert.Equal(
            string.Join(Environment.NewLine,
                "사양확인프로그램 조회 결과",
                "CPU: 13th Gen Intel(R) Core(TM) i5-13400 CPU @ 2.50GHz",
                "메인보드: PRIME B660M-A D4",
                "메모리: 48 GB",
                "저장장치: SSD / WDC WDS100T3B0C-00SJG0 / 931.5 GB / NVMe 연결 / OK / HDD / ST1000DM010-2EP102 / 931.5 GB / SATA 연결 / OK",
                "그래픽카드: NVIDIA GeForce RTX 3060 / 12 GB / 31.0.15.3623 / 2023-06-01"),
            Query(url, "memo"));

        // Default settings give the buyback page the assertion names, and with no valuation no
        // estimatedPrice parameter is sent.
        string withoutValuation = SpecCheckWebsiteLinkBuilder.BuildBuybackUrl(new ApiIntegrationSettings(), report, null);
        Assert.StartsWith("https://shop.example/buyback?source=spec-checker&", withoutValuation);
        Assert.Null(Query(withoutValuation, "estimatedPrice"));
    }

    /// <summary>
    /// Returns null when the parameter is absent; SingleOrDefault throws if it appears twice, so
    /// each lookup also checks that it was sent once.
    /// </summary>
    private static string? Query(string url, string name)
    {
        return new Uri(url).Query.TrimStart('?').Split('&')
            .Select(pair => pair.Split('='))
            .Where(pair => pair[0] == name)
            .Select(pair => WebUtility.UrlDecode(pair[1]))
            .SingleOrDefault();
    }
}
