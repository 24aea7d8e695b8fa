using System.Windows;

namespace Fensara.SpecChecker;

/// <summary>
/// PC 사양 확인 프로그램의 애플리케이션 진입점입니다.
/// </summary>
public partial class App : Application
{
}
