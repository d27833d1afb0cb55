/*
 * Base URL of the server, given as a Uri.
 */
using System;

namespace Octopus.Core.Configuration;

public interface IServerUrlConfiguration
{
    public Uri BaseUrl { get; }
}
