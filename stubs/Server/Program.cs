// Stand-in for the Cytenia service, which can't be had here: the app site, each workspace's sign-in
// site and the API, over HTTPS on 127.0.0.1:443, from data.json in the folder it starts in.
// Settings: CertFile and KeyFile (PEM, for *.cytenia.com); TokenMinutes, the tokens' lifetime (60).
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

const string Api = "api.cytenia.com";

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(config["CertFile"]!, config["KeyFile"]!))));
var app = builder.Build();

JsonArray workspaces = JsonNode.Parse(File.ReadAllText("data.json"))!["workspaces"]!.AsArray();
double minutes = config.GetValue("TokenMinutes", 60.0);
var key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };

JsonNode? Find(string name) => workspaces.FirstOrDefault(w => (string?)w!["name"] == name);

string Site(string name) => $"https://{name}.cytenia.com";

string Issue(string email, string workspace) => handler.WriteToken(new JwtSecurityToken(
    claims: [new Claim("sub", email), new Claim("workspace", workspace)],
    expires: DateTime.UtcNow.AddMinutes(minutes),
    signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));

// The request's Bearer token when its signature and expiry hold, else null.
JwtSecurityToken? Valid(HttpRequest request)
{
    string auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer "))
    {
        return null;
    }
    try
    {
        handler.ValidateToken(auth["Bearer ".Length..], new TokenValidationParameters
        {
            IssuerSigningKey = key,
            ValidateIssuer = false,
            ValidateAudience = false,
            ClockSkew = TimeSpan.Zero
        }, out SecurityToken token);
        return (JwtSecurityToken)token;
    }
    catch (SecurityTokenException)
    {
        return null;
    }
}

string Claim(JwtSecurityToken token, string type) => token.Claims.First(c => c.Type == type).Value;

// An API call needs a valid token (else 401) sent from its workspace's site (else 403).
IResult Checked(HttpRequest request, Func<JsonNode, IResult> answer)
{
    JwtSecurityToken? token = Valid(request);
    if (token == null)
    {
        return Results.Unauthorized();
    }
    string name = Claim(token, "workspace");
    if (request.Headers.Origin != Site(name))
    {
        return Results.StatusCode(403);
    }
    return answer(Find(name)!);
}

app.MapGet("/", () => Results.Content("<!DOCTYPE html><title>Cytenia</title>", "text/html"));

app.MapGet("/v1/workspaces/name/{name}", (string name) =>
    Find(name) == null ? Results.NotFound() : Results.Json(new { name, url = Site(name) })).RequireHost(Api);

app.MapPost("/auth/session", (HttpContext context, Login login) =>
{
    string name = context.Request.Host.Host.Split('.')[0];
    bool known = Find(name)?["users"]!.AsArray()
        .Any(u => (string?)u!["email"] == login.Email && (string?)u["password"] == login.Password) == true;
    if (!known)
    {
        return Results.Unauthorized();
    }
    context.Response.Cookies.Append("access_token", Issue(login.Email, name), new CookieOptions { Secure = true, HttpOnly = true });
    return Results.Ok();
});

app.MapGet("/auth/refresh", (HttpRequest request) =>
{
    JwtSecurityToken? token = Valid(request);
    return token == null ? Results.Unauthorized()
        : Results.Json(new { accessToken = Issue(Claim(token, "sub"), Claim(token, "workspace")) });
});

app.MapGet("/v1/accounts", (HttpRequest request, string? search, int? limit, int? startIndex) => Checked(request, workspace =>
    Results.Json(new
    {
        accounts = workspace["accounts"]!.AsArray()
            .Where(a => new[] { "name", "username", "provider" }
                .Any(field => ((string?)a![field] ?? "").Contains(search ?? "", StringComparison.OrdinalIgnoreCase)))
            .Skip((startIndex ?? 1) - 1)
            .Take(limit ?? int.MaxValue)
            .Select(a => new
            {
                id = (string?)a!["id"],
                name = (string?)a["name"],
                username = (string?)a["username"],
                provider = (string?)a["provider"],
                status = (string?)a["status"]
            })
    }))).RequireHost(Api);

// An account's password, when its data has one (even null), is one "password" change set whose
// ciphertext is Base64 of the UTF-8 JSON {"password": ...}.
app.MapGet("/v1/accounts/{id}/secrets", (HttpRequest request, string id) => Checked(request, workspace =>
{
    JsonObject? account = workspace["accounts"]!.AsArray().FirstOrDefault(a => (string?)a!["id"] == id)?.AsObject();
    if (account == null)
    {
        return Results.NotFound();
    }
    var changeSets = new JsonArray();
    if (account.TryGetPropertyValue("password", out JsonNode? password))
    {
        string secret = new JsonObject { ["password"] = password?.DeepClone() }.ToJsonString();
        changeSets.Add(new JsonObject
        {
            ["id"] = id,
            ["bundle"] = "password",
            ["changesJwe"] = new JsonObject { ["ciphertext"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)) }
        });
    }
    return Results.Json(new JsonObject { ["changeSets"] = changeSets });
})).RequireHost(Api);

app.Run();

record Login(string Email, string Password);
