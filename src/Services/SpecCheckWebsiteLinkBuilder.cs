/*
 * Builds the buyback page link that carries a hardware summary and an estimated price as query
 * parameters. It starts from the configured homepage or a built-in default, joins with "&" when
 * that URL already has a query and "?" otherwise, and URL-encodes each pair.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services;

public static class SpecCheckWebsiteLinkBuilder
{
    public static string BuildBuybackUrl(ApiIntegrationSettings settings, HardwareReport report, SpecCheckValuationResponse? valuation)
    {
        var baseUrl = string.IsNullOrWhiteSpace(settings.HomepageUrl) ? "https://fensara.com/buyback" : settings.HomepageUrl;
        var separator = baseUrl.Contains("?") ? "&" : "?";
        var summary = BuildSpecSummary(report);
        // With no valuation, or an adjusted total of zero or less, the price is blank and its pair
        // is left out of the query.
        var total = valuation == null ? 0 : SpecValuationPresenter.CalculateAdjustedTotal(valuation, report);
        var price = total > 0 ? total.ToString(CultureInfo.InvariantCulture) : "";
        var query = string.Join("&", new[]
        {
            Pair("source", "spec-checker"),
            Pair("itemName", "PC사양조회 및 매입가조회"),
            Pair("estimatedPrice", price),
            Pair("memo", summary)
        }.Where(item => !string.IsNullOrWhiteSpace(item)));
        return baseUrl + separator + query;
    }

    /// <summary>
    /// The lines are joined with Environment.NewLine and sent as a single encoded memo value.
    /// </summary>
    private static string BuildSpecSummary(HardwareReport report)
    {
        return string.Join(
            Environment.NewLine,
            new[]
            {
                "사양확인프로그램 조회 결과",
                "CPU: " + FirstValue(report.Cpu),
                "메인보드: " + FirstValue(report.Motherboard, "모델"),
                "메모리: " + FirstValue(report.Memory, "총 용량"),
                "저장장치: " + JoinValues(report.Storage),
                "그래픽카드: " + JoinValues(report.Graphics)
            });
    }

    /// <summary>
    /// A preferred name that matches no field falls back to the section's first field, and an empty
    /// section gives "정보 없음".
    /// </summary>
    private static string FirstValue(HardwareSection section, string? preferredFieldName = null)
    {
        var field = preferredFieldName == null
            ? section.Fields.FirstOrDefault()
            : section.Fields.FirstOrDefault(item => item.Name == preferredFieldName) ?? section.Fields.FirstOrDefault();
        return field?.Value ?? "정보 없음";
    }

    private static string JoinValues(HardwareSection section)
    {
        // At most the first four non-blank values are joined, which keeps the memo short for
        // sections with many fields.
        var values = section.Fields.Select(field => field.Value).Where(value => !string.IsNullOrWhiteSpace(value)).Take(4).ToArray();
        return values.Length == 0 ? "정보 없음" : string.Join(" / ", values);
    }

    private static string Pair(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // WebUtility.UrlEncode encodes spaces as "+" and escapes line breaks, "&" and "=", so the
        // memo cannot split the query.
        return WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value);
    }
}
