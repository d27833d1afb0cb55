// Stand-in for the source generators that write IEquatable and IDeepCloneable members (outside code that no registry here serves): written from this program's calls.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Octopus.SourceGenerators
{
    /// <summary>
    /// Writes what the classes marked [GenerateIDeepCloneable] and [GenerateIEquatable] lack:
    /// <c>DeepClone()</c> with IDeepCloneable&lt;T&gt;, and value equality (IEquatable&lt;T&gt;,
    /// Equals, GetHashCode, == and !=) over the class's state, i.e. its fields and the backing fields
    /// of its auto-properties. Members the class writes itself are left alone. Only partial classes
    /// (in partial containers) can be given members: others get a warning.
    /// </summary>
    [Generator(LanguageNames.CSharp)]
    public sealed partial class ModelMembersGenerator : IIncrementalGenerator
    {
        const string CloneAttribute = "Octopus.Data.Model.Cloning.GenerateIDeepCloneableAttribute";
        const string EquatableAttribute = "Octopus.Data.Model.Equatable.GenerateIEquatableAttribute";
        const string DefaultClonerAttribute = "Octopus.Data.Model.Cloning.DefaultDeepClonerAttribute";
        const string MemberClonerAttribute = "Octopus.Data.Model.Cloning.DeepClonerAttribute`2";
        const string ClonerInterface = "Octopus.Data.Model.Cloning.IDeepCloner`1";
        const string MemberComparerAttribute = "Octopus.Data.Model.Equatable.EqualityComparerAttribute`2";
        const string AuditableAttribute = "Octopus.Core.Serialization.AuditModel.GenerateIAuditableAttribute";
        const string ExportableAttribute = "Octopus.Core.Serialization.ExportModel.GenerateIExportableAttribute";
        const string Cloning = "global::Octopus.Data.Model.Cloning.DeepCloning";
        const string Equality = "global::Octopus.Data.Model.Equatable.ValueEquality";

        static readonly DiagnosticDescriptor NotPartial = new DiagnosticDescriptor(
            "OCTGEN001",
            "Generated members need a partial type",
            "'{0}' is marked [{1}] but it, or a type it is nested in, is not partial, so nothing can be generated for it",
            "Octopus.SourceGenerators",
            DiagnosticSeverity.Warning,
            isEnabledByDefault: true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            context.RegisterSourceOutput(context.CompilationProvider, Execute);
        }

        static void Execute(SourceProductionContext context, Compilation compilation)
        {
            var cloneAttribute = compilation.GetTypeByMetadataName(CloneAttribute);
            var equatableAttribute = compilation.GetTypeByMetadataName(EquatableAttribute);
            var auditableAttribute = compilation.GetTypeByMetadataName(AuditableAttribute);
            var exportableAttribute = compilation.GetTypeByMetadataName(ExportableAttribute);
            if (cloneAttribute == null && equatableAttribute == null && auditableAttribute == null && exportableAttribute == null)
                return;

            var generator = new Generation(compilation, cloneAttribute, equatableAttribute);
            foreach (var type in AllTypes(compilation.Assembly.GlobalNamespace))
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                var clone = generator.Has(type, cloneAttribute);
                var equatable = generator.Has(type, equatableAttribute);
                var auditable = generator.Has(type, auditableAttribute);
                var exportable = generator.Has(type, exportableAttribute);
                if (!clone && !equatable && !auditable && !exportable)
                    continue;
                if (type.TypeKind != TypeKind.Class || type.IsStatic)
                    continue;

                if (!IsPartialAll(type))
                {
                    var location = type.Locations.FirstOrDefault();
                    context.ReportDiagnostic(Diagnostic.Create(NotPartial, location, type.ToDisplayString(),
                        clone ? "GenerateIDeepCloneable" : equatable ? "GenerateIEquatable" : auditable ? "GenerateIAuditable" : "GenerateIExportable"));
                    continue;
                }

                var source = generator.Write(type, clone, equatable, auditable, exportable);
                if (source != null)
                    context.AddSource(HintName(type), source);
            }
        }

        static IEnumerable<INamedTypeSymbol> AllTypes(INamespaceSymbol ns)
        {
            foreach (var member in ns.GetMembers())
            {
                if (member is INamespaceSymbol child)
                {
                    foreach (var type in AllTypes(child))
                        yield return type;
                }
                else if (member is INamedTypeSymbol type)
                {
                    foreach (var nested in WithNested(type))
                        yield return nested;
                }
            }
        }

        static IEnumerable<INamedTypeSymbol> WithNested(INamedTypeSymbol type)
        {
            yield return type;
            foreach (var nested in type.GetTypeMembers())
            foreach (var t in WithNested(nested))
                yield return t;
        }

        internal static bool IsPartialAll(INamedTypeSymbol type)
        {
            for (var t = type; t != null; t = t.ContainingType)
            {
                if (t.DeclaringSyntaxReferences.Length == 0)
                    return false;
                foreach (var reference in t.DeclaringSyntaxReferences)
                {
                    if (!(reference.GetSyntax() is TypeDeclarationSyntax declaration) || !declaration.Modifiers.Any(SyntaxKind.PartialKeyword))
                        return false;
                }
            }

            return true;
        }

        static string HintName(INamedTypeSymbol type)
        {
            var name = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat).Replace("global::", "");
            var builder = new StringBuilder();
            foreach (var c in name)
                builder.Append(char.IsLetterOrDigit(c) || c == '.' ? c : '_');
            return builder + ".Generated.g.cs";
        }

        sealed class Generation
        {
            static readonly SymbolDisplayFormat TypeFormat = SymbolDisplayFormat.FullyQualifiedFormat
                .WithMiscellaneousOptions(SymbolDisplayFormat.FullyQualifiedFormat.MiscellaneousOptions | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

            readonly Compilation compilation;
            readonly INamedTypeSymbol cloneAttribute;
            readonly INamedTypeSymbol equatableAttribute;
            readonly INamedTypeSymbol memberClonerAttribute;
            readonly INamedTypeSymbol memberComparerAttribute;
            readonly Dictionary<ITypeSymbol, INamedTypeSymbol> defaultCloners = new Dictionary<ITypeSymbol, INamedTypeSymbol>(SymbolEqualityComparer.Default);

            public Generation(Compilation compilation, INamedTypeSymbol cloneAttribute, INamedTypeSymbol equatableAttribute)
            {
                this.compilation = compilation;
                this.cloneAttribute = cloneAttribute;
                this.equatableAttribute = equatableAttribute;
                memberClonerAttribute = compilation.GetTypeByMetadataName(MemberClonerAttribute);
                memberComparerAttribute = compilation.GetTypeByMetadataName(MemberComparerAttribute);
                var defaultClonerAttribute = compilation.GetTypeByMetadataName(DefaultClonerAttribute);
                var clonerInterface = compilation.GetTypeByMetadataName(ClonerInterface);
                if (defaultClonerAttribute == null || clonerInterface == null)
                    return;

                // The cloners marked [DefaultDeepCloner], here and in the referenced assemblies that build on the same library
                // (those this assembly can reach: another assembly's internal cloner is not).
                var assemblies = new List<IAssemblySymbol> { compilation.Assembly };
                assemblies.AddRange(compilation.SourceModule.ReferencedAssemblySymbols
                    .Where(a => a.Modules.Any(m => m.ReferencedAssemblies.Any(r => r.Name == clonerInterface.ContainingAssembly.Name))));
                foreach (var assembly in assemblies)
                foreach (var type in AllTypes(assembly.GlobalNamespace))
                {
                    if (type.IsAbstract || type.IsGenericType || !Has(type, defaultClonerAttribute) || !compilation.IsSymbolAccessibleWithin(type, compilation.Assembly))
                        continue;
                    foreach (var implemented in type.AllInterfaces.Where(i => SymbolEqualityComparer.Default.Equals(i.OriginalDefinition, clonerInterface)))
                        defaultCloners[implemented.TypeArguments[0]] = type;
                }
            }

            public bool Has(ISymbol symbol, INamedTypeSymbol attribute)
                => attribute != null && symbol.GetAttributes().Any(a => SymbolEqualityComparer.Default.Equals(a.AttributeClass, attribute));

            public string Write(INamedTypeSymbol type, bool clone, bool equatable, bool auditable, bool exportable)
            {
                var state = State(type).ToList();
                var interfaces = new List<string>();
                var members = new StringBuilder();
                var self = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

                if (clone)
                    WriteDeepClone(type, self, state, interfaces, members);
                if (equatable)
                    WriteEquality(type, self, state, interfaces, members);
                if (clone || equatable)
                    WriteInterfaceBridges(type, self, clone, equatable, members);
                if (auditable)
                    WriteAuditable(type, self, interfaces);
                if (exportable)
                    WriteExportable(type, self, interfaces, members);

                if (members.Length == 0 && interfaces.Count == 0)
                    return null;

                var text = new StringBuilder();
                text.AppendLine("// <auto-generated/>");
                text.AppendLine("#nullable enable");
                text.AppendLine("#pragma warning disable");
                var ns = type.ContainingNamespace;
                var hasNamespace = ns != null && !ns.IsGlobalNamespace;
                if (hasNamespace)
                    text.Append("namespace ").AppendLine(ns.ToDisplayString()).AppendLine("{");

                var containers = new List<INamedTypeSymbol>();
                for (var t = type.ContainingType; t != null; t = t.ContainingType)
                    containers.Insert(0, t);
                foreach (var container in containers)
                    text.Append("partial ").Append(Keyword(container)).Append(' ').AppendLine(DeclaredName(container)).AppendLine("{");

                text.Append("partial ").Append(Keyword(type)).Append(' ').Append(DeclaredName(type));
                if (interfaces.Count > 0)
                    text.Append(" : ").Append(string.Join(", ", interfaces));
                text.AppendLine().AppendLine("{");
                text.Append(members);
                text.AppendLine("}");

                foreach (var _ in containers)
                    text.AppendLine("}");
                if (hasNamespace)
                    text.AppendLine("}");
                return text.ToString();
            }

            /// <summary>
            /// An interface the class implements may itself ask to be cloned and compared as that interface
            /// (IDeepCloneable&lt;IFoo&gt;, IEquatable&lt;IFoo&gt;): those go to the class's own members.
            /// </summary>
            static void WriteInterfaceBridges(INamedTypeSymbol type, string self, bool clone, bool equatable, StringBuilder members)
            {
                var inherited = type.BaseType?.AllInterfaces ?? ImmutableArray<INamedTypeSymbol>.Empty;
                foreach (var i in type.AllInterfaces)
                {
                    if (i.TypeArguments.Length != 1 || i.TypeArguments[0].TypeKind != TypeKind.Interface || inherited.Contains(i, SymbolEqualityComparer.Default))
                        continue;
                    var name = i.OriginalDefinition.ContainingNamespace.ToDisplayString() + "." + i.OriginalDefinition.MetadataName;
                    var argument = i.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    var written = type.GetMembers().OfType<IMethodSymbol>().Any(m => m.ExplicitInterfaceImplementations.Any(e => SymbolEqualityComparer.Default.Equals(e.ContainingType, i)));
                    if (written)
                        continue;
                    if (clone && name == "Octopus.Data.Model.Cloning.IDeepCloneable`1")
                        members.Append("    ").Append(argument).Append(' ').Append(i.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)).AppendLine(".DeepClone() => DeepClone();").AppendLine();
                    else if (equatable && name == "System.IEquatable`1")
                        members.Append("    bool ").Append(i.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)).Append(".Equals(").Append(argument).Append("? other) => other is ").Append(self).AppendLine(" o && Equals(o);").AppendLine();
                }
            }

            void WriteDeepClone(INamedTypeSymbol type, string self, List<StateMember> state, List<string> interfaces, StringBuilder members)
            {
                // A DeepClone() the class writes itself stays; it only needs the interface when it returns the class.
                var own = type.GetMembers("DeepClone").OfType<IMethodSymbol>()
                    .Where(m => !m.IsStatic && m.Parameters.Length == 0 && m.ExplicitInterfaceImplementations.Length == 0).ToList();
                var explicitOwn = type.GetMembers().OfType<IMethodSymbol>()
                    .Any(m => m.ExplicitInterfaceImplementations.Any(i => i.Name == "DeepClone" && SymbolEqualityComparer.Default.Equals(i.ContainingType.TypeArguments.FirstOrDefault(), type)));
                var cloneable = "global::Octopus.Data.Model.Cloning.IDeepCloneable<" + self + ">";
                if (own.Count > 0 || explicitOwn)
                {
                    if (own.Any(m => SymbolEqualityComparer.Default.Equals(m.ReturnType, type)))
                        interfaces.Add(cloneable);
                    return;
                }

                interfaces.Add(cloneable);
                var modifier = DeepCloneModifier(type);
                members.AppendLine("    /// <summary>A copy of this object that shares none of its mutable state.</summary>");
                members.Append("    public ").Append(modifier).Append(self).AppendLine(" DeepClone()");
                members.AppendLine("    {");
                members.Append("        var clone = (").Append(self).AppendLine(")MemberwiseClone();");
                members.Append("        clone.").Append(MembersMethod(type)).AppendLine("();");
                members.AppendLine("        return clone;");
                members.AppendLine("    }");
                members.AppendLine();

                members.Append("    ").Append(type.IsSealed ? "private" : "protected").Append(" void ").Append(MembersMethod(type)).AppendLine("()");
                members.AppendLine("    {");
                var baseType = type.BaseType;
                if (baseType != null && HasGeneratedMembersMethod(baseType))
                    members.Append("        base.").Append(MembersMethod(baseType)).AppendLine("();");
                foreach (var member in state)
                {
                    var expression = CloneExpression(member);
                    if (expression == null)
                        continue;
                    if (member.ReadOnly)
                        members.Append("        typeof(").Append(self).Append(").GetField(\"").Append(member.Field.Name)
                            .Append("\", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic)!.SetValue(this, ")
                            .Append(expression).AppendLine(");");
                    else
                        members.Append("        this.").Append(member.Access).Append(" = ").Append(expression).AppendLine(";");
                }
                members.AppendLine("    }");
                members.AppendLine();
            }

            string CloneExpression(StateMember member)
            {
                var value = "this." + member.Access;
                var memberCloner = member.Symbol.GetAttributes()
                    .Concat(member.Field.GetAttributes())
                    .FirstOrDefault(a => memberClonerAttribute != null && SymbolEqualityComparer.Default.Equals(a.AttributeClass?.OriginalDefinition, memberClonerAttribute));
                if (memberCloner != null)
                    return NullSafe(member.Type, value, memberCloner.AttributeClass.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + ".DeepClone");

                var underlying = member.Type is INamedTypeSymbol named && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
                    ? named.TypeArguments[0]
                    : member.Type;
                if (defaultCloners.TryGetValue(underlying.WithNullableAnnotation(NullableAnnotation.None), out var cloner)
                    || defaultCloners.TryGetValue(underlying, out cloner))
                    return NullSafe(member.Type, value, cloner.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + ".DeepClone");

                // Value types are copied with the object, strings never change.
                if (member.Type.IsValueType || member.Type.SpecialType == SpecialType.System_String || IsImmutable(member.Type))
                    return null;
                return Cloning + ".Clone(" + value + ")";
            }

            /// <summary>Tiny types and sensitive strings never change once made, so a clone may share them.</summary>
            static bool IsImmutable(ITypeSymbol type)
            {
                if (type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) == "global::Octopus.Data.Model.SensitiveString")
                    return true;
                for (var t = type.BaseType; t != null; t = t.BaseType)
                {
                    if (t.OriginalDefinition.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) == "global::Octopus.TinyTypes.TinyType<T>")
                        return true;
                }

                return false;
            }

            static string NullSafe(ITypeSymbol type, string value, string method)
            {
                if (type.IsValueType)
                {
                    return type is INamedTypeSymbol named && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
                        ? value + ".HasValue ? " + method + "(" + value + ".Value) : null"
                        : method + "(" + value + ")";
                }

                return value + " is null ? null! : " + method + "(" + value + ")";
            }

            string DeepCloneModifier(INamedTypeSymbol type)
            {
                for (var baseType = type.BaseType; baseType != null && baseType.SpecialType != SpecialType.System_Object; baseType = baseType.BaseType)
                {
                    var inherited = baseType.GetMembers("DeepClone").OfType<IMethodSymbol>()
                        .FirstOrDefault(m => !m.IsStatic && m.Parameters.Length == 0 && m.ExplicitInterfaceImplementations.Length == 0 && m.DeclaredAccessibility != Accessibility.Private);
                    if (inherited != null)
                        return (inherited.IsVirtual || inherited.IsAbstract || inherited.IsOverride) && !inherited.IsSealed ? "override " : "new ";
                    if (HasGeneratedMembersMethod(baseType))
                        return "override ";
                }

                return type.IsSealed ? "" : "virtual ";
            }

            bool HasGeneratedMembersMethod(INamedTypeSymbol type)
            {
                var definition = type.OriginalDefinition;
                if (definition.DeclaringSyntaxReferences.Length > 0)
                    return Has(definition, cloneAttribute) && IsPartialAll(definition) && !definition.IsSealed && !OwnDeepClone(definition);
                return definition.GetMembers(MembersMethod(type)).Any();
            }

            static bool OwnDeepClone(INamedTypeSymbol type)
                => type.GetMembers("DeepClone").OfType<IMethodSymbol>().Any(m => !m.IsStatic && m.Parameters.Length == 0)
                   || type.GetMembers().OfType<IMethodSymbol>().Any(m => m.ExplicitInterfaceImplementations.Any(i => i.Name == "DeepClone"));

            static string MembersMethod(INamedTypeSymbol type)
            {
                var name = type.OriginalDefinition.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat).Replace("global::", "");
                var builder = new StringBuilder("DeepCloneMembersOf_");
                foreach (var c in name)
                    builder.Append(char.IsLetterOrDigit(c) ? c : '_');
                return builder.ToString();
            }

            /// <summary>
            /// The audit model is the class named like the entity with "Audit" after it, made by the
            /// entity's Audit(): the entity is given the interface when it lacks it.
            /// </summary>
            void WriteAuditable(INamedTypeSymbol type, string self, List<string> interfaces)
            {
                var model = Model(type, "Audit");
                if (model == null || Implements(type, "Octopus.Core.Serialization.AuditModel.IAuditable`1"))
                    return;
                if (type.GetMembers("Audit").OfType<IMethodSymbol>().Any(m => m.Parameters.Length == 0 && SymbolEqualityComparer.Default.Equals(m.ReturnType, model)))
                    interfaces.Add("global::Octopus.Core.Serialization.AuditModel.IAuditable<" + model.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + ">");
            }

            /// <summary>
            /// The export model is the class named like the entity with "Export" after it. Export()
            /// is written when the model has a constructor that takes the entity, Import when the
            /// entity has one that takes the model; with both, the entity gets the interface.
            /// </summary>
            void WriteExportable(INamedTypeSymbol type, string self, List<string> interfaces, StringBuilder members)
            {
                var model = Model(type, "Export");
                if (model == null || Implements(type, "Octopus.Core.Serialization.ExportModel.IExportable`2"))
                    return;
                var modelName = model.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                var hasExport = type.GetMembers("Export").OfType<IMethodSymbol>().Any(m => m.Parameters.Length == 0 && !m.IsStatic);
                var hasImport = type.GetMembers("Import").OfType<IMethodSymbol>().Any(m => m.IsStatic && m.Parameters.Length == 1 && SymbolEqualityComparer.Default.Equals(m.Parameters[0].Type, model));
                if (!hasExport && model.InstanceConstructors.Any(c => c.DeclaredAccessibility == Accessibility.Public && c.Parameters.Length == 1 && SymbolEqualityComparer.Default.Equals(c.Parameters[0].Type, type)))
                {
                    members.Append("    public ").Append(modelName).Append(" Export() => new ").Append(modelName).AppendLine("(this);");
                    members.AppendLine();
                    hasExport = true;
                }

                if (!hasImport && !type.IsAbstract && type.InstanceConstructors.Any(c => c.Parameters.Length == 1 && SymbolEqualityComparer.Default.Equals(c.Parameters[0].Type, model)))
                {
                    members.Append("    public static ").Append(self).Append(" Import(").Append(modelName).Append(" other) => new ").Append(self).AppendLine("(other);");
                    members.AppendLine();
                    hasImport = true;
                }

                if (hasExport && hasImport)
                    interfaces.Add("global::Octopus.Core.Serialization.ExportModel.IExportable<" + self + ", " + modelName + ">");
            }

            INamedTypeSymbol Model(INamedTypeSymbol type, string suffix)
            {
                var ns = type.ContainingNamespace;
                var name = (ns == null || ns.IsGlobalNamespace ? "" : ns.ToDisplayString() + ".") + type.Name + suffix;
                return compilation.GetTypeByMetadataName(name)
                       ?? type.GetTypeMembers(type.Name + suffix).FirstOrDefault()
                       ?? type.ContainingType?.GetTypeMembers(type.Name + suffix).FirstOrDefault();
            }

            static bool Implements(INamedTypeSymbol type, string metadataName)
                => type.AllInterfaces.Any(i => i.OriginalDefinition.ContainingNamespace.ToDisplayString() + "." + i.OriginalDefinition.MetadataName == metadataName);

            void WriteEquality(INamedTypeSymbol type, string self, List<StateMember> state, List<string> interfaces, StringBuilder members)
            {
                var isRecord = type.IsRecord;
                var nullableSelf = self + "?";
                var ownEquals = type.GetMembers("Equals").OfType<IMethodSymbol>()
                    .Any(m => !m.IsStatic && !m.IsImplicitlyDeclared && m.Parameters.Length == 1 && SymbolEqualityComparer.Default.Equals(m.Parameters[0].Type.WithNullableAnnotation(NullableAnnotation.None), type.WithNullableAnnotation(NullableAnnotation.None)));
                var ownObjectEquals = type.GetMembers("Equals").OfType<IMethodSymbol>()
                    .Any(m => !m.IsStatic && !m.IsImplicitlyDeclared && m.Parameters.Length == 1 && m.Parameters[0].Type.SpecialType == SpecialType.System_Object);
                var ownHashCode = type.GetMembers("GetHashCode").OfType<IMethodSymbol>().Any(m => !m.IsStatic && !m.IsImplicitlyDeclared && m.Parameters.Length == 0);
                var ownOperators = type.GetMembers("op_Equality").Any(m => !m.IsImplicitlyDeclared);

                if (!isRecord)
                    interfaces.Add("global::System.IEquatable<" + self + ">");

                var baseType = type.BaseType;
                var baseEquality = baseType != null && baseType.SpecialType != SpecialType.System_Object && (isRecord ? baseType.IsRecord : HasValueEquality(baseType));

                if (!ownEquals)
                {
                    members.AppendLine("    /// <summary>Equal when of the same type with equal state.</summary>");
                    members.Append("    public ").Append(isRecord && !type.IsSealed ? "virtual " : "").Append("bool Equals(").Append(nullableSelf).AppendLine(" other)");
                    members.AppendLine("    {");
                    members.AppendLine("        if (other is null) return false;");
                    members.AppendLine("        if (ReferenceEquals(this, other)) return true;");
                    members.AppendLine("        if (other.GetType() != GetType()) return false;");
                    if (baseEquality)
                        members.Append("        if (!base.Equals((").Append(isRecord ? baseType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + "?" : "object").AppendLine(")other)) return false;");
                    foreach (var member in state)
                        members.Append("        if (!").Append(EqualsExpression(member, "this." + member.Access, "other." + member.Access)).AppendLine(") return false;");
                    members.AppendLine("        return true;");
                    members.AppendLine("    }");
                    members.AppendLine();
                }

                if (!isRecord && !ownObjectEquals)
                {
                    members.Append("    public override bool Equals(object? obj) => obj is ").Append(self).AppendLine(" other && Equals(other);");
                    members.AppendLine();
                }

                if (!ownHashCode)
                {
                    members.AppendLine("    public override int GetHashCode()");
                    members.AppendLine("    {");
                    members.AppendLine("        var hash = new global::System.HashCode();");
                    if (baseEquality)
                        members.AppendLine("        hash.Add(base.GetHashCode());");
                    foreach (var member in state)
                        members.Append("        hash.Add(").Append(HashExpression(member, "this." + member.Access)).AppendLine(");");
                    members.AppendLine("        return hash.ToHashCode();");
                    members.AppendLine("    }");
                    members.AppendLine();
                }

                if (!isRecord && !ownOperators)
                {
                    members.Append("    public static bool operator ==(").Append(nullableSelf).Append(" left, ").Append(nullableSelf).AppendLine(" right) => left is null ? right is null : left.Equals(right);");
                    members.Append("    public static bool operator !=(").Append(nullableSelf).Append(" left, ").Append(nullableSelf).AppendLine(" right) => !(left == right);");
                    members.AppendLine();
                }
            }

            /// <summary>The comparer named by the member's [EqualityComparer&lt;TComparer, T&gt;], if it has one.</summary>
            string MemberComparer(StateMember member)
            {
                var attribute = member.Symbol.GetAttributes()
                    .Concat(member.Field.GetAttributes())
                    .FirstOrDefault(a => memberComparerAttribute != null && SymbolEqualityComparer.Default.Equals(a.AttributeClass?.OriginalDefinition, memberComparerAttribute));
                return attribute?.AttributeClass.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            }

            string EqualsExpression(StateMember member, string value, string otherValue)
            {
                var comparer = MemberComparer(member);
                return comparer != null
                    ? comparer + ".Equals(" + value + ", " + otherValue + ")"
                    : Equality + ".AreEqual(" + value + ", " + otherValue + ")";
            }

            /// <summary>A member's hash: its comparer's (0 for null, which the comparer is not given), or the value's own.</summary>
            string HashExpression(StateMember member, string value)
            {
                var comparer = MemberComparer(member);
                if (comparer == null)
                    return Equality + ".GetHashCode(" + value + ")";
                if (member.Type.IsValueType)
                {
                    return member.Type is INamedTypeSymbol named && named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
                        ? value + ".HasValue ? " + comparer + ".GetHashCode(" + value + ".Value) : 0"
                        : comparer + ".GetHashCode(" + value + ")";
                }

                return value + " is null ? 0 : " + comparer + ".GetHashCode(" + value + ")";
            }

            /// <summary>A base class whose Equals compares values: generated, or written over object's.</summary>
            bool HasValueEquality(INamedTypeSymbol type)
            {
                for (var t = type; t != null && t.SpecialType != SpecialType.System_Object; t = t.BaseType)
                {
                    if (Has(t.OriginalDefinition, equatableAttribute))
                        return true;
                    if (t.GetMembers("Equals").OfType<IMethodSymbol>().Any(m => m.IsOverride && m.Parameters.Length == 1 && m.Parameters[0].Type.SpecialType == SpecialType.System_Object))
                        return true;
                }

                return false;
            }

            static IEnumerable<StateMember> State(INamedTypeSymbol type)
            {
                foreach (var field in type.GetMembers().OfType<IFieldSymbol>())
                {
                    if (field.IsStatic || field.IsConst || field.IsFixedSizeBuffer)
                        continue;
                    if (field.AssociatedSymbol is IPropertySymbol property)
                    {
                        var readOnly = field.IsReadOnly || property.SetMethod == null || property.SetMethod.IsInitOnly;
                        yield return new StateMember(property, field, property.Type, Escape(property.Name), readOnly);
                    }
                    else if (field.AssociatedSymbol == null && !field.IsImplicitlyDeclared && field.CanBeReferencedByName)
                    {
                        yield return new StateMember(field, field, field.Type, Escape(field.Name), field.IsReadOnly);
                    }
                }
            }

            static string Escape(string name) => SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;

            static string Keyword(INamedTypeSymbol type)
            {
                if (type.IsRecord)
                    return type.TypeKind == TypeKind.Struct ? "record struct" : "record";
                switch (type.TypeKind)
                {
                    case TypeKind.Struct: return "struct";
                    case TypeKind.Interface: return "interface";
                    default: return "class";
                }
            }

            static string DeclaredName(INamedTypeSymbol type)
                => type.TypeParameters.Length == 0
                    ? Escape(type.Name)
                    : Escape(type.Name) + "<" + string.Join(", ", type.TypeParameters.Select(p => p.Name)) + ">";
        }

        sealed class StateMember
        {
            public StateMember(ISymbol symbol, IFieldSymbol field, ITypeSymbol type, string access, bool readOnly)
            {
                Symbol = symbol;
                Field = field;
                Type = type;
                Access = access;
                ReadOnly = readOnly;
            }

            /// <summary>The property, or the field itself.</summary>
            public ISymbol Symbol { get; }
            public IFieldSymbol Field { get; }
            public ITypeSymbol Type { get; }
            public string Access { get; }
            public bool ReadOnly { get; }
        }
    }
}
