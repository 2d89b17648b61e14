// Stand-in, for development and tests only, for the OpenID Connect identity provider (v2.0 endpoints
// under {Instance}{TenantId}/) and the Graph API, answering from directory.json; no passwords.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
var directory = JsonNode.Parse(File.ReadAllText("directory.json"));
var tenant = (string)directory["organization"]["id"];
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "stub" };
var tokens = new JsonWebTokenHandler();
var codes = new ConcurrentDictionary<string, (JsonNode User, string Nonce)>();
var root = $"{app.Configuration["Urls"]}/{tenant}";

JsonNode User(string claim, string value) => directory["users"].AsArray().FirstOrDefault(user => (string)user[claim] == value);
string ClientInfo(JsonNode user) => Base64UrlEncoder.Encode(JsonSerializer.Serialize(new { uid = (string)user["id"], utid = tenant }));
string Token(string audience, Dictionary<string, object> claims) => tokens.CreateToken(new SecurityTokenDescriptor
{
    Issuer = root + "/v2.0", Audience = audience, Claims = claims, Expires = DateTime.UtcNow.AddHours(1),
    SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
});
IResult Page(string body) => Results.Content("<!DOCTYPE html><title>Sign in</title>" + body, "text/html");
IResult SignInForm(string message) => Page(message + "<form method=post><input name=username><button>Sign in</button></form>");

app.MapGet($"/{tenant}/v2.0/.well-known/openid-configuration", () => Results.Json(new
{
    issuer = root + "/v2.0",
    authorization_endpoint = root + "/oauth2/v2.0/authorize",
    token_endpoint = root + "/oauth2/v2.0/token",
    end_session_endpoint = root + "/oauth2/v2.0/logout",
    jwks_uri = root + "/discovery/v2.0/keys"
}));
var rsa = key.Rsa.ExportParameters(false);
app.MapGet($"/{tenant}/discovery/v2.0/keys", () => Results.Json(new
{
    keys = new[] { new { kty = "RSA", use = "sig", kid = key.KeyId, n = Base64UrlEncoder.Encode(rsa.Modulus), e = Base64UrlEncoder.Encode(rsa.Exponent) } }
}));

// The form ignores client_id, redirect_uri and every other query parameter, whereas the Microsoft
// identity platform rejects an unregistered client or redirect URI.
app.MapGet($"/{tenant}/oauth2/v2.0/authorize", () => SignInForm("User name:"));
app.MapPost($"/{tenant}/oauth2/v2.0/authorize", async (HttpRequest request) =>
{
    var user = User("userPrincipalName", (await request.ReadFormAsync())["username"]);
    if (user == null)
    {
        return SignInForm("Unknown user. User name:");
    }
    var code = Guid.NewGuid().ToString("N");
    codes[code] = (user, request.Query["nonce"]);
    // response_mode=form_post: the page posts code, state and client_info to the redirect_uri.
    return Page($"<body onload=document.forms[0].submit()><form method=post action=\"{WebUtility.HtmlEncode(request.Query["redirect_uri"])}\">"
        + $"<input name=code value=\"{code}\"><input name=state value=\"{WebUtility.HtmlEncode(request.Query["state"])}\">"
        + $"<input name=client_info value=\"{ClientInfo(user)}\"><button>Continue</button></form>");
});
app.MapPost($"/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Only the code is checked; client_id, client secret and redirect_uri go unverified, unlike
    // the Microsoft identity platform, and a refresh_token grant, which carries no code, always
    // gets invalid_grant.
    if (!codes.TryRemove(form["code"].ToString(), out var grant))
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }
    var (user, id) = (grant.User, (string)grant.User["id"]);
    return Results.Json(new
    {
        token_type = "Bearer",
        scope = form["scope"].ToString(),
        expires_in = 3600,
        id_token = Token(form["client_id"], new Dictionary<string, object>
        {
            ["tid"] = tenant, ["oid"] = id, ["sub"] = id, ["nonce"] = grant.Nonce, ["name"] = (string)user["displayName"],
            ["preferred_username"] = (string)user["userPrincipalName"], ["groups"] = user["groups"].AsArray().Select(group => (string)group).ToArray()
        }),
        access_token = Token("graph", new Dictionary<string, object> { ["tid"] = tenant, ["oid"] = id }),
        refresh_token = Guid.NewGuid().ToString("N"),
        client_info = ClientInfo(user)
    });
});
app.MapGet($"/{tenant}/oauth2/v2.0/logout", (HttpRequest request) =>
    Results.Redirect(QueryHelpers.AddQueryString(request.Query["post_logout_redirect_uri"], "state", request.Query["state"])));

// Graph answers for the user whose oid is in a bearer token that this stand-in signed.
void Graph(string path, Func<JsonNode, object> answer) => app.MapGet("/v1.0/" + path, async (HttpRequest request) =>
{
    var result = await tokens.ValidateTokenAsync(request.Headers.Authorization.ToString().Replace("Bearer ", ""),
        new TokenValidationParameters { IssuerSigningKey = key, ValidAudience = "graph", ValidateIssuer = false });
    return result.IsValid ? Results.Json(answer(User("id", (string)result.Claims["oid"]))) : Results.Unauthorized();
});
Graph("me", user => new { id = user["id"], displayName = user["displayName"], userPrincipalName = user["userPrincipalName"] });
Graph("organization", user => new { value = new[] { directory["organization"] } });
Graph("me/memberOf", user => new
{
    value = directory["groups"].AsArray().Where(group => user["groups"].AsArray().Any(id => (string)id == (string)group["id"]))
});
app.Run();
