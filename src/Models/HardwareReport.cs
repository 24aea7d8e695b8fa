/*
 * Holds a collected hardware report as titled sections of name/value text fields. Each of the
 * seven section properties starts as a placeholder section with a single "상태" field, so a partly
 * filled report still has every section. Sections builds a new array in fixed order on each read,
 * so a replaced property shows up on the next read.
 */
using System;
using System.Collections.Generic;

namespace Fensara.SpecChecker.Models;

public sealed class HardwareField
{
    public HardwareField(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public string Value { get; }
}

public sealed class HardwareSection
{
    public HardwareSection(string title, IReadOnlyList<HardwareField> fields)
    {
        Title = title;
        Fields = fields;
    }

    public string Title { get; }
    public IReadOnlyList<HardwareField> Fields { get; }

    /// <summary>
    /// Builds a one-field section whose only entry is named "상태" and holds the given reason as its
    /// value.
    /// </summary>
    public static HardwareSection Unavailable(string title, string reason)
    {
        return new HardwareSection(title, new[]
        {
            new HardwareField("상태", reason)
        });
    }
}

public sealed class HardwareReport
{
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// The order here is the order callers iterate; adding a section property means adding it here
    /// as well.
    /// </summary>
    public IReadOnlyList<HardwareSection> Sections => new[]
    {
        Cpu,
        Motherboard,
        Memory,
        Storage,
        Graphics,
        Battery,
        OperatingSystem
    };

    public HardwareSection Cpu { get; set; } = HardwareSection.Unavailable("CPU", "정보 없음");

    public HardwareSection Motherboard { get; set; } = HardwareSection.Unavailable("메인보드", "정보 없음");

    public HardwareSection Memory { get; set; } = HardwareSection.Unavailable("메모리", "정보 없음");

    public HardwareSection Storage { get; set; } = HardwareSection.Unavailable("저장장치", "정보 없음");

    public HardwareSection Graphics { get; set; } = HardwareSection.Unavailable("그래픽카드", "정보 없음");

    public HardwareSection Battery { get; set; } = HardwareSection.Unavailable("배터리", "정보 없음");

    public HardwareSection OperatingSystem { get; set; } = HardwareSection.Unavailable("Windows", "정보 없음");
}
