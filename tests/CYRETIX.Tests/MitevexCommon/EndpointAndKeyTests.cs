using System.Text.Json;
using MITEVEX.Common.Authentication;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Serilog;
using Destructurama;
using Xunit;

namespace CYRETIX.Tests.MitevexCommon;

public class EndpointAndKeyTests
{
    [Theory]
    [InlineData("parent-host", "http://parent-host:62110/cyretix/v1/")]
    [InlineData("http://parent-host:8080/some/path", "http://parent-host:8080/cyretix/v1/")]
    public void ParentUriIsBuiltFromTheFormsAUserTypes(string typed, string expected)
    {
        var parentUri = MitevexEndpointManager.BuildCyretixParentUri(new Uri(typed, UriKind.RelativeOrAbsolute));

        Assert.Equal(expected, parentUri.ToString());
        Assert.Equal(parentUri, new MitevexEndpointManager("http://127.0.0.1:62100", MitevexEndpointManager.Origin(parentUri)).CyretixParentUri);
    }

    [Fact]
    public void TheMitevexControllerUriFromAnAddressWithoutScheme()
    {
        var endpoints = new MitevexEndpointManager("127.0.0.1:62100/", null);

        Assert.Equal("http://127.0.0.1:62100/mitevex/v1/", endpoints.MitevexControllerUri!.ToString());
        Assert.Null(endpoints.CyretixParentUri);
    }

    [Fact]
    public void AKeyMadeByAClientIsValidAfterTravellingAsJson()
    {
        var key = JsonSerializer.Deserialize<CyretixKey>(JsonSerializer.Serialize(CyretixKey.Create()));
        Assert.True(CyretixKey.IsValid(key));
    }

    [Fact]
    public void ForgedStaleOrMissingKeysAreInvalid()
    {
        var key = CyretixKey.Create();

        Assert.False(CyretixKey.IsValid(null));
        Assert.False(CyretixKey.IsValid(new CyretixKey { Timestamp = key.Timestamp, Nonce = "other", Signature = key.Signature }));
        Assert.False(CyretixKey.IsValid(new CyretixKey { Timestamp = key.Timestamp - 600_000, Nonce = key.Nonce, Signature = key.Signature }));
        Assert.False(CyretixKey.IsValid(new CyretixKey()));
    }

    [Fact]
    public void TheMachineSecretOfARegistrationIsNotLogged()
    {
        // The service's Serilog settings destructure with the attributes (appsettings.json: UsingAttributes)
        var logger = new LoggerConfiguration().Destructure.UsingAttributes().CreateLogger();
        logger.BindProperty("RegistrationInformation", new RegistrationInformationDto(new EntityDto(7, 70, "Farm"), Guid.NewGuid(), "the-secret"), true, out var property);

        Assert.Contains("Farm", property!.Value.ToString());
        Assert.DoesNotContain("the-secret", property.Value.ToString());
    }
}
