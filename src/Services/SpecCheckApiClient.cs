/*
 * Turns a HardwareReport into a valuation request, posts it as JSON to the configured endpoint and
 * reads back the valuation. SpecCheckPayloadBuilder takes the CPU and motherboard model fields,
 * the memory fields except "총 용량", SSD-like storage fields and every graphics field. It rewrites
 * each value into a short "model capacity" style name and skips blank values or values containing
 * "정보 없음". ValueAsync builds that payload, refuses to send an empty one and attaches the API key
 * header when one is set. It deserializes the reply with DataContractJsonSerializer and turns HTTP
 * failures into InvalidOperationException; FormatResult renders the reply as a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services;

public sealed class SpecCheckApiClient
{
    private readonly HttpClient httpClient;
    private readonly ApiIntegrationSettings settings;

    /// <summary>
    /// Each default instance creates its own HttpClient with a 12-second timeout and loads its
    /// settings through ApiIntegrationSettings.Load.
    /// </summary>
    public SpecCheckApiClient()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(12) }, ApiIntegrationSettings.Load())
    {
    }

    /// <summary>
    /// Stores both arguments as given, with no null checks, so tests or callers can supply their
    /// own client and settings.
    /// </summary>
    public SpecCheckApiClient(HttpClient httpClient, ApiIntegrationSettings settings)
    {
        this.httpClient = httpClient;
        this.settings = settings;
    }

    public async Task<SpecCheckValuationResponse> ValueAsync(HardwareReport report, CancellationToken cancellationToken = default)
    {
        var payload = SpecCheckPayloadBuilder.Build(report);
        // Checked before any request is built, so an empty report never reaches the network.
        if (payload.Components.Count == 0)
        {
            throw new InvalidOperationException("전송할 부품 정보가 없습니다. 먼저 사양을 새로고침해 주세요.");
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, settings.Endpoint)
        {
            Content = new StringContent(Serialize(payload), Encoding.UTF8, "application/json")
        };

        // The key header is sent only when the configured key has non-whitespace text; otherwise
        // the request goes without it.
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            httpRequest.Headers.TryAddWithoutValidation("x-itstore-api-key", settings.ApiKey);
        }

        // The cancellation token reaches only SendAsync; reading the body afterwards is not
        // cancellable through it.
        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is parsed before the status check so a JSON error message from the service can
        // replace the generic status text; an error body that is not JSON, such as a gateway's
        // page, leaves the status text.
        SpecCheckValuationResponse value;
        try
        {
            value = Deserialize<SpecCheckValuationResponse>(body);
        }
        catch (SerializationException) when (!response.IsSuccessStatusCode)
        {
            value = new SpecCheckValuationResponse();
        }

        if (!response.IsSuccessStatusCode)
        {
            // An empty, whitespace or non-JSON body yields a default response, so Error is empty and
            // the status code and reason phrase are reported instead.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(value.Error)
                ? $"API 요청 실패: {(int)response.StatusCode} {response.ReasonPhrase}"
                : value.Error);
        }

        return value;
    }

    /// <summary>
    /// Formats the total with ko-KR grouping and counts entries whose MatchedItem is set, so
    /// 1234567 with three of five matched gives "예상 매입가 1,234,567원 · 매칭 3/5".
    /// </summary>
    public static string FormatResult(SpecCheckValuationResponse response)
    {
        var matched = response.Matches.Count(match => match.MatchedItem != null);
        return $"예상 매입가 {response.TotalEstimatedPrice.ToString("N0", CultureInfo.GetCultureInfo("ko-KR"))}원 · 매칭 {matched}/{response.Matches.Count}";
    }

    /// <summary>
    /// Writes the object into a memory stream using the type's data contract and decodes the bytes
    /// as UTF-8 text.
    /// </summary>
    private static string Serialize<T>(T value)
    {
        var serializer = new DataContractJsonSerializer(typeof(T));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Never returns null: a blank string or a JSON null both yield a new T, which is why
    /// ValueAsync can read Error without a null check.
    /// </summary>
    private static T Deserialize<T>(string json) where T : new()
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new T();
        }

        var serializer = new DataContractJsonSerializer(typeof(T));
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var value = (T?)serializer.ReadObject(stream);
        return value ?? new T();
    }
}

/// <summary>
/// Emits components in a fixed order: CPU, motherboard, memory, storage and then graphics, each
/// tagged with the category "desktop-parts".
/// </summary>
public static class SpecCheckPayloadBuilder
{
    public static SpecCheckValuationRequest Build(HardwareReport report)
    {
        var request = new SpecCheckValuationRequest
        {
            ClientName = "CyneVio"
        };

        // Only the first field named "모델" is used for the CPU and the motherboard; if there is
        // none, that part is left out.
        AddFirstField(request, "cpu", report.Cpu, "모델");
        AddFirstField(request, "motherboard", report.Motherboard, "모델");
        // Every memory field except "총 용량" becomes its own component, so a report listing two
        // modules sends two memory entries.
        AddSectionFields(request, "memory", report.Memory, field => field.Name != "총 용량");
        AddSectionFields(request, "storage", report.Storage, IsPriceableStorage);
        AddSectionFields(request, "gpu", report.Graphics, _ => true);
        return request;
    }

    private static void AddFirstField(SpecCheckValuationRequest request, string type, HardwareSection section, string fieldName)
    {
        var field = section.Fields.FirstOrDefault(item => item.Name == fieldName);
        if (field != null)
        {
            AddComponent(request, type, field.Value);
        }
    }

    private static void AddSectionFields(
        SpecCheckValuationRequest request,
        string type,
        HardwareSection section,
        Func<HardwareField, bool> include)
    {
        // Field order is kept, and each included field is added separately.
        foreach (var field in section.Fields.Where(include))
        {
            AddComponent(request, type, field.Value);
        }
    }

    private static void AddComponent(SpecCheckValuationRequest request, string type, string name)
    {
        // The marker is matched anywhere in the value with an ordinal comparison, so any value
        // containing "정보 없음" is dropped.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOf("정보 없음", StringComparison.Ordinal) >= 0)
        {
            return;
        }

        request.Components.Add(new SpecCheckComponent
        {
            Type = type,
            Category = "desktop-parts",
            Name = NormalizeComponentName(type, name)
        });
    }

    /// <summary>
    /// Splits on '/', collapses the whitespace in each piece and drops empty pieces before handing
    /// them to the type's normalizer; motherboard names skip splitting and keep the whole value
    /// with its whitespace collapsed.
    /// </summary>
    private static string NormalizeComponentName(string type, string rawName)
    {
        var parts = rawName
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => NormalizeWhitespace(part))
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        return type switch
        {
            "cpu" => NormalizeCpu(parts.FirstOrDefault() ?? rawName),
            "memory" => NormalizeMemory(parts),
            "storage" => NormalizeStorage(parts),
            "gpu" => NormalizeGpu(parts),
            _ => NormalizeWhitespace(rawName)
        };
    }

    /// <summary>
    /// Strips "(R)" and "(TM)", a leading "Nth Gen " and a trailing clock suffix, so "12th Gen
    /// Model(R) X100(TM) CPU @ 3.20GHz" becomes "Model X100". The " CPU @" pattern runs first so
    /// the word CPU goes with the clock; the plain " @" pattern then covers names that lack it.
    /// </summary>
    private static string NormalizeCpu(string value)
    {
        return NormalizeWhitespace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(NormalizeWhitespace(value).Replace("(R)", "").Replace("(TM)", ""), @"^\d+(st|nd|rd|th)\s+Gen\s+", "", RegexOptions.IgnoreCase),
                    @"\s+CPU\s+@\s+[\d.]+GHz.*$",
                    "",
                    RegexOptions.IgnoreCase),
                @"\s+@\s+[\d.]+GHz.*$",
                "",
                RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Rebuilds the name as vendor, DDR generation, capacity and speed, so the pieces "16 GB",
    /// "ddr4", "3200 MHz" and "제조사 Xyz" become "Xyz DDR4 16GB 3200MHz".
    /// </summary>
    private static string NormalizeMemory(IReadOnlyList<string> parts)
    {
        var capacity = parts.Select(CompactCapacity).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        var ddr = parts.FirstOrDefault(part => Regex.IsMatch(part, "DDR\\d", RegexOptions.IgnoreCase)) ?? "";
        var speed = parts.FirstOrDefault(part => part.EndsWith("MHz", StringComparison.OrdinalIgnoreCase)) ?? "";
        speed = Regex.Replace(speed, "\\s+MHz$", "MHz", RegexOptions.IgnoreCase);
        var vendor = parts.FirstOrDefault(part => part.StartsWith("제조사", StringComparison.OrdinalIgnoreCase)) ?? "";
        // The "제조사" prefix is removed and the rest trimmed; NormalizeMemoryBrand then maps a few
        // known vendor substrings to one spelling and leaves others unchanged.
        vendor = NormalizeMemoryBrand(Regex.Replace(vendor, "^제조사", "", RegexOptions.IgnoreCase).Trim());
        // Missing pieces are filtered out before joining, so an absent vendor leaves no leading
        // space.
        return NormalizeWhitespace(string.Join(" ", new[] { vendor, ddr.ToUpperInvariant(), capacity, speed }.Where(HasText)));
    }

    private static string NormalizeStorage(IReadOnlyList<string> parts)
    {
        // The model is the first piece that is not a drive kind, a connection label, a status "OK"
        // or a capacity; a model that names its capacity, such as "Samsung SSD 870 EVO 500GB", stays.
        var model = parts.FirstOrDefault(part =>
            !Regex.IsMatch(part, "^(SSD|HDD)$", RegexOptions.IgnoreCase) &&
            !part.EndsWith("연결", StringComparison.Ordinal) &&
            !part.Equals("OK", StringComparison.OrdinalIgnoreCase) &&
            !Regex.IsMatch(part, @"^\d+(?:\.\d+)?\s*(GB|TB)$", RegexOptions.IgnoreCase)) ?? "";
        // Capacity is the first piece that contains a GB or TB amount, in piece order, so the
        // pieces "SSD", "Xyz 970", "476.9 GB" and "NVMe 연결" give "Xyz 970 500GB".
        var capacity = parts.Select(CompactCapacity).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        return NormalizeWhitespace(string.Join(" ", new[] { model, capacity }.Where(HasText)));
    }

    /// <summary>
    /// Rejects blank values and any value with HDD as a separate token, bounded by '/', whitespace
    /// or an end, even if SSD also appears. Otherwise it needs SSD, NVMe or M.2 anywhere in the
    /// text, matched case-insensitively.
    /// </summary>
    private static bool IsPriceableStorage(HardwareField field)
    {
        var value = field.Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (Regex.IsMatch(value, @"(^|[/\s])HDD($|[/\s])", RegexOptions.IgnoreCase))
        {
            return false;
        }

        return Regex.IsMatch(value, "SSD|NVMe|M\\.2", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The first piece is taken as the model and the first GB or TB amount as the memory size, so
    /// "Xyz 3060" and "12 GB" give "Xyz 3060 12GB".
    /// </summary>
    private static string NormalizeGpu(IReadOnlyList<string> parts)
    {
        var model = parts.FirstOrDefault() ?? "";
        var vram = parts.Select(CompactCapacity).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        return NormalizeWhitespace(string.Join(" ", new[] { model, vram }.Where(HasText)));
    }

    private static string NormalizeMemoryBrand(string value)
    {
        var upper = value.ToUpperInvariant();
        if (upper.Contains("SAMSUNG")) return "Samsung";
        if (upper.Contains("HYNIX")) return "SK Hynix";
        if (upper.Contains("MICRON") || upper.Contains("CRUCIAL")) return "Micron";
        return value;
    }

    /// <summary>
    /// Only the first number and unit in the text count. TB stays in TB with at most one decimal,
    /// so 2 TB gives "2TB" and 1.5 TB gives "1.5TB"; GB goes through the retail-size mapping and is
    /// printed without decimals.
    /// </summary>
    private static string CompactCapacity(string value)
    {
        var match = Regex.Match(value, @"(?<amount>\d+(?:\.\d+)?)\s*(?<unit>GB|TB)", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups["amount"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return "";
        }

        if (match.Groups["unit"].Value.ToUpperInvariant() == "TB")
        {
            return number % 1 == 0 ? $"{number:0}TB" : $"{number:0.#}TB";
        }

        var nominal = ToNominalGigabytes(number);
        return $"{nominal:0}GB";
    }

    /// <summary>
    /// Maps reported sizes to retail sizes, e.g. 476.9 becomes 500, 931.5 becomes 1000 and 1863
    /// becomes 2000; values under 110 pass through, so 16 stays 16.
    /// </summary>
    private static double ToNominalGigabytes(double actualGb)
    {
        // Values of 900 GB or more are rounded to whole terabytes of 931.32 GB each, so larger
        // drives listed in GB keep their size.
        if (actualGb >= 900) return Math.Round(actualGb / 931.32) * 1000;
        // The remaining bands snap to fixed sizes: 450 up to 900 gives 500, 220 up to 450 gives
        // 250 and 110 up to 220 gives 120, so 238.5 becomes 250 and 111.8 becomes 120.
        if (actualGb >= 450) return 500;
        if (actualGb >= 220) return 250;
        if (actualGb >= 110) return 120;
        return actualGb;
    }

    /// <summary>
    /// Trims the ends and turns every run of spaces, tabs or line breaks into a single space.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }

    private static bool HasText(string value) => !string.IsNullOrWhiteSpace(value);
}
