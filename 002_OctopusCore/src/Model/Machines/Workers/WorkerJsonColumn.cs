using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Machines.Workers;

[GenerateIDeepCloneable]
public partial class WorkerJsonColumn : JsonColumn
{
}
