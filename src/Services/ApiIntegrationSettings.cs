/*
 * Holds the endpoint, API key, homepage address and key-saved date used for valuation requests.
 * The parameterless Load builds settings from compiled-in values only, while the path-based Load
 * parses a "key=value" file and prefers the user path over the legacy path. SaveApiKey updates the
 * properties in memory first, then rewrites the whole user file in the same format the path-based
 * Load reads back. OpenConfigFolder makes sure the folder exists before opening it in the shell.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Fensara.SpecChecker.Services;

/// <summary>
/// 중고 시세 API 연동에 필요한 전역 설정입니다.
/// </summary>
public sealed class ApiIntegrationSettings
{
    private const string ConfigFileName = "CyneVio.Api.config";
    private const string AppDataFolderName = "CyneVio";
    private const string BuiltInEndpoint = "https://shop.example/api/spec-check/valuation";
    private const string BuiltInHomepageUrl = "https://shop.example/buyback";
    private const string BuiltInApiKey = EmbeddedApiKey.Value;

    public string Endpoint { get; private set; } = BuiltInEndpoint;

    public string ApiKey { get; private set; } = string.Empty;

    public string HomepageUrl { get; set; } = BuiltInHomepageUrl;

    public DateTime? ApiKeySavedAt { get; private set; }

    /// <summary>
    /// 배포 실행 파일에 내장된 기본 설정을 반환합니다.
    /// </summary>
    public static ApiIntegrationSettings Load()
    {
        // No file is read here, so a key written by SaveApiKey is not picked up through this
        // overload.
        return CreateBuiltIn();
    }

    private static ApiIntegrationSettings CreateBuiltIn()
    {
        var settings = new ApiIntegrationSettings
        {
            ApiKey = BuiltInApiKey.Trim(),
        };
        // The saved date is set to today only when the trimmed key is not blank; otherwise
        // ApiKeySavedAt stays null.
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            settings.ApiKeySavedAt = DateTime.Today;
        }

        return settings;
    }

    /// <summary>
    /// 지정한 경로에서 API 설정을 읽습니다.
    /// </summary>
    public static ApiIntegrationSettings Load(string userConfigPath, string legacyConfigPath)
    {
        var settings = new ApiIntegrationSettings();
        // The user file wins whenever it exists, and the legacy file is only a fallback; if
        // neither exists, the defaults are returned unchanged.
        string configPath = File.Exists(userConfigPath)
            ? userConfigPath
            : legacyConfigPath;

        if (!File.Exists(configPath))
        {
            return settings;
        }

        foreach (string rawLine in File.ReadAllLines(configPath))
        {
            string line = rawLine.Trim();
            // This skips the "#" header lines that SaveApiKey writes.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            int separator = line.IndexOf('=');
            // A result of -1 (no '=') or 0 (empty key) drops the line. Splitting at the first '='
            // keeps later ones in the value, so "apiKey=ab=c" yields the key "apiKey" and the
            // value "ab=c".
            if (separator <= 0)
            {
                continue;
            }

            string key = line.Substring(0, separator).Trim();
            string value = line.Substring(separator + 1).Trim();
            // Keys match case-insensitively, and unknown keys are ignored. A repeated key
            // overwrites the earlier one. An endpoint or homepage that is not an absolute URI
            // keeps the default.
            if (key.Equals("endpoint", StringComparison.OrdinalIgnoreCase)
                && Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                settings.Endpoint = value;
            }
            else if (key.Equals("apiKey", StringComparison.OrdinalIgnoreCase))
            {
                settings.ApiKey = value;
            }
            else if (key.Equals("apiKeySavedAt", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(value, out DateTime savedAt))
            {
                // Only the date part is kept.
                settings.ApiKeySavedAt = savedAt.Date;
            }
            else if (key.Equals("homepageUrl", StringComparison.OrdinalIgnoreCase)
                && Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                settings.HomepageUrl = value;
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.ApiKey)
            && settings.ApiKeySavedAt is null)
        {
            // A key with no parseable date falls back to the file's last write date.
            settings.ApiKeySavedAt = File.GetLastWriteTime(configPath).Date;
        }

        return settings;
    }

    /// <summary>
    /// 사용자가 입력한 API 키를 사용자별 설정 파일에 저장합니다.
    /// </summary>
    public void SaveApiKey(string apiKey)
    {
        SaveApiKey(apiKey, UserConfigPath);
    }

    /// <summary>
    /// 사용자가 입력한 API 키를 지정한 사용자별 설정 파일에 저장합니다.
    /// </summary>
    public void SaveApiKey(string apiKey, string userConfigPath)
    {
        // The properties change before the write, so if writing throws, this instance still holds
        // the new key.
        ApiKey = apiKey.Trim();
        ApiKeySavedAt = DateTime.Today;
        // A bare file name gives no directory, so nothing is created and the path resolves against
        // the current directory.
        string? directory = Path.GetDirectoryName(userConfigPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The whole file is replaced, and all four settings are written back, not only the key.
        File.WriteAllLines(userConfigPath,
        [
            "# 예제상점 사양확인 프로그램 API 설정",
            "# 홈페이지 관리자 페이지에서 재발급한 API 키를 입력하면 이 값으로 조회합니다.",
            $"endpoint={Endpoint}",
            $"homepageUrl={HomepageUrl}",
            $"apiKeySavedAt={ApiKeySavedAt:yyyy-MM-dd}",
            $"apiKey={ApiKey}",
        ]);
    }

    /// <summary>
    /// 프로그램 전용 AppData 폴더의 설정 파일 경로입니다.
    /// </summary>
    public static string UserConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppDataFolderName,
        ConfigFileName);

    /// <summary>
    /// 기존 버전과의 호환을 위한 실행 파일 폴더 설정 파일 경로입니다.
    /// </summary>
    public static string LegacyConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);

    /// <summary>
    /// 사용자가 API 키를 저장하는 설정 파일 경로입니다.
    /// </summary>
    public static string ConfigPath => UserConfigPath;

    /// <summary>
    /// API 설정 폴더를 탐색기에서 엽니다.
    /// </summary>
    public static void OpenConfigFolder()
    {
        // CreateDirectory is a no-op when the folder already exists.
        string? directory = Path.GetDirectoryName(UserConfigPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true,
        });
    }
}
