/*
 * Takes two section cards built with HardwareSection.Unavailable through their price states. A
 * null result clears the loading flag and shows the failure pair, and a SectionPriceResult's two
 * texts are copied. ResetPrice gives the cards different texts, though they differ only in their
 * section title.
 */
using Fensara.SpecChecker.Models;
using Fensara.SpecChecker.Services;
using Xunit;

namespace Fensara.SpecChecker.Tests;

/// <summary>
/// The price line of each section card.
/// </summary>
public sealed class HardwareSectionViewModelTests
{
    [Fact]
    public void ResetPriceAndApplyPrice_ShowTheCardsPriceStates()
    {
        var cpu = new HardwareSectionViewModel(HardwareSection.Unavailable("CPU", "정보 없음"));
        var battery = new HardwareSectionViewModel(HardwareSection.Unavailable("배터리", "정보 없음"));

        cpu.IsPriceLoading = true;
        cpu.ApplyPrice(null);
        Assert.Equal(("가격조회 실패", "관리자에게 문의주세요", false), (cpu.PriceText, cpu.PriceDetailText, cpu.IsPriceLoading));

        cpu.ApplyPrice(new SectionPriceResult("150,000원", "매칭 1/1"));
        Assert.Equal(("150,000원", "매칭 1/1"), (cpu.PriceText, cpu.PriceDetailText));

        cpu.ResetPrice();
        battery.ResetPrice();
        Assert.Equal(("예상가 조회 전", "부품별 가격"), (cpu.PriceText, cpu.PriceDetailText));
        Assert.Equal(("조회 대상 아님", "정보 표시용"), (battery.PriceText, battery.PriceDetailText));
    }
}
