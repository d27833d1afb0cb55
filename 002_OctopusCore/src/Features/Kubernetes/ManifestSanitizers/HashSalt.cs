/*
 * Wraps the salt text that ManifestValueHash puts before each value.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class HashSalt(string value) : CaseSensitiveStringTinyType(value);
