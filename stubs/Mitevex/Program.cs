// Stand-in for MITEVEX, the central server that CYRETIX machines register with (not the real MITEVEX):
// a small ASP.NET Core app on loopback (default http://127.0.0.1:62100, --urls overrides) that answers the
// mitevex/v1/ calls of a CYRETIX from its data folder and checks the bearer tokens it issued.
// Options: --Mitevex:DataDir=<folder with mitevex.json and packages/>, --Mitevex:StateDir=<folder for what it keeps>.
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Mitevex;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// No appsettings.json: the test project builds this one too, and its file would take the service's place in the test output
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://127.0.0.1:62100");
var store = new MitevexStore(builder.Configuration);
builder.Services.AddSingleton(store);
// The DTOs' non-nullable members are not all sent (e.g. a machine without hardware information)
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = MitevexStore.Issuer,
        ValidAudience = MitevexStore.Audience,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(store.Catalogue.SigningKey)),
    };
    // A token is good only while the machine it was issued to is registered
    options.Events = new JwtBearerEvents
    {
        OnTokenValidated = context =>
        {
            if (!Guid.TryParse(context.Principal?.FindFirst(MitevexStore.MachineIdClaim)?.Value, out var machineId)
                || !store.Read(state => state.Registrations.ContainsKey(machineId)))
                context.Fail("The machine of this token is not registered.");
            return Task.CompletedTask;
        },
    };
});
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
