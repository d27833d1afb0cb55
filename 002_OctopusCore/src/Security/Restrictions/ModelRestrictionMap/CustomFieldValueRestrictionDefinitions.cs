/*
 * Marks custom field values, and their environment and tenant forms, as models with no
 * restrictions of their own, each through an empty class.
 */
using Octopus.Core.Model.CustomFields;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CustomFieldValueRestrictionDefinition : IsNotARestrictableModel<CustomFieldValue>
    {
    }
    
    public class EnvironmentCustomFieldValueRestrictionDefinition : IsNotARestrictableModel<EnvironmentCustomFieldValue>
    {
    }
    
    public class TenantCustomFieldValueRestrictionDefinition : IsNotARestrictableModel<TenantCustomFieldValue>
    {
    }
}
