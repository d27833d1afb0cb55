/*
 * Typed audit contract whose untyped Audit forwards to the typed one.
 */
namespace Octopus.Core.Serialization.AuditModel;

public interface IAuditable<out TAuditModel> : IAuditable
{
    TAuditModel Audit();

    object IAuditable.Audit() => this.Audit()!;
}
