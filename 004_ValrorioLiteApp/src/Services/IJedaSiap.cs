namespace Valrorio.Lite.App.Services;

/// <summary>
/// Four members: a readiness flag, a waiting text, a period and a bool-returning step.
/// </summary>
public interface IJedaSiap
{
    bool JedaSiap();
    string JedaMenunggu();
    int PeriodeDituntutUs();
    bool TegakkanKonfigurasi();
}
