using Octopus.Core.Model;

namespace CalvaDor.Sagas;

/// <summary>
/// The repository the service bus module registers, one per lifetime scope, for each saga type.
/// No class in this program asks for it through an interface yet, so it carries no members.
/// </summary>
public class SagaRepository<TSaga> where TSaga : Saga
{
}
