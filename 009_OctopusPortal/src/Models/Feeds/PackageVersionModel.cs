/*
 * Holds a package id paired with one version of it.
 */
using System;

namespace Octopus.Portal.Models.Feeds
{
    public class PackageVersionModel
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
