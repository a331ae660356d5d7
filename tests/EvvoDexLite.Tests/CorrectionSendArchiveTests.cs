/*
 * Checks the obsolete text overload of Append: the text OK maps to Success, while an error text
 * gives Unknown rather than a failure code.
 */
using EvvoDex.Models;
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

public class CorrectionSendArchiveTests
{
    [Fact]
    public void Text_result_is_a_success_only_when_it_says_so()
    {
        var archive = new CorrectionSendArchiveService();
#pragma warning disable CS0618 // the text form older callers used
        var failed = archive.Append(DateTime.Now, "1", 10m, "Ошибка: invalid token", "");
        var sent = archive.Append(DateTime.Now, "2", 10m, "OK", "");
#pragma warning restore CS0618

        Assert.Equal(CorrectionSendResult.Unknown, failed!.ResultCode);
        Assert.Equal(CorrectionSendResult.Success, sent!.ResultCode);
    }
}
