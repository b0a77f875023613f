/*
 * Signs RS256 JWTs with an RSA key made once per process, so tokens from an earlier run no longer
 * verify. Discovery and each token take the issuer from the request's scheme and host, and tokens
 * expire after 3600 seconds.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SuiteServer;

/// <summary>
/// NorvoLio, the lab's identity server on the Suite host (the instrument calls it over https on its HttpsPortNumber):
/// GET health/local, the token endpoint (client_credentials for the instrument, password for the test users below),
/// and the discovery document with the signing key that the instrument's "scheme-norvolio" bearer scheme reads.
/// User tokens carry the users' permissions as "role" claims (NorvoLioPermission names).
/// </summary>
public static class NorvoLioEndpoints
{
    private const string Audience = "flash";
    private const string KeyId = "norvolio-stand-in";
    private static readonly RSA SigningKey = RSA.Create(2048);

    // user name -> (password, permissions)
    private static readonly IReadOnlyDictionary<string, (string Password, string[] Permissions)> Users =
        new Dictionary<string, (string, string[])>
        {
            ["labmanager"] = ("labmanager", new[] { "CSW_USER_LOGIN", "RunTask", "SettingsAccess", "ChangeSettings", "Maintenance", "ManageBarcodes",
                "LibraryTubePartialUnloading", "OverrideDrawerStatus", "RW_CREATE_NEW_PLATE", "RW_EDIT_PLATE_INFO", "RW_LOAD_PLATE",
                "R_LINK_SUITE_PLATE", "RW_PLATE_UPLOAD", "RW_PLATE_RELOAD", "ViewScheduled", "Schedule" }),
            ["guest"] = ("guest", new[] { "CSW_USER_LOGIN" })
        };

    public static void MapNorvoLio(this WebApplication app)
    {
        app.MapGet("/health/local", () => new { entries = new { masterStatus = new { isHealthy = true } } });

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            string issuer = Issuer(request);
            return new { issuer, jwks_uri = $"{issuer}/.well-known/openid-configuration/jwks", token_endpoint = $"{issuer}/connect/token" };
        });

        app.MapGet("/.well-known/openid-configuration/jwks", () =>
        {
            RSAParameters key = SigningKey.ExportParameters(false);
            return new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } };
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            string grant = form["grant_type"];
            // Only client_id is checked, with no client secret, whereas OAuth 2.0 has the token
            // endpoint authenticate the client for this grant.
            if (grant == "client_credentials" && form["client_id"] == "application")
            {
                return TokenResponse(request, "application", Array.Empty<string>());
            }

            if (grant == "password" && Users.TryGetValue(form["username"].ToString(), out var user) && user.Password == form["password"])
            {
                return TokenResponse(request, form["username"], user.Permissions);
            }

            return Results.BadRequest(new { error = grant is "client_credentials" or "password" ? "invalid_grant" : "unsupported_grant_type" });
        });
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static IResult TokenResponse(HttpRequest request, string subject, string[] permissions)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new Dictionary<string, object>
        {
            ["iss"] = Issuer(request), ["aud"] = Audience, ["sub"] = subject, ["name"] = subject,
            ["role"] = permissions, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600
        };
        string unsigned = $"{Encode(new { alg = "RS256", typ = "JWT", kid = KeyId })}.{Encode(payload)}";
        byte[] signature = SigningKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Results.Json(new { access_token = $"{unsigned}.{Base64Url.EncodeToString(signature)}", expires_in = 3600, token_type = "Bearer", scope = "profile roles" });
    }

    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
}
