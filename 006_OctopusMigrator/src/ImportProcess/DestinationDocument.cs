/*
 * Plain mutable holder pairing a string id and name with a runtime Type.
 */
using System;

namespace Octopus.Migrator.ImportProcess
{
    public class DestinationDocument
    {
        public string Id { get; set; }
        public string Name  { get; set; }
        public Type DocumentType { get; set; }
    }
}
