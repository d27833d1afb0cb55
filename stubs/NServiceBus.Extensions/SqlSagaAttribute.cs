// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: the SQL persistence's [SqlSaga] attribute, which the served SQL persistence 4.1.1 lacks.
namespace NServiceBus.Persistence.Sql;

/// <summary>
/// Marks a saga whose data the SQL persistence stores. Given no arguments, as this program gives it,
/// it asks for the defaults: the table named after the saga type and the correlation property taken
/// from the saga's message mapping, which is what the served SQL persistence 4.1.1 does for every
/// saga, so it needs nothing more from the attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SqlSagaAttribute : Attribute
{
}
