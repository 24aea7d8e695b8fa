/*
 * Turns a valuation response into display text: per-section price results keyed by section title,
 * and a two-line summary. Matches are grouped by component type into the five priced sections.
 * When a report is supplied, memory is repriced from the count of installed modules and storage
 * notes excluded HDDs. CalculateAdjustedTotal swaps the server's memory sum for that repriced
 * figure, so the summary agrees with the memory section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services;

public static class SpecValuationPresenter
{
    private static readonly Dictionary<string, string> SectionByComponentType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cpu"] = "CPU",
        ["motherboard"] = "메인보드",
        ["memory"] = "메모리",
        ["storage"] = "저장장치",
        ["gpu"] = "그래픽카드"
    };

    public static IReadOnlyDictionary<string, SectionPriceResult> BuildSectionPrices(
        SpecCheckValuationResponse response,
        HardwareReport? report = null)
    {
        var result = new Dictionary<string, SectionPriceResult>();

        // Unmapped types share the empty key and are skipped below, so their prices appear in no
        // section.
        var groups = response.Matches.GroupBy(match => SectionByComponentType.TryGetValue(match.ComponentType, out var sectionName) ? sectionName : "");
        foreach (var group in groups)
        {
            if (string.IsNullOrWhiteSpace(group.Key))
                continue;

            var allMatches = group.ToArray();
            var matched = allMatches.Where(match => match.MatchedItem != null).ToArray();
            var sectionPrice = BuildAdjustedSectionPrice(group.Key, matched, report);
            // If no match in the group has a MatchedItem, the failure pair is shown; otherwise the
            // memory per-unit detail wins over the generic detail.
            result[group.Key] = matched.Length == 0
                ? new SectionPriceResult("가격조회 실패", "관리자에게 문의주세요")
                : new SectionPriceResult(FormatCurrency(sectionPrice.Total), sectionPrice.DetailText ?? BuildDetailText(group.Key, matched, allMatches, report));
        }

        // With no storage matches but HDD fields in the report, storage still shows 0원 with the
        // count, e.g. two HDD fields give "HDD 가격 제외 2개".
        if (report != null && !result.ContainsKey("저장장치") && CountExcludedHdd(report.Storage) > 0)
        {
            result["저장장치"] = new SectionPriceResult("0원", $"HDD 가격 제외 {CountExcludedHdd(report.Storage)}개");
        }

        return result;
    }

    public static string BuildSummary(SpecCheckValuationResponse response, HardwareReport? report = null)
    {
        var matched = response.Matches.Count(match => match.MatchedItem != null);
        var total = CalculateAdjustedTotal(response, report);
        // Both price slots use argument 0, so the adjusted total appears twice; e.g. 350000 with 3
        // of 4 matched gives "350,000원" in both and "매칭 3/4".
        return string.Format(CultureInfo.GetCultureInfo("ko-KR"), "부품별 합산 {0:N0}원\r\n총 예상 매입가 {0:N0}원 · 매칭 {1}/{2}", total, matched, response.Matches.Count);
    }

    public static int CalculateAdjustedTotal(SpecCheckValuationResponse response, HardwareReport? report = null)
    {
        if (report == null)
            return response.TotalEstimatedPrice;

        var memoryMatches = response.Matches
            .Where(match => match.ComponentType.Equals("memory", StringComparison.OrdinalIgnoreCase) && match.MatchedItem != null)
            .ToArray();
        var serverMemoryTotal = memoryMatches.Sum(match => match.EstimatedPrice);
        var clientMemoryTotal = BuildAdjustedSectionPrice("메모리", memoryMatches, report).Total;
        // Example: server total 500000 includes two memory matches at 40000; with four installed
        // modules memory becomes 160000, giving 500000 - 80000 + 160000 = 580000.
        return response.TotalEstimatedPrice - serverMemoryTotal + clientMemoryTotal;
    }

    private static (int Total, string? DetailText) BuildAdjustedSectionPrice(
        string sectionName,
        IReadOnlyList<SpecCheckMatch> matched,
        HardwareReport? report)
    {
        var total = matched.Sum(match => match.EstimatedPrice);
        if (sectionName != "메모리" || report == null || matched.Count == 0)
            return (total, null);

        var installedModuleCount = CountInstalledMemoryModules(report.Memory);
        // When there are no more modules than matches, the plain sum stands and the null detail
        // lets the caller build its own text.
        if (installedModuleCount <= matched.Count)
            return (total, null);

        // Midpoint values round away from zero, so an average of 45000.5 becomes 45001 before it
        // is multiplied by the module count.
        var averageUnitPrice = (int)Math.Round(matched.Average(match => match.EstimatedPrice), MidpointRounding.AwayFromZero);
        return (averageUnitPrice * installedModuleCount, $"단가 {FormatCurrency(averageUnitPrice)} x {installedModuleCount}개");
    }

    private static string BuildDetailText(
        string sectionName,
        IReadOnlyList<SpecCheckMatch> matched,
        IReadOnlyList<SpecCheckMatch> allMatches,
        HardwareReport? report)
    {
        // Sections other than storage show a ratio such as "매칭 2/3" of matched entries to all
        // entries in the group.
        if (sectionName != "저장장치")
            return $"매칭 {matched.Count}/{allMatches.Count}";

        var lines = matched
            .Select(match => $"{TrimStorageName(match.ComponentName)} {FormatCurrency(match.EstimatedPrice)}")
            .ToList();

        var excludedHdd = report == null ? 0 : CountExcludedHdd(report.Storage);
        if (excludedHdd > 0)
        {
            lines.Add($"HDD 가격 제외 {excludedHdd}개");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static int CountExcludedHdd(HardwareSection storage)
    {
        return storage.Fields.Count(field => field.Value.IndexOf("HDD", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static int CountInstalledMemoryModules(HardwareSection memory)
    {
        // Counts memory fields other than "총 용량", skipping blank values and values containing "정보
        // 없음", so the placeholder section counts zero.
        return memory.Fields
            .Where(field => !field.Name.Equals("총 용량", StringComparison.OrdinalIgnoreCase))
            .Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .Where(field => field.Value.IndexOf("정보 없음", StringComparison.Ordinal) < 0)
            .ToArray()
            .Length;
    }

    private static string TrimStorageName(string value)
    {
        var trimmed = value.Trim();
        // Names over 28 characters keep the first 28, trimmed of trailing spaces, plus "...".
        return trimmed.Length <= 28 ? trimmed : trimmed.Substring(0, 28).TrimEnd() + "...";
    }

    private static string FormatCurrency(int value)
    {
        return string.Format(CultureInfo.GetCultureInfo("ko-KR"), "{0:N0}원", value);
    }
}
