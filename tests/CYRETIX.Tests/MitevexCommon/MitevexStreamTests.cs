using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;
using Xunit;

namespace CYRETIX.Tests.MitevexCommon;

public class MitevexStreamTests
{
    private static async Task<HttpContext> ExecuteAsync(ActionResult result)
    {
        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        await result.ExecuteResultAsync(new ActionContext(context, new RouteData(), new ActionDescriptor()));
        context.Response.Body.Position = 0;
        return context;
    }

    [Fact]
    public async Task ProgressItemsAndFinalStatusWrittenByHttpResultAreReadBackByConsumeAsync()
    {
        var sent = new[]
        {
            new InstallProgressDto(InstallState.Requesting) { FileSizeBytes = 100, DownloadedBytes = 40, CurrentStep = "Download" },
            new InstallProgressDto(InstallState.Installing) { FileSizeBytes = 100, DownloadedBytes = 100, CurrentStep = "Setup", NotifyAppExitOnStep = "Setup" },
        };
        var result = MitevexStream.HttpResult.FromWorker<InstallProgressDto>(async channel =>
        {
            foreach (var progress in sent)
                await channel.Writer.WriteAsync(progress);
            return MitevexStatusCode.Status172ReadyToInstall;
        }, CancellationToken.None);

        var context = await ExecuteAsync(result);
        var received = new List<InstallProgressDto>();
        var status = await MitevexStream.ConsumeAsync<InstallProgressDto>(context.Response.Body, received.Add, CancellationToken.None);

        Assert.Equal(261, context.Response.StatusCode);
        Assert.Equal(MitevexStatusCode.Status172ReadyToInstall, status);
        Assert.Equal(sent, received);
    }

    [Fact]
    public async Task AWorkerThatThrowsEndsTheStreamWithAnErrorStatus()
    {
        var result = MitevexStream.HttpResult.FromWorker<InstallProgressDto>(async channel =>
        {
            await channel.Writer.WriteAsync(new InstallProgressDto(InstallState.Requesting));
            throw new InvalidOperationException("worker failed");
        }, CancellationToken.None);

        var context = await ExecuteAsync(result).WaitAsync(TimeSpan.FromSeconds(10));
        var count = 0;
        var status = await MitevexStream.ConsumeAsync<InstallProgressDto>(context.Response.Body, _ => count++, CancellationToken.None);

        Assert.Equal(1, count);
        Assert.True(status.IsErrorCode());
    }

    [Fact]
    public async Task ARawWorkerHandsOverHeadersSetAfterItStartedAndEverySegmentKeepsItsBytes()
    {
        var result = MitevexStream.HttpResult.FromWorker(async (channel, headerCallback) =>
        {
            await Task.Delay(100);
            headerCallback(new() { [MitevexHeaders.FileSizeBytes] = "4" });
            await channel.Writer.WriteAsync(new byte[] { 1, 2 });
            await channel.Writer.WriteAsync(new byte[] { 3, 4 });
            return MitevexStatusCode.OK;
        }, CancellationToken.None);

        var context = await ExecuteAsync(result);
        var buffers = new List<Memory<byte>>();
        var status = await MitevexStream.ConsumeAsync(context.Response.Body, buffers.Add, CancellationToken.None);

        Assert.Equal("4", context.Response.Headers[MitevexHeaders.FileSizeBytes]);
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffers.SelectMany(b => b.ToArray()));
    }

    [Fact]
    public void TheReaderAdvancesByTheBytesItReadForBoolsAndEnums()
    {
        var reader = new MitevexStream.MemoryReader(new byte[] { 1, (byte)InstallState.Installing, 42 });

        Assert.True(reader.TryRead(out bool flag) && flag);
        Assert.True(reader.TryRead(out InstallState state));
        Assert.True(reader.TryRead(out byte last));
        Assert.Equal((InstallState.Installing, (byte)42), (state, last));
    }
}
