/*
 * Covers ApiIntegrationSettings.Load, which takes a user file path and a legacy file path, and
 * SaveApiKey. xUnit builds a new instance for every test and disposes it, so each test gets a
 * fresh temporary folder, which Dispose deletes with its contents.
 */
using System;
using System.IO;
using Fensara.SpecChecker.Services;
using Xunit;

namespace Fensara.SpecChecker.Tests;

/// <summary>
/// "API 키 저장" (alpha build): the user's config file written by SaveApiKey and read by Load.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SaveApiKey_WritesAFileThatLoadReadsBack()
    {
        string legacyPath = Path.Combine(folder, "legacy.config");
        Directory.CreateDirectory(folder);
        // The legacy file holds only endpoint and homepage, and the user file's folder does not
        // exist yet, so SaveApiKey is expected to create it.
        File.WriteAllLines(legacyPath, ["endpoint=http://127.0.0.1:5080/api/spec-check/valuation", "homepageUrl=https://shop.example/sell"]);
        string userPath = Path.Combine(folder, "user", "api.config");

        // After the save, endpoint and homepage still come from the legacy file, the key comes
        // back trimmed, and the saved date is today.
        ApiIntegrationSettings.Load(userPath, legacyPath).SaveApiKey("  new-key ", userPath);
        ApiIntegrationSettings loaded = ApiIntegrationSettings.Load(userPath, legacyPath);

        Assert.Equal("http://127.0.0.1:5080/api/spec-check/valuation", loaded.Endpoint);
        Assert.Equal("https://shop.example/sell", loaded.HomepageUrl);
        Assert.Equal("new-key", loaded.ApiKey);
        Assert.Equal(DateTime.Today, loaded.ApiKeySavedAt);
    }

    [Fact]
    public void Load_PrefersTheUserFileAndSkipsCommentsAndMalformedLines()
    {
        string userPath = Path.Combine(folder, "user.config");
        string legacyPath = Path.Combine(folder, "legacy.config");
        Directory.CreateDirectory(folder);
        File.WriteAllLines(legacyPath, ["apiKey=legacy-key"]);
        // The comment line, the unparsable endpoint and the line with an empty name are all
        // expected to be skipped: the endpoint falls back to the default valuation address, and
        // the user file's key wins over the legacy one.
        File.WriteAllLines(userPath,
        [
            "# apiKey=commented-key",
            "endpoint=not a url",
            "=orphan",
            "apiKey=user-key",
            "apiKeySavedAt=2026-01-02",
        ]);

        ApiIntegrationSettings loaded = ApiIntegrationSettings.Load(userPath, legacyPath);

        Assert.Equal("https://shop.example/api/spec-check/valuation", loaded.Endpoint);
        Assert.Equal("user-key", loaded.ApiKey);
        Assert.Equal(new DateTime(2026, 1, 2), loaded.ApiKeySavedAt);
        // When the user file is missing, the legacy key is used.
        Assert.Equal("legacy-key", ApiIntegrationSettings.Load(Path.Combine(folder, "missing.config"), legacyPath).ApiKey);
    }
}
