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
}
