/*
 * Record holding a named credential, its URL, username and sensitive password.
 */
using System;
using Octopus.Data.Model;

#pragma warning disable CS1591
#pragma warning disable OCP0003
namespace CalvaDor.ExecutionsV2.Model.Accounts
{
    public record GitCredentialReadModel(string Name, Uri Url, string Username, SensitiveString Password);
}
