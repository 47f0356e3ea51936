using System.Reflection;
using Twitter.Helper;
using Twitter.Helper.Extensions;
using Twitter.Job.Extensions;

namespace SelvaRio.Job.Tests;

/// <summary>
/// 工作依賴的規則、分支與錯誤的路徑。
/// </summary>
public class RuleTests
{
    /// <summary>
    /// 只回傳讀取比例的工作階段。
    /// </summary>
    public class PercentHelper : DispatchProxy
    {
        public double Percent { get; set; }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Percent;
    }

    [Fact]
    public void PercentText_RoundsMidpointAwayFromZero()
    {
        var helper = DispatchProxy.Create<ITwitterHelper, PercentHelper>();
        ((PercentHelper)(object)helper).Percent = 0.03125;

        Assert.Equal("3.13%", helper.GetPostPercentText());
        Assert.Equal("3.13%", helper.GetMediaPercentText());
    }
}
