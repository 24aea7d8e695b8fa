/*
 * Exposes a single compile-time string constant that callers read as Value.
 */
namespace Fensara.SpecChecker.Services;

public static class EmbeddedApiKey
{
    public const string Value = "YOUR_API_KEY";
}
