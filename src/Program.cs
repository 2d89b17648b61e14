/*
 * Sets up OpenID Connect sign-in with Microsoft.Identity.Web, keeps each user's tokens in an
 * in-memory cache, and registers a GraphServiceClient created once per request scope. The client
 * hands every Graph request to TokenAcquisitionAuthenticationProvider, which gets the signed-in
 * user's access token for the configured scopes and adds it as a bearer header.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Web;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

var builder = WebApplication.CreateBuilder(args);
// The setting holds space-separated scopes, so "User.Read Mail.Read" gives two; the same array
// goes to token acquisition and to the Graph provider.
var scopes = builder.Configuration["DownstreamApi:Scopes"].Split(' ');

builder.Services.AddAuthentication(OpenIdConnectDefaults.AuthenticationScheme)
    .AddMicrosoftIdentityWebApp(builder.Configuration.GetSection("AzureAd"))
    .EnableTokenAcquisitionToCallDownstreamApi(scopes)
    .AddInMemoryTokenCaches();
builder.Services.AddScoped(services => new GraphServiceClient(
    new TokenAcquisitionAuthenticationProvider(services.GetRequiredService<ITokenAcquisition>(), scopes),
    builder.Configuration["DownstreamApi:BaseUrl"]));
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddControllers();

var app = builder.Build();
app.UseExceptionHandler("/Account/Error");
app.UseStaticFiles();
app.UseSession();
// Authentication runs before authorization so that authorization sees the signed-in user; session
// comes earlier so controllers can use session state.
app.UseAuthentication();
app.UseAuthorization();
app.MapDefaultControllerRoute();
app.Run();

// Gives each Graph request the signed-in user's token; a MicrosoftIdentityWebChallengeUserException
// from it reaches [AuthorizeForScopes], which turns it into a new sign-in.
class TokenAcquisitionAuthenticationProvider(ITokenAcquisition tokenAcquisition, IEnumerable<string> scopes)
    : IAuthenticationProvider
{
    public async Task AuthenticateRequestAsync(RequestInformation request,
        Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        request.Headers.Add("Authorization", "Bearer " + await tokenAcquisition.GetAccessTokenForUserAsync(scopes));
    }
}
