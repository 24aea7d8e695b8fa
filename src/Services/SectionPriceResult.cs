/*
 * Immutable pair of display strings, a price text and a detail text, both set once by the
 * constructor.
 */
namespace Fensara.SpecChecker.Services;

public sealed class SectionPriceResult
{
    public SectionPriceResult(string priceText, string detailText)
    {
        PriceText = priceText;
        DetailText = detailText;
    }

    public string PriceText { get; }

    public string DetailText { get; }
}
