/*
 * Hands the token provider to Kiota's base bearer provider, which sets Authorization headers.
 */
using Microsoft.Kiota.Abstractions.Authentication;

namespace JalveBex.Core.Infrastructure.Cloud;


public class CloudBearerTokenAuthenticationProvider(
    IAccessTokenProvider accessTokenProvider) : BaseBearerTokenAuthenticationProvider(accessTokenProvider);
