/*
 * Checks that the storage JSON converter for step package inputs reads a JSON null back as a null
 * deployment action, not as an empty one.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;

namespace Octopus.Tests.Core.Projects;

public class StepPackageInputsConvertorsTests
{
    [Fact]
    public void A_stored_null_step_reads_back_as_null()
    {
        var converter = new StepPackageInputsContainerStorageJsonConverter<DeploymentAction>(() => Substitute.For<IStepPackageInputsService>(), new StepPackageInputsJsonSerializer());
        var settings = new JsonSerializerSettings { Converters = { converter } };

        Assert.Null(JsonConvert.DeserializeObject<DeploymentAction>("null", settings));
    }
}
