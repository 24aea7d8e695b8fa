/*
 * Defines the data-contract shapes for a valuation exchange. A request names a client and lists
 * components, and a response carries a total, a currency, per-component matches and an error
 * string. DataMember names fix the camelCase keys used in serialized form, independent of the C#
 * property names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fensara.SpecChecker.Models;

[DataContract]
public sealed class SpecCheckValuationRequest
{
    [DataMember(Name = "clientName")]
    public string ClientName { get; set; } = "";

    [DataMember(Name = "components")]
    public List<SpecCheckComponent> Components { get; set; } = new();
}

[DataContract]
public sealed class SpecCheckComponent
{
    [DataMember(Name = "type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Each component is sent as "desktop-parts" unless the caller sets another category.
    /// </summary>
    [DataMember(Name = "category")]
    public string Category { get; set; } = "desktop-parts";

    [DataMember(Name = "brand")]
    public string Brand { get; set; } = "";

    [DataMember(Name = "name")]
    public string Name { get; set; } = "";

    [DataMember(Name = "model")]
    public string Model { get; set; } = "";

    [DataMember(Name = "option")]
    public string Option { get; set; } = "";
}

[DataContract]
public sealed class SpecCheckValuationResponse
{
    [DataMember(Name = "totalEstimatedPrice")]
    public int TotalEstimatedPrice { get; set; }

    [DataMember(Name = "currency")]
    public string Currency { get; set; } = "KRW";

    [DataMember(Name = "matches")]
    public List<SpecCheckMatch> Matches { get; set; } = new();

    [DataMember(Name = "error")]
    public string Error { get; set; } = "";
}

[DataContract]
public sealed class SpecCheckMatch
{
    [DataMember(Name = "estimatedPrice")]
    public int EstimatedPrice { get; set; }

    /// <summary>
    /// A null MatchedItem marks an unmatched component; the presenter leaves it out of section
    /// prices and counts it only in the denominator of match ratios.
    /// </summary>
    [DataMember(Name = "matchedItem")]
    public SpecCheckMatchedItem? MatchedItem { get; set; }

    [DataMember(Name = "componentName")]
    public string ComponentName { get; set; } = "";

    /// <summary>
    /// The presenter looks this up case-insensitively to choose the report section the price
    /// belongs to.
    /// </summary>
    [DataMember(Name = "componentType")]
    public string ComponentType { get; set; } = "";
}

[DataContract]
public sealed class SpecCheckMatchedItem
{
    [DataMember(Name = "brand")]
    public string Brand { get; set; } = "";

    [DataMember(Name = "category")]
    public string Category { get; set; } = "";

    [DataMember(Name = "id")]
    public string Id { get; set; } = "";

    [DataMember(Name = "modelName")]
    public string ModelName { get; set; } = "";

    [DataMember(Name = "optionLabel")]
    public string OptionLabel { get; set; } = "";
}
