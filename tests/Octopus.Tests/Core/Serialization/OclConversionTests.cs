/*
 * Round-trips values through the OCL converters and related helpers used when process data is
 * serialized. The tests cover multi-line parameter values for process and step templates, an empty
 * package parameter during feed reference conversion, replacing action ids with slugs, and
 * generating unique slugs from names. Each test builds its model in memory and checks the value
 * that is read back or rewritten.
 */
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.Core.Serialization.Ocl.Transformation.Transforms;
using Octopus.Ocl;
using Octopus.Variables;

namespace Octopus.Tests.Core.Serialization;

public class OclConversionTests
{
    /// <summary>
    /// Holds a newline, so both template tests cover a value that spans lines.
    /// </summary>
    const string MultiLineValue = "line one\nline two";

    [Fact]
    public void A_multi_line_parameter_value_written_without_a_label_is_read_back()
    {
        var context = new OclConversionContext(new OclSerializerOptions());

        var processConverter = new ProcessTemplateParameterValueOclConverter();
        // Single requires the converter to produce exactly one element for one value. That element
        // goes straight back to FromElement with no parent, so the value has to survive the round
        // trip on its own.
        var processElement = processConverter.ToElements(context, null!, new ProcessTemplateParameterValue(MultiLineValue, VariableType.String, new ScopeSpecification())).Single();
        var processValue = (ProcessTemplateParameterValue)processConverter.FromElement(context, typeof(ProcessTemplateParameterValue), processElement, null)!;

        var templateConverter = new TemplateParameterValueOclConverter();
        var templateElement = templateConverter.ToElements(context, null!, new TemplateParameterValue(new PropertyValue(MultiLineValue), VariableType.String, new ScopeSpecification())).Single();
        var templateValue = (TemplateParameterValue)templateConverter.FromElement(context, typeof(TemplateParameterValue), templateElement, null)!;

        Assert.Equal(MultiLineValue, processValue.Value);
        Assert.Equal(MultiLineValue, templateValue.Value.Value);
    }

    [Fact]
    public void An_empty_package_parameter_value_is_skipped()
    {
        var action = new DeploymentAction();
        var package = new PackageReference("package", new FeedIdOrName("Feeds-1"), "Server");
        package.Properties["PackageParameterName"] = "Package";
        action.Packages.Add(package);
        action.Properties["Package"] = new PropertyValue("");

        // The callback hands back every value unchanged, so any failure could only come from the
        // empty value itself. The test expects no failures and expects the empty string to be left
        // as it was.
        var failures = new DeploymentActionPackageFeedReference(action, "Steps[0].Actions[0]")
            .Convert((_, current) => new SuccessfulTinyTypeConversionResult(current));

        Assert.Empty(failures);
        Assert.Equal("", action.Properties["Package"].Value);
    }

    [Fact]
    public void Ids_of_several_actions_in_one_property_are_all_replaced_by_slugs()
    {
        var first = new DeploymentAction { Id = "Actions-1" };
        first.ChangeSlug("first");
        var second = new DeploymentAction { Id = "Actions-2" };
        second.ChangeSlug("second");
        // One property lists both action ids separated by a comma. Polyfilling must replace each
        // id with its own action's slug and keep the comma.
        second.Properties["Octopus.Action.Refs"] = new PropertyValue("Actions-1,Actions-2");

        ActionIdPolyfillHelper.PolyfillActionIdsWithSlugs([first, second]);

        Assert.Equal("first,second", second.Properties["Octopus.Action.Refs"].Value);
    }

    [Fact]
    public void Variable_ids_read_from_a_document_are_slugs_of_the_names()
    {
        var slugs = new UniqueSlugGenerator();

        // The name is lower-cased and its space becomes a hyphen. Repeats get a rising suffix: the
        // first call gives my-variable-1 and the second gives my-variable-2.
        Assert.Equal("my-variable-1", slugs.GetUniqueSlug("My Variable"));
        Assert.Equal("my-variable-2", slugs.GetUniqueSlug("My Variable"));
    }
}
