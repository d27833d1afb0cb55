/*
 * Stores one tag id assigned to a tenant, with record value equality.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Model.Tenants;

[Table("TenantTag")]
public record TenantTag(string TagId);
