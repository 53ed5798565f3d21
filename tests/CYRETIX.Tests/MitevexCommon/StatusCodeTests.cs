using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using Xunit;

namespace CYRETIX.Tests.MitevexCommon;

public class StatusCodeTests
{
    [Fact]
    public void OnlyFailuresCountAsErrorsAndOnly2xxAsSuccess()
    {
        MitevexStatusCode[] successes = [MitevexStatusCode.Success, MitevexStatusCode.NoContent, MitevexStatusCode.OK_NoAction,
            MitevexStatusCode.OK_NotConfigured, MitevexStatusCode.NothingToDo, MitevexStatusCode.Installation_RequestedInstallation,
            MitevexStatusCode.Success_Record_Not_Added, MitevexStatusCode.DatabaseRecordDidNotChange];
        MitevexStatusCode[] neither = [MitevexStatusCode.Status172ReadyToInstall, MitevexStatusCode.Error_Aborted, MitevexStatusCode.BlockedByProcessInterval];
        MitevexStatusCode[] errors = [MitevexStatusCode.Unauthorized, MitevexStatusCode.NotFound, MitevexStatusCode.DownloadAlreadyInProgress,
            MitevexStatusCode.Status600UnknownError, MitevexStatusCode.ServiceSideTermination, MitevexStatusCode.CyretixNotConfigured];

        Assert.All(successes, s => Assert.True(s.IsSuccessStatusCode() && !s.IsErrorCode(), s.ToLogString()));
        Assert.All(neither, s => Assert.False(s.IsSuccessStatusCode() || s.IsErrorCode(), s.ToLogString()));
        Assert.All(errors, s => Assert.True(s.IsErrorCode() && !s.IsSuccessStatusCode(), s.ToLogString()));
    }

    [Fact]
    public void EveryValueIsAThreeDigitHttpCodeOtherThanTheStreamStatus()
    {
        Assert.All(Enum.GetValues<MitevexStatusCode>(), s => Assert.InRange((int)s, 100, 999));
        Assert.DoesNotContain(Enum.GetValues<MitevexStatusCode>(), s => (int)s == 261);
        Assert.Equal(MitevexStatusCode.CYRETIX_Busy_ActiveInstallOperation, MitevexStatusCode.DownloadAlreadyInProgress);
        Assert.Equal("705 ", MitevexStatusCode.CyretixNotConfigured.ToLogString()[..4]);
    }
}
