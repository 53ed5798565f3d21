using CYRETIX.Common.Ipc;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using Xunit;

namespace CYRETIX.Tests.Common;

public class IpcControllerTests
{
    [Fact]
    public async Task Request_IsAnsweredByTheControllerServingThePipe()
    {
        string pipe = "CyretixTestIpc" + Guid.NewGuid().ToString("N");
        var host = new IpcController<InstallRequestDto, InstallProgressDto>(pipe);
        using var stop = new CancellationTokenSource();
        Guid? received = null;
        Task serving = host.ServeAsync((request, respond) =>
        {
            received = request.PackageId;
            respond(new InstallProgressDto(InstallState.Installing) { CurrentStep = "one" });
            respond(new InstallProgressDto(InstallState.Installing) { CurrentStep = "two" });
            return Task.FromResult(MitevexStatusCode.Error_Aborted);
        }, stop.Token);

        var packageId = Guid.NewGuid();
        var steps = new List<string?>();
        var status = await new IpcController<InstallRequestDto, InstallProgressDto>(pipe)
            .SendMessageAsync(new InstallRequestDto(packageId), progress => steps.Add(progress?.CurrentStep));

        stop.Cancel();
        await serving;
        Assert.Equal(MitevexStatusCode.Error_Aborted, status);
        Assert.Equal(packageId, received);
        Assert.Equal(["one", "two"], steps);
    }
}
