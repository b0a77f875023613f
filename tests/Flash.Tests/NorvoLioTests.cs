using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Suite;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Repositories.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using SuiteServer;

namespace Flash.Tests;

/// <summary>
/// Tests in this collection share one FlashHost fixture, and xUnit does not run them in parallel
/// with each other.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class NorvoLioTests
{
    private readonly FlashHost _host;

    public NorvoLioTests(FlashHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task BuiltInUserGetsALocalTokenThatSchemeLocalAcceptsOnlyForItsPermissions()
    {
        var localTokens = Service<ILocalTokenService>();
        // Assert.IsType fails the test unless the result is a granted token, and it gives back the
        // typed result so Value can be read.
        var service = Assert.IsType<TokenGrantedResult<TokenResponse>>(await localTokens.GetUserAccessTokenAsync("DPCRService", "Service-1234"));
        var labOperator = Assert.IsType<TokenGrantedResult<TokenResponse>>(await localTokens.GetUserAccessTokenAsync("Operator", "Operator-1234"));

        Assert.True((await AuthorizeAsync(service.Value.AccessToken, NorvoLioPermission.Maintenance)).Succeeded);
        Assert.True((await AuthorizeAsync(labOperator.Value.AccessToken, NorvoLioPermission.RunTask)).Succeeded);
        // The operator is authenticated but lacks Maintenance, so the evaluator answers Forbidden
        // (403) rather than Challenged.
        Assert.True((await AuthorizeAsync(labOperator.Value.AccessToken, NorvoLioPermission.Maintenance)).Forbidden);
    }

    [Fact]
    public async Task WrongPasswordsAreRefusedAndTheThirdLocksTheUser()
    {
        // Earlier failed logins by other tests would count toward the lock. The finally resets
        // again so the locked account does not leak into later tests that log in as Operator.
        ResetLoginAttempts("Operator");
        try
        {
            var localTokens = Service<ILocalTokenService>();
            Assert.Equal("InvalidCredentials", (await localTokens.GetUserAccessTokenAsync("Operator", "wrong")).Error.Error);
            Assert.Equal("InvalidCredentials", (await localTokens.GetUserAccessTokenAsync("Operator", "wrong")).Error.Error);

            var locked = await localTokens.GetUserAccessTokenAsync("Operator", "wrong");
            Assert.Equal("AccountLocked", locked.Error.Error);
            // ErrorDescription is itself JSON, and its Minutes value is the remaining lock time.
            Assert.Equal(9, JObject.Parse(locked.Error.ErrorDescription).Value<int>("Minutes"));
            // While locked, even the correct password is refused with AccountLocked.
            Assert.Equal("AccountLocked", (await localTokens.GetUserAccessTokenAsync("Operator", "Operator-1234")).Error.Error);
        }
        finally
        {
            ResetLoginAttempts("Operator");
        }
    }

    [Fact]
    public async Task NorvoLioStandInIsHealthyAndSchemeNorvoLioChecksThePermissionsOfItsTokens()
    {
        var cache = Service<ICacheService>();
        // The host comes from StandInCertificate, so the certificate's IP entry matches the
        // address. The port comes from the cached NorvoLio settings, which is where the instrument
        // will look.
        string address = $"https://{StandInCertificate.Host}:{cache.GetNorvoLioSettingsConfigJson().HttpsPortNumber}";
        await using WebApplication norvoLio = SuiteServerApp.Create(new[]
        {
            "--urls", address,
            "--Kestrel:Certificates:Default:Path", StandInCertificate.CertificatePath,
            "--Kestrel:Certificates:Default:KeyPath", StandInCertificate.KeyPath
        });
        await norvoLio.StartAsync();

        // The cached settings are kept here so the finally can put them back, whatever the test
        // outcome.
        var shipped = cache.GetConfigCacheItem<SuiteConnectionSettings>(ConfigCacheKey.SuiteConnectionSettings);
        cache.SetConfigCacheItem(ConfigCacheKey.SuiteConnectionSettings, new SuiteConnectionSettings { Url = $"{address}/instrument/v1/" });
        var bearerOptions = Service<IOptionsMonitorCache<JwtBearerOptions>>();
        bearerOptions.TryRemove("scheme-norvolio");
        try
        {
            Assert.True((await Service<INorvoLioHealthService>().GetAsync()).Entries.MasterStatus.IsHealthy);
            Assert.NotEmpty(await Service<ITokenStore>().GetAccessTokenAsync("application"));

            using var client = new HttpClient { BaseAddress = new Uri(address) };
            Assert.True((await AuthorizeAsync(await PasswordTokenAsync(client, "labmanager"), NorvoLioPermission.Maintenance)).Succeeded);
            Assert.True((await AuthorizeAsync(await PasswordTokenAsync(client, "guest"), NorvoLioPermission.Maintenance)).Forbidden);
        }
        finally
        {
            Service<ITokenStore>().ClearTokenStore();
            cache.SetConfigCacheItem(ConfigCacheKey.SuiteConnectionSettings, shipped);
            bearerOptions.TryRemove("scheme-norvolio");
        }
    }

    /// <summary>
    /// This resolves from the root provider. Scoped services need a scope, as AuthorizeAsync and
    /// ResetLoginAttempts create.
    /// </summary>
    private T Service<T>() => _host.App.Services.GetRequiredService<T>();

    /// <summary>
    /// What the authorization middleware decides for an endpoint carrying [NorvoLioAuthorization(permission)]
    /// (Forbidden = 403).
    /// </summary>
    private async Task<PolicyAuthorizationResult> AuthorizeAsync(string token, NorvoLioPermission permission)
    {
        // Each call gets its own scope, so scoped authentication services are fresh and are
        // disposed with it.
        using var scope = _host.App.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Headers.Authorization = $"Bearer {token}";
        context.User = (await context.AuthenticateAsync()).Principal ?? context.User; // as UseAuthentication does
        // The policy carries the requirements the attribute would put on an endpoint, plus an
        // authenticated user.
        var policy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser()
            .AddRequirements(new NorvoLioAuthorizationAttribute(permission).GetRequirements().ToArray()).Build();
        var evaluator = scope.ServiceProvider.GetRequiredService<IPolicyEvaluator>();
        // The result is Succeeded when the requirements hold, Challenged when no valid token
        // authenticated the user, and Forbidden when an authenticated user fails a requirement.
        return await evaluator.AuthorizeAsync(policy, await evaluator.AuthenticateAsync(policy, context), context, null);
    }

    private void ResetLoginAttempts(string userName)
    {
        using var scope = _host.App.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IFlashUserLoginAttemptsRepository>().Reset(userName);
    }

    private static async Task<string> PasswordTokenAsync(HttpClient client, string user)
    {
        using var response = await client.PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = user, ["password"] = user
        }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync()).Value<string>("access_token");
    }
}

/// <summary>
/// The NorvoLio stand-in's https certificate, for a loopback address of its own (so that runs side by side do not
/// share NorvoLio's port). It is written, when the tests load, to the folder flash.runsettings names in SSL_CERT_DIR,
/// which makes it trusted in this test process only.
/// </summary>
internal static class StandInCertificate
{
    public static readonly string Host = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 256)}.{Random.Shared.Next(2, 255)}";

    public static string CertificatePath => Path.Combine(AppContext.BaseDirectory, "StandInTrust", "norvolio.pem");

    public static string KeyPath => Path.Combine(AppContext.BaseDirectory, "norvolio-key.pem");

    [ModuleInitializer]
    internal static void Write()
    {
        using var key = RSA.Create(2048);
        // The address goes into both the subject and an IP subject alternative name, because TLS
        // clients match IP hosts against the alternative names.
        var request = new CertificateRequest($"CN={Host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(Host));
        request.CertificateExtensions.Add(names.Build());
        // Validity runs from one day before to one day after creation, so small clock differences
        // and long runs stay inside it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        // Only the certificate goes into the trust folder. The private key is written one level
        // up, in the base directory.
        Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath)!);
        File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());
        File.WriteAllText(KeyPath, key.ExportPkcs8PrivateKeyPem());
    }
}
