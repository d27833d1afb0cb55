/*
 * Pairs an issued token string with an expiry time span.
 */
using System;

namespace Octopus.Core.Authentication;

public record OidcToken(string Token, TimeSpan ExpiryTime);
