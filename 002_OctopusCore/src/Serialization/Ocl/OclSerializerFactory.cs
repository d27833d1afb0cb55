/*
 * Builds the OCL serializer with this codebase's set of converters. The concrete converters arrive
 * through the primary constructor and are gathered into the Converters array when the factory is
 * constructed. Create copies that array into a fresh OclSerializerOptions and constructs an
 * OclSerializer from it, so every serializer one factory creates shares the same converter
 * instances. Adding a converter takes both a constructor parameter and an array entry; a parameter
 * left out of the array is never handed to the serializer.
 */
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl;
public class OclSerializerFactory(
    ReferenceCollectionOclConverter referenceCollectionOclConverter,
    VariableTypeOclConverter variableTypeOclConverter,
    TinyTypeOclConverter tinyTypeOclConverter,
    TinyTypeReferenceCollectionOclConverter tinyTypeReferenceCollectionOclConverter,
    DeploymentProcessOclConverter hydrateDeploymentProcessOclDecorator,
    RunbookProcessOclConverter runbookProcessOclConverter,
    DeploymentSettingsOclConverter deploymentSettingsOclConverter,
    DeploymentStepOclConverter deploymentStepOclConverter,
    DeploymentActionOclConverter deploymentActionOclConverter,
    DeploymentActionPackageOclConverter deploymentActionPackageOclConverter,
    PackageReferenceOclConverter packageReferenceOclConverter,
    GitDependencyOclConverter gitDependencyOclConverter,
    VersioningStrategyOclConverter versioningStrategyOclConverter,
    PropertiesDictionaryOclConverter propertiesDictionaryOclConverter,
    ProjectVariablesOclConverter projectVariablesOclConverter,
    ProjectTemplateVariableSetOclConverter projectTemplateVariableSetOclConverter,
    VariableCollectionOclConverter variableCollectionOclConverter,
    VariableDeclarationOclConverter variableDeclarationOclConverter,
    RunbookRetentionPolicyOclConverter runbookRetentionPolicyOclConverter,
    RunbookOclConverter runbookOclConverter,
    IconOclConverter iconOclConverter,
    ProcessTemplateOclConverter processTemplateOclConverter,
    ProcessTemplateParameterOclConverter processTemplateParameterOclConverter,
    TemplateParameterValueOclConverter templateParameterValueOclConverter,
    ProjectTemplateOclConverter projectTemplateOclConverter,
    ProjectTemplateParameterOclConverter projectTemplateParameterOclConverter,
    ProjectTemplateParameterSetOclConverter projectTemplateParameterSetOclConverter,
    ProjectTemplateDeploymentProcessOclConverter projectTemplateDeploymentProcessOclConverter,
    CompliancePolicyOclConverter compliancePolicyOclConverter,
    ProcessTemplateUsageOclConverter processTemplateUsageOclConverter,
    TemplatedProjectValuesOclConverter templatedProjectValuesOclConverter,
    StringParameterValueOclConverter stringParameterValueOclConverter,
    PackageParameterValueOclConverter packageParameterValueOclConverter,
    ProjectParameterValueOclConverter projectParameterValueOclConverter,
    UpgradeConstraintOclConverter upgradeConstraintOclConverter,
    ActionTemplateParameterOclConverter actionTemplateParameterOclConverter)
{
    // Initialized from the captured constructor parameters at construction. The private init lets
    // only code inside this class replace the array, so Create uses the list built here. The array
    // order is the order in which converters are added to the options.
    public IOclConverter[] Converters { get; private init; } =
    {
        referenceCollectionOclConverter,
        variableTypeOclConverter,
        tinyTypeOclConverter,
        tinyTypeReferenceCollectionOclConverter,
        hydrateDeploymentProcessOclDecorator,
        runbookProcessOclConverter,
        deploymentSettingsOclConverter,
        deploymentStepOclConverter,
        deploymentActionOclConverter,
        deploymentActionPackageOclConverter,
        packageReferenceOclConverter,
        gitDependencyOclConverter,
        versioningStrategyOclConverter,
        propertiesDictionaryOclConverter,
        projectVariablesOclConverter,
        projectTemplateVariableSetOclConverter,
        variableCollectionOclConverter,
        variableDeclarationOclConverter,
        runbookRetentionPolicyOclConverter,
        runbookOclConverter,
        iconOclConverter,
        processTemplateOclConverter,
        processTemplateParameterOclConverter,
        templateParameterValueOclConverter,
        projectTemplateOclConverter,
        projectTemplateParameterOclConverter,
        projectTemplateParameterSetOclConverter,
        projectTemplateDeploymentProcessOclConverter,
        compliancePolicyOclConverter,
        processTemplateUsageOclConverter,
        templatedProjectValuesOclConverter,
        stringParameterValueOclConverter,
        packageParameterValueOclConverter,
        projectParameterValueOclConverter,
        upgradeConstraintOclConverter,
        actionTemplateParameterOclConverter
    };

    public IOclSerializer Create()
    {
        // A new options object on each call keeps converters from piling up across calls; AddRange
        // appends all 36 converters to it.
        var options = new OclSerializerOptions();
        options.Converters.AddRange(Converters);

        return new OclSerializer(options);
    }
}
