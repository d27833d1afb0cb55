/*
 * Internal interface exposing PKCS#12 attributes as a BouncyCastle map keyed by DER object
 * identifier.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;

namespace Octopus.Core.Model.Certificates;

interface IHavePkcs12Attributes
{
    IDictionary<DerObjectIdentifier, Asn1Encodable> Pkcs12Attributes { get; }
}
