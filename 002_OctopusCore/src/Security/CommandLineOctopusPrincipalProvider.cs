/*
 * Identifies the caller as the operating-system account running the process, keyed as domain
 * backslash user name.
 */
using System;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security;

public class CommandLineOctopusPrincipalProvider : IOctopusPrincipalProvider
{
    public UserId UserId => $"{Environment.UserDomainName}\\{Environment.UserName}".ToUserId();
    public string Username => Environment.UserName;
    public string IdentityEstablishedWith => "Command line";
}
