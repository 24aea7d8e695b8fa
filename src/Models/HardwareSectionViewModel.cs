/*
 * Wraps one HardwareSection for binding, copying its title and fields and adding price state that
 * raises PropertyChanged. The title picks the icon and decides whether the section is priced.
 * ResetPrice sets waiting or not-applicable text, ApplyPrice shows a result or fallback failure
 * text, and both clear the loading flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Fensara.SpecChecker.Services;

namespace Fensara.SpecChecker.Models;

public sealed class HardwareSectionViewModel : INotifyPropertyChanged
{
    private bool isPriceLoading;
    private string priceText = "예상가 조회 전";
    private string? priceDetailText = "부품별 가격";

    public HardwareSectionViewModel(HardwareSection section)
    {
        Title = section.Title;
        Fields = section.Fields;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }
    public IReadOnlyList<HardwareField> Fields { get; }

    /// <summary>
    /// Matches the exact title strings used in HardwareReport; any other title falls back to the
    /// generic computer icon.
    /// </summary>
    public string IconPath => Title switch
    {
        "CPU" => "Assets/RetroIcons/internet-cpu.png",
        "메인보드" => "Assets/RetroIcons/internet-mainboard.png",
        "메모리" => "Assets/RetroIcons/internet-memory.png",
        "저장장치" => "Assets/RetroIcons/internet-storage.png",
        "그래픽카드" => "Assets/RetroIcons/internet-gpu.png",
        "배터리" => "Assets/RetroIcons/internet-battery.png",
        "Windows" => "Assets/RetroIcons/internet-windows.png",
        _ => "Assets/RetroIcons/internet-computer.png"
    };

    public string PriceText
    {
        get => priceText;
        set
        {
            // Skipping equal values keeps bindings from being notified when nothing changed.
            if (priceText == value)
                return;

            priceText = value;
            OnPropertyChanged();
        }
    }

    public string? PriceDetailText
    {
        get => priceDetailText;
        set
        {
            if (priceDetailText == value)
                return;

            priceDetailText = value;
            OnPropertyChanged();
        }
    }

    public bool IsPriceLoading
    {
        get => isPriceLoading;
        set
        {
            if (isPriceLoading == value)
                return;

            isPriceLoading = value;
            OnPropertyChanged();
        }
    }

    public void ResetPrice()
    {
        IsPriceLoading = false;
        PriceText = IsValuationTarget ? "예상가 조회 전" : "조회 대상 아님";
        PriceDetailText = IsValuationTarget ? "부품별 가격" : "정보 표시용";
    }

    /// <summary>
    /// A null result, or null text inside it, shows the failure message so no stale price stays on
    /// screen.
    /// </summary>
    public void ApplyPrice(SectionPriceResult? result)
    {
        IsPriceLoading = false;
        PriceText = result?.PriceText ?? "가격조회 실패";
        PriceDetailText = result?.DetailText ?? "관리자에게 문의주세요";
    }

    /// <summary>
    /// These are the five titles the presenter maps component types to; "배터리" and "Windows" are
    /// display-only.
    /// </summary>
    private bool IsValuationTarget => Title is "CPU" or "메인보드" or "메모리" or "저장장치" or "그래픽카드";

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
