/*
 * Issues locally signed JWT access tokens and rotating refresh tokens for the fixed set of users
 * supplied by the hard-coded users provider, without calling a remote identity server.
 * GetUserAccessTokenAsync checks the password through the password verification service and counts
 * attempts in the login-attempts repository, applying a ten-minute lock. It then stores a refresh
 * token that RefreshAccessTokenLocal later exchanges for a new pair. Both paths build the access
 * token in GenerateToken, which combines GenerateTokenClaims and GetTokenTiming and signs with an
 * HMAC-SHA256 key read from an environment variable. Repositories are resolved from a scope
 * created per call, so they live only for that call.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;
using Flash.NorvoLio.Client.Helpers.Interfaces;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Features.LowLevel.HardcodedUsers.Abstractions;
using Flash.Utils.Serialization.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Flash.Utils.Platform.Interfaces;
using Flash.DataModel.Norvolio.Dtos;

namespace Flash.NorvoLio.Client.Services
{
    public class LocalTokenService : ILocalTokenService
    {
        /// <summary>
        /// Error code put into each failure result of the refresh path.
        /// </summary>
        private const string COMMON_ERROR = "Error";
        private readonly IHardcodedUsersProvider _hardcodedUsersProvider;
        private readonly ITokenEndpointHelper _tokenEndpointHelper;
        private readonly IJsonConverter _jsonConverter;
        /// <summary>
        /// Used to open a short-lived scope per call, from which both repositories are resolved and
        /// disposed with it.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IPasswordVerificationService _passwordVerificationService;
        private readonly IEnvironmentVariableProvider _environmentVariableProvider;

        public LocalTokenService(IHardcodedUsersProvider hardcodedUsersProvider,
            ITokenEndpointHelper tokenEndpointHelper,
            IJsonConverter jsonConverter,
            IServiceScopeFactory serviceScopeFactory,
            IPasswordVerificationService passwordVerificationService,
            IEnvironmentVariableProvider environmentVariableProvider)
        {
            _hardcodedUsersProvider = hardcodedUsersProvider;
            _tokenEndpointHelper = tokenEndpointHelper;
            _jsonConverter = jsonConverter;
            _serviceScopeFactory = serviceScopeFactory;
            _passwordVerificationService = passwordVerificationService;
            _environmentVariableProvider = environmentVariableProvider;
        }

        /// <summary>
        /// Resolves the user, checks the password and applies the lockout rules; on success returns
        /// a one-hour JWT plus a refresh token stored for three days.
        /// </summary>
        public async Task<TokenResult<TokenResponse>> GetUserAccessTokenAsync(string userName, string password)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var flashUserLoginAttemptsRepository = scope.ServiceProvider.GetRequiredService<IFlashUserLoginAttemptsRepository>();
            var flashUserTokensRepository = scope.ServiceProvider.GetRequiredService<IFlashUserTokensRepository>();

            // Exact, case-sensitive match on the user name; SingleOrDefault throws if two
            // hard-coded users share the same name.
            var user = _hardcodedUsersProvider.GetHardCodedUsers().SingleOrDefault(c => c.UserName.Equals(userName, StringComparison.InvariantCulture));
            if (user is null)
                return _tokenEndpointHelper.CreateAccessDeniedResult(ResultType.MasterGone);

            if (!_passwordVerificationService.Verify(password, user.PasswordHash))
            {
                // A failed password raises the attempt count; from the third failure on, the
                // account is reported as locked instead of as bad credentials.
                var userLoginAttempts = flashUserLoginAttemptsRepository.Increment(userName);
                if (userLoginAttempts.Attempts >= 3)
                {
                    // The lock end is set once, on the first failure that reaches the limit, and
                    // later failures do not extend it.
                    if (!userLoginAttempts.LockUntil.HasValue)
                    {
                        userLoginAttempts.LockUntil = DateTimeOffset.UtcNow.AddMinutes(10);
                        flashUserLoginAttemptsRepository.SetLockUntil(userName, userLoginAttempts.LockUntil.Value);
                    }

                    var returnValue = _tokenEndpointHelper.CreateAccessDeniedResult(ResultType.AccountLocked);
                    // Only the Minutes and Seconds parts of the remaining time are sent,
                    // serialized as JSON in ErrorDescription; right after locking, a remaining
                    // 9:59.8 becomes Minutes 9, Seconds 59.
                    var duration = userLoginAttempts.LockUntil.Value - DateTimeOffset.UtcNow;
                    var lockDuration = new LockDuration { Minutes = duration.Minutes, Seconds = duration.Seconds };
                    returnValue.Error.ErrorDescription = _jsonConverter.SerializeObject(lockDuration);
                    return returnValue;
                }

                return _tokenEndpointHelper.CreateAccessDeniedResult(ResultType.InvalidCredentials);
            }

            // A correct password is also counted before the lock check, so a right password during
            // an active lock is still refused and the remaining time is reported.
            var currentLoginAttempts = flashUserLoginAttemptsRepository.Increment(userName);
            if (currentLoginAttempts.LockUntil.HasValue && currentLoginAttempts.LockUntil.Value > DateTimeOffset.UtcNow)
            {
                var lockedResult = _tokenEndpointHelper.CreateAccessDeniedResult(ResultType.AccountLocked);
                var remaining = currentLoginAttempts.LockUntil.Value - DateTimeOffset.UtcNow;
                var remainingLock = new LockDuration { Minutes = remaining.Minutes, Seconds = remaining.Seconds };
                lockedResult.Error.ErrorDescription = _jsonConverter.SerializeObject(remainingLock);
                return lockedResult;
            }

            // Reached only when no lock is active; clears the attempt history for this user before
            // tokens are issued.
            flashUserLoginAttemptsRepository.Reset(userName);

            var writtenToken = GenerateToken(user);
            // The refresh token is "l_" followed by a new GUID and is kept for three days, while
            // the access token lasts one hour, matching ExpiresIn of 3600 seconds.
            var refreshToken = $"l_{Guid.NewGuid()}";

            await flashUserTokensRepository.CreateOrReplaceAsync(userName, refreshToken, DateTime.UtcNow.AddDays(3));

            return new TokenGrantedResult<TokenResponse>(new TokenResponse
            {
                AccessToken = writtenToken,
                Scope = "profile roles offline_access",
                ExpiresIn = 3600,
                RefreshToken = refreshToken,
                TokenType = ""
            });
        }

        /// <summary>
        /// Exchanges a stored refresh token for a new access token and a new refresh token, which
        /// is stored under the user name found in the old token.
        /// </summary>
        public async Task<TokenResult<TokenResponse>> RefreshAccessTokenLocal(string refreshToken)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var flashUserTokensRepository = scope.ServiceProvider.GetRequiredService<IFlashUserTokensRepository>();
            var userToken = await flashUserTokensRepository.GetAsync(refreshToken);
            if (userToken == null)
            {
                return new UnexpectedErrorResult<TokenResponse>(new IdentityError() { Error = COMMON_ERROR });
            }

            // A token whose expiry equals the current time exactly still passes this check.
            if (userToken.TokenExpiration < DateTime.UtcNow)
            {
                // Token is expired
                return new UnexpectedErrorResult<TokenResponse>(new IdentityError() { Error = COMMON_ERROR });
            }

            // The user is looked up again in the provider, so the new token is built from the
            // provider's current user data and roles.
            var user = _hardcodedUsersProvider.GetHardCodedUsers().SingleOrDefault(e => e.UserName.Equals(userToken.Login, StringComparison.InvariantCulture));
            if (user is null)
                return null;

            var writtenToken = GenerateToken(user);

            var newRefreshToken = "l_" + Guid.NewGuid().ToString();

            await flashUserTokensRepository.CreateOrReplaceAsync(user.UserName, newRefreshToken, DateTime.UtcNow.AddDays(3));

            return new TokenGrantedResult<TokenResponse>(new TokenResponse
            {
                AccessToken = writtenToken,
                Scope = "profile roles offline_access",
                ExpiresIn = 3600,
                RefreshToken = newRefreshToken,
                TokenType = ""
            });
        }

        /// <summary>
        /// Builds and serializes a JWT with issuer "local" and audience "localAudience", valid from
        /// now for one hour.
        /// </summary>
        private string GenerateToken(MigrationUser user)
        {
            var (notBefore, expires) = GetTokenTiming(1);
            var claims = GenerateTokenClaims(user);

            // The signing key is the UTF-8 bytes of the FLASH_RANDOM_CODE environment variable;
            // with HMAC-SHA256 the same bytes are needed to verify the signature.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_environmentVariableProvider.GetEnvironmentVariable("FLASH_RANDOM_CODE")));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            var token = new JwtSecurityToken(
                issuer: "local",
                audience: "localAudience",
                claims: claims,
                notBefore: notBefore,
                expires: expires,
                signingCredentials: creds);

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Puts the user name into several name claims, including first_name and last_name. Each
        /// role is emitted twice, once under the long role claim type and once as "role", so both
        /// claim forms carry it.
        /// </summary>
        private Claim[] GenerateTokenClaims(MigrationUser user)
        {
            // A user with no Id gets a new GUID on every call, so sub and user_id differ from one
            // token to the next for that user.
            var userId = string.IsNullOrEmpty(user.Id) ? Guid.NewGuid().ToString() : user.Id;
            var claims = new List<Claim>
            {
                new Claim("user_name", user.UserName),
                new Claim("name", user.UserName),
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.UserName),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(JwtRegisteredClaimNames.Iss, "local"),
                new Claim(JwtRegisteredClaimNames.Sub, userId),
                new Claim("user_id", userId),
                new Claim("first_name", user.UserName),
                new Claim("last_name", user.UserName)
            };

            foreach (var role in user.RoleNames)
            {
                claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", role));
            }

            foreach (var role in user.RoleNames)
            {
                claims.Add(new Claim("role", role));
            }

            return claims.ToArray();
        }

        /// <summary>
        /// Returns a window starting at the current UTC time; for 1 hour, a start of 10:00 gives
        /// 10:00 to 11:00.
        /// </summary>
        private (DateTime notBefore, DateTime notAfter) GetTokenTiming(int jwtDurationInHours)
        {
            var notBefore = DateTime.UtcNow;
            var expires = notBefore.AddHours(jwtDurationInHours);
            return (notBefore, expires);
        }
    }
}
