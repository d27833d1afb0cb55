/*
 * Pairs a signed token string with its lifetime, given as a duration.
 */
using System;

namespace Octopus.Core.Authentication;

public record AccessToken(string Token, TimeSpan ExpiryTime);
