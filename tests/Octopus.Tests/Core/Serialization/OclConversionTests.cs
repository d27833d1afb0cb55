using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using Octopus.Variables;

namespace Octopus.Tests.Core.Serialization;

public class OclConversionTests
{
    const string MultiLineValue = "line one\nline two";

    [Fact]
    public void A_multi_line_parameter_value_written_without_a_label_is_read_back()
    {
        var context = new OclConversionContext(new OclSerializerOptions());

        var processConverter = new ProcessTemplateParameterValueOclConverter();
        var processElement = processConverter.ToElements(context, null!, new ProcessTemplateParameterValue(MultiLineValue, VariableType.String, new ScopeSpecification())).Single();
        var processValue = (ProcessTemplateParameterValue)processConverter.FromElement(context, typeof(ProcessTemplateParameterValue), processElement, null)!;

        var templateConverter = new TemplateParameterValueOclConverter();
        var templateElement = templateConverter.ToElements(context, null!, new TemplateParameterValue(new PropertyValue(MultiLineValue), VariableType.String, new ScopeSpecification())).Single();
        var templateValue = (TemplateParameterValue)templateConverter.FromElement(context, typeof(TemplateParameterValue), templateElement, null)!;

        Assert.Equal(MultiLineValue, processValue.Value);
        Assert.Equal(MultiLineValue, templateValue.Value.Value);
    }

}
