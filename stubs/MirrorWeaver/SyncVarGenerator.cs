// Stand-in for Mirror's IL weaver (SyncVar part): writes the Network<field> property of each [SyncVar] field in a partial class.
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MirrorWeaver
{
    [Generator(LanguageNames.CSharp)]
    public sealed class SyncVarGenerator : IIncrementalGenerator
    {
        private const string SyncVarAttributeName = "Mirror.SyncVarAttribute";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            // One entry per [SyncVar] field: (type key, namespace, opening lines, closing lines, member code).
            IncrementalValuesProvider<(string Key, string Namespace, string Open, string Close, string Member)> fields =
                context.SyntaxProvider.ForAttributeWithMetadataName(
                    SyncVarAttributeName,
                    static (node, _) => node is VariableDeclaratorSyntax,
                    static (ctx, _) => Describe(ctx))
                .Where(static item => item.Key != null);

            context.RegisterSourceOutput(fields.Collect(), static (spc, items) => Emit(spc, items));
        }

        private static (string Key, string Namespace, string Open, string Close, string Member) Describe(GeneratorAttributeSyntaxContext ctx)
        {
            if (!(ctx.TargetSymbol is IFieldSymbol field) || field.IsStatic || field.IsConst)
            {
                return default;
            }

            // The class and every class around it must be partial, or nothing can be added to it.
            List<INamedTypeSymbol> chain = new List<INamedTypeSymbol>();
            for (INamedTypeSymbol type = field.ContainingType; type != null; type = type.ContainingType)
            {
                if (!IsPartial(type))
                {
                    return default;
                }
                chain.Insert(0, type);
            }

            INamedTypeSymbol owner = field.ContainingType;
            string propertyName = "Network" + field.Name;
            if (owner.GetMembers(propertyName).Length > 0)
            {
                return default;
            }

            string hook = null;
            foreach (AttributeData attribute in ctx.Attributes)
            {
                foreach (KeyValuePair<string, TypedConstant> argument in attribute.NamedArguments)
                {
                    if (argument.Key == "hook" && argument.Value.Value is string name && name.Length > 0)
                    {
                        hook = name;
                    }
                }
            }

            int hookParameters = 2;
            if (hook != null)
            {
                IMethodSymbol method = FindMethod(owner, hook);
                if (method != null)
                {
                    hookParameters = method.Parameters.Length;
                }
            }

            string ns = owner.ContainingNamespace == null || owner.ContainingNamespace.IsGlobalNamespace
                ? null
                : owner.ContainingNamespace.ToDisplayString();

            StringBuilder open = new StringBuilder();
            StringBuilder close = new StringBuilder();
            string indent = ns == null ? "" : "    ";
            foreach (INamedTypeSymbol type in chain)
            {
                string keyword = type.TypeKind == TypeKind.Struct ? "struct" : "class";
                if (type.IsRecord)
                {
                    keyword = type.TypeKind == TypeKind.Struct ? "record struct" : "record";
                }
                string typeParameters = type.TypeParameters.Length == 0
                    ? ""
                    : "<" + string.Join(", ", type.TypeParameters.Select(p => p.Name)) + ">";
                open.Append(indent).Append("partial ").Append(keyword).Append(' ').Append(type.Name).Append(typeParameters).Append('\n');
                open.Append(indent).Append("{\n");
                close.Insert(0, indent + "}\n");
                indent += "    ";
            }

            string fieldType = field.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            string access = AccessFor(field.Type);
            string guard = "__" + field.Name + "HookGuard";

            StringBuilder member = new StringBuilder();
            if (hook != null)
            {
                member.Append(indent).Append("private bool ").Append(guard).Append(";\n\n");
            }
            member.Append(indent).Append(access).Append(' ').Append(fieldType).Append(' ').Append(propertyName).Append('\n');
            member.Append(indent).Append("{\n");
            member.Append(indent).Append("    get => this.").Append(field.Name).Append(";\n");
            member.Append(indent).Append("    set\n");
            member.Append(indent).Append("    {\n");
            member.Append(indent).Append("        if (global::System.Collections.Generic.EqualityComparer<").Append(fieldType)
                .Append(">.Default.Equals(this.").Append(field.Name).Append(", value))\n");
            member.Append(indent).Append("        {\n");
            member.Append(indent).Append("            return;\n");
            member.Append(indent).Append("        }\n");
            member.Append(indent).Append("        ").Append(fieldType).Append(" oldValue = this.").Append(field.Name).Append(";\n");
            member.Append(indent).Append("        this.").Append(field.Name).Append(" = value;\n");
            if (hook != null)
            {
                string call = hookParameters == 1 ? hook + "(value)" : hook + "(oldValue, value)";
                member.Append(indent).Append("        if (!this.").Append(guard).Append(")\n");
                member.Append(indent).Append("        {\n");
                member.Append(indent).Append("            this.").Append(guard).Append(" = true;\n");
                member.Append(indent).Append("            try\n");
                member.Append(indent).Append("            {\n");
                member.Append(indent).Append("                this.").Append(call).Append(";\n");
                member.Append(indent).Append("            }\n");
                member.Append(indent).Append("            finally\n");
                member.Append(indent).Append("            {\n");
                member.Append(indent).Append("                this.").Append(guard).Append(" = false;\n");
                member.Append(indent).Append("            }\n");
                member.Append(indent).Append("        }\n");
            }
            member.Append(indent).Append("    }\n");
            member.Append(indent).Append("}\n");

            string key = owner.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            return (key, ns, open.ToString(), close.ToString(), member.ToString());
        }

        private static bool IsPartial(INamedTypeSymbol type)
        {
            foreach (SyntaxReference reference in type.DeclaringSyntaxReferences)
            {
                if (reference.GetSyntax() is TypeDeclarationSyntax declaration
                    && declaration.Modifiers.Any(m => m.IsKind(SyntaxKind.PartialKeyword)))
                {
                    return true;
                }
            }
            return false;
        }

        private static IMethodSymbol FindMethod(INamedTypeSymbol type, string name)
        {
            for (INamedTypeSymbol current = type; current != null; current = current.BaseType)
            {
                foreach (ISymbol member in current.GetMembers(name))
                {
                    if (member is IMethodSymbol method)
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        // The property is public as Mirror's, unless its type is not visible that far.
        private static string AccessFor(ITypeSymbol type)
        {
            Accessibility least = Accessibility.Public;
            Visit(type, ref least);
            if (least == Accessibility.Public)
            {
                return "public";
            }
            return least == Accessibility.Internal ? "internal" : "private";
        }

        private static void Visit(ITypeSymbol type, ref Accessibility least)
        {
            if (type is IArrayTypeSymbol array)
            {
                Visit(array.ElementType, ref least);
                return;
            }
            if (type is ITypeParameterSymbol)
            {
                return;
            }
            for (ITypeSymbol current = type; current != null; current = current.ContainingType)
            {
                Accessibility access = current.DeclaredAccessibility;
                if (access == Accessibility.Internal || access == Accessibility.ProtectedOrInternal)
                {
                    if (least == Accessibility.Public)
                    {
                        least = Accessibility.Internal;
                    }
                }
                else if (access != Accessibility.Public && access != Accessibility.NotApplicable)
                {
                    least = Accessibility.Private;
                }
            }
            if (type is INamedTypeSymbol named)
            {
                foreach (ITypeSymbol argument in named.TypeArguments)
                {
                    Visit(argument, ref least);
                }
            }
        }

        private static void Emit(SourceProductionContext spc, ImmutableArray<(string Key, string Namespace, string Open, string Close, string Member)> items)
        {
            foreach (IGrouping<string, (string Key, string Namespace, string Open, string Close, string Member)> group in items.GroupBy(i => i.Key))
            {
                (string Key, string Namespace, string Open, string Close, string Member) first = group.First();
                StringBuilder text = new StringBuilder();
                text.Append("// <auto-generated/> Stand-in for Mirror's weaver: Network<field> properties of the [SyncVar] fields.\n");
                text.Append("#nullable disable\n");
                if (first.Namespace != null)
                {
                    text.Append("namespace ").Append(first.Namespace).Append('\n').Append("{\n");
                }
                text.Append(first.Open);
                bool firstMember = true;
                foreach ((string Key, string Namespace, string Open, string Close, string Member) item in group)
                {
                    if (!firstMember)
                    {
                        text.Append('\n');
                    }
                    text.Append(item.Member);
                    firstMember = false;
                }
                text.Append(first.Close);
                if (first.Namespace != null)
                {
                    text.Append("}\n");
                }

                string hint = new string(group.Key.Replace("global::", "").Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray());
                spc.AddSource(hint + ".SyncVars.g.cs", text.ToString());
            }
        }
    }
}
