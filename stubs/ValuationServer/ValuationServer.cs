// Stand-in for the shop's valuation endpoint (POST /api/spec-check/valuation), which can't be
// reached from here. It checks the x-itstore-api-key header against the key it was started with and
// prices each component from catalogue.csv beside it: the row of the same type whose name equals the
// component's name, ignoring case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fensara.SpecChecker.Stubs;

/// <summary>
/// A small HttpListener server answering valuation requests the way SpecCheckApiClient reads them.
/// </summary>
public sealed class ValuationServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpListener listener = new();
    private readonly string apiKey;
    private readonly IReadOnlyList<CatalogueRow> catalogue;

    private ValuationServer(string apiKey, IReadOnlyList<CatalogueRow> catalogue)
    {
        this.apiKey = apiKey;
        this.catalogue = catalogue;
    }

    /// <summary>
    /// dotnet run --project stubs/ValuationServer -- http://127.0.0.1:5080/ API키
    /// </summary>
    public static async Task Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("사용법: ValuationServer <접두사, 예: http://127.0.0.1:5080/> <API 키>");
            Environment.Exit(2);
        }

        using ValuationServer server = Start(args[0], args[1]);
        Console.WriteLine($"{args[0]}api/spec-check/valuation 에서 요청을 받습니다. Ctrl+C로 끝냅니다.");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening on the prefix (it must end in "/") until the server is disposed.
    /// </summary>
    public static ValuationServer Start(string prefix, string apiKey)
    {
        var catalogue = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "catalogue.csv"))
            .Skip(1)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Split(','))
            .Select(cells => new CatalogueRow(cells[0], cells[1], cells[2], cells[3], cells[4], cells[5], int.Parse(cells[6])))
            .ToList();
        var server = new ValuationServer(apiKey, catalogue);
        server.listener.Prefixes.Add(prefix);
        server.listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose()
    {
        listener.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            (int status, object body) = Answer(context.Request);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, object Body) Answer(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/api/spec-check/valuation")
        {
            return (404, new { error = "찾을 수 없는 주소입니다." });
        }

        if (request.Headers["x-itstore-api-key"] != apiKey)
        {
            return (401, new { error = "API 키가 허용되지 않습니다." });
        }

        ValuationRequest? valuationRequest;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            valuationRequest = JsonSerializer.Deserialize<ValuationRequest>(reader.ReadToEnd(), JsonOptions);
        }
        catch (JsonException)
        {
            valuationRequest = null;
        }

        if (valuationRequest?.Components is null)
        {
            return (400, new { error = "요청 본문을 읽을 수 없습니다." });
        }

        var matches = valuationRequest.Components.Select(component =>
        {
            CatalogueRow? row = catalogue.FirstOrDefault(item =>
                item.Type == component.Type && item.Name.Equals(component.Name, StringComparison.OrdinalIgnoreCase));
            return new
            {
                componentName = component.Name,
                componentType = component.Type,
                estimatedPrice = row?.Price ?? 0,
                matchedItem = row == null
                    ? null
                    : new { brand = row.Brand, category = component.Category, id = row.Id, modelName = row.ModelName, optionLabel = row.OptionLabel },
            };
        }).ToList();

        return (200, new
        {
            totalEstimatedPrice = matches.Sum(match => match.estimatedPrice),
            currency = "KRW",
            matches,
            error = "",
        });
    }

    private sealed record CatalogueRow(string Type, string Id, string Brand, string ModelName, string OptionLabel, string Name, int Price);

    private sealed record ValuationComponent(string Type, string Category, string Name);

    private sealed record ValuationRequest(string ClientName, List<ValuationComponent>? Components);
}
