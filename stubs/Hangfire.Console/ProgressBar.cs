// 代替 Hangfire.Console 套件的進度條替身：把進度輸出到標準輸出，不在 0 到 100 之間的進度丟出例外（工作捕捉它，記成設定進度條錯誤）。
using Hangfire.Server;

namespace Hangfire.Console.Progress;

/// <summary>
/// 進度條。
/// </summary>
public interface IProgressBar
{
    /// <summary>
    /// 設定進度。
    /// </summary>
    /// <param name="value">進度的百分比，0 到 100。</param>
    void SetValue(double value);
}

/// <summary>
/// 輸出到標準輸出的進度條。
/// </summary>
/// <param name="context">執行的前後關聯。</param>
internal class ProgressBar(PerformContext context) : IProgressBar
{
    /// <inheritdoc/>
    public void SetValue(double value) =>
        context.WriteLine("# 進度: {0:0.#} %", value is >= 0 and <= 100 ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "進度須在 0 到 100 之間"));
}
