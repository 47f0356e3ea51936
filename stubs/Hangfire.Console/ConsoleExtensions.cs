// 代替 Hangfire.Console 套件的替身（此處的 NuGet 沒有提供）：只有工作呼叫的成員，把每一行輸出到標準輸出，前面加上工作編號。
using Hangfire.Console.Progress;
using Hangfire.Server;

namespace Hangfire.Console;

/// <summary>
/// 執行的前後關聯的主控台擴充。
/// </summary>
public static class ConsoleExtensions
{
    /// <summary>
    /// 輸出一行格式化的文字。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="format">格式。</param>
    /// <param name="args">格式的參數。</param>
    public static void WriteLine(this PerformContext context, string format, params object?[] args) =>
        System.Console.WriteLine($"[{context.BackgroundJob.Id}] {string.Format(format, args)}");

    /// <summary>
    /// 輸出一行空白。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    public static void WriteLine(this PerformContext context) => context.WriteLine("");

    /// <summary>
    /// 建立進度條。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <returns>進度條。</returns>
    public static IProgressBar WriteProgressBar(this PerformContext context) => new ProgressBar(context);
}
