using System.IO.Compression;
using System.Text.Json;
using CYRETIX.Common.Installation;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Installation.Models;
using MITEVEX.Common.Models;
using Xunit;

namespace CYRETIX.Tests.Common;

public class AipInstallerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cyretix-aip-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A step that appends its text to out.txt in the extracted package folder, then exits with exitCode.
    private static object Step(string name, string text, int exitCode = 0, object[]? onSuccess = null, object[]? onFailure = null,
        InstallStepFailureContinuationOption option = InstallStepFailureContinuationOption.Abort) => new
    {
        Name = name,
        Type = InstallStepType.Process,
        Value = new { FileName = "/bin/sh", SilentArguments = $"-c \"echo {text} >> '[$ExDir]/out.txt'; exit {exitCode}\"" },
        OnSuccess = onSuccess,
        OnFailure = onFailure,
        FailureContinuationOption = option
    };

    private async Task<(MitevexStatusCode Status, string[] Output, List<InstallProgressDto> Progress)> InstallAsync(params object[] steps)
    {
        string packagePath = Path.Combine(_dir, "Product_1.0.0.0.aip");
        string source = Directory.CreateDirectory(Path.Combine(_dir, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "procedure.json"), JsonSerializer.Serialize(new
        {
            ProcedureVersion = 1, PackageId = Guid.NewGuid(), ProductId = 5, ProductVersion = "1.0.0.0",
            ExecutionType = InstallPackageExecutionType.Silent,
            InstallVariables = new[] { new InstallVariable("Name", "procedure") },
            Steps = steps
        }));
        ZipFile.CreateFromDirectory(source, packagePath);

        var request = new InstallRequestDto(new InstallPackageInformationDto { PackageId = Guid.NewGuid(), FilePath = packagePath });
        var progress = new List<InstallProgressDto>();
        var status = await AipInstaller.InstallAsync("InstallAgent", request, [new InstallVariable("Greeting", "hello")], p =>
        {
            progress.Add(p);
            return Task.CompletedTask;
        });

        string output = Path.Combine(_dir, "Product_1.0.0.0", "out.txt");
        return (status, File.Exists(output) ? File.ReadAllLines(output) : [], progress);
    }

    [Fact]
    public async Task Install_RunsStepsAndOnSuccessSteps_WithVariablesFilledIn()
    {
        var (status, output, progress) = await InstallAsync(
            Step("A", "[$Greeting]", onSuccess: [Step("A1", "[Name]")]),
            Step("B", "[$PrdVs]"));

        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(["hello", "procedure", "1.0.0.0"], output);
        Assert.Equal(["A", "A1", "B", null], progress.Select(p => p.CurrentStep));
        Assert.Equal(InstallState.Complete, progress[^1].InstallState);
    }

    [Theory]
    [InlineData(InstallStepFailureContinuationOption.Abort, MitevexStatusCode.Failure, new[] { "rollback" })]
    [InlineData(InstallStepFailureContinuationOption.Continue, MitevexStatusCode.OK, new[] { "rollback", "next" })]
    public async Task Install_FailedStep_RunsOnFailureStepsThenFollowsItsContinuationOption(
        InstallStepFailureContinuationOption option, MitevexStatusCode expectedStatus, string[] expectedOutput)
    {
        var (status, output, _) = await InstallAsync(
            Step("F", "failing", exitCode: 3, onSuccess: [Step("S", "success")], onFailure: [Step("R", "rollback")], option: option),
            Step("N", "next"));

        Assert.Equal(expectedStatus, status);
        Assert.Equal(["failing", .. expectedOutput], output);
    }
}
