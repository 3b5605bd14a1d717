// Stand-in for Mirror's weaver IL pass (SyncVar writes): every plain `field = value` on a [SyncVar] field becomes a call of the generated Network<field> setter, so the hook fires.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MirrorWeaverIL
{
    public static class Program
    {
        private const string SyncVarAttributeName = "Mirror.SyncVarAttribute";
        private const string PropertyPrefix = "Network";
        // Marker type added to a woven assembly, so that a second run changes nothing.
        private const string MarkerNamespace = "MirrorWeaverIL";
        private const string MarkerName = "<Woven>";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MirrorWeaverIL <assembly.dll>");
                return 2;
            }
            try
            {
                return Weave(Path.GetFullPath(args[0]));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("MirrorWeaverIL: error: " + e);
                return 1;
            }
        }

        public static int Weave(string assemblyPath)
        {
            string pdbPath = Path.ChangeExtension(assemblyPath, ".pdb");
            bool pdbFile = File.Exists(pdbPath);

            // Read everything into memory, so the files can be written back in place.
            MemoryStream assemblyStream = new MemoryStream(File.ReadAllBytes(assemblyPath));
            MemoryStream pdbStream = pdbFile ? new MemoryStream(File.ReadAllBytes(pdbPath)) : null;

            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));
            ReaderParameters reader = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadSymbols = true,
                SymbolStream = pdbStream,
                SymbolReaderProvider = pdbFile ? new PortablePdbReaderProvider() : new DefaultSymbolReaderProvider(false),
            };

            using (ModuleDefinition module = ModuleDefinition.ReadModule(assemblyStream, reader))
            {
                if (module.Types.Any(t => t.Namespace == MarkerNamespace && t.Name == MarkerName))
                {
                    Console.WriteLine("MirrorWeaverIL: " + Path.GetFileName(assemblyPath) + " already woven");
                    return 0;
                }

                int replaced = Rewrite(module);
                int commands = FillCommandSenders(module);

                module.Types.Add(new TypeDefinition(MarkerNamespace, MarkerName,
                    TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit,
                    module.TypeSystem.Object));

                WriterParameters writer = new WriterParameters();
                if (module.HasSymbols)
                {
                    writer.WriteSymbols = true;
                    writer.SymbolWriterProvider = pdbFile ? new PortablePdbWriterProvider() : null;
                }
                if (pdbFile && module.HasSymbols)
                {
                    using (FileStream dll = File.Create(assemblyPath))
                    using (FileStream pdb = File.Create(pdbPath))
                    {
                        writer.SymbolStream = pdb;
                        module.Write(dll, writer);
                    }
                }
                else
                {
                    module.Write(assemblyPath, writer);
                }
                Console.WriteLine("MirrorWeaverIL: " + Path.GetFileName(assemblyPath) + ": " + replaced + " SyncVar write(s) now call Network<field> setters, " + commands + " [Command](s) get their sender");
            }
            resolver.Dispose();
            return 0;
        }

        private static int Rewrite(ModuleDefinition module)
        {
            // The setter of Network<field> for each [SyncVar] instance field of the assembly.
            Dictionary<FieldDefinition, MethodDefinition> setters = new Dictionary<FieldDefinition, MethodDefinition>();
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (FieldDefinition field in type.Fields)
                {
                    if (field.IsStatic || !field.CustomAttributes.Any(a => a.AttributeType.FullName == SyncVarAttributeName))
                    {
                        continue;
                    }
                    // The Network<field> property must already exist in the assembly. Mirror's
                    // weaver generates it, but this pass only looks it up, so a field without a
                    // matching one-argument instance setter keeps its plain writes.
                    PropertyDefinition property = type.Properties.FirstOrDefault(p => p.Name == PropertyPrefix + field.Name && !p.HasParameters);
                    MethodDefinition setter = property?.SetMethod;
                    if (setter != null && !setter.IsStatic && setter.Parameters.Count == 1)
                    {
                        setters[field] = setter;
                    }
                }
            }
            if (setters.Count == 0)
            {
                return 0;
            }

            int replaced = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods)
                {
                    if (!method.HasBody || (method.IsConstructor && !method.IsStatic) || IsGeneratedAccessor(method))
                    {
                        continue;
                    }
                    Instruction previous = null;
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        // Only stores are rewritten, and reads stay plain field loads. Mirror's
                        // weaver also routes reads of a SyncVar field through its Network<field>
                        // getter.
                        if (instruction.OpCode.Code == Code.Stfld
                            && instruction.Operand is FieldReference fieldReference
                            && (previous == null || previous.OpCode.Code != Code.Volatile)
                            && LocalField(module, fieldReference) is FieldDefinition field
                            && setters.TryGetValue(field, out MethodDefinition setter)
                            && CanCall(type, setter))
                        {
                            instruction.OpCode = OpCodes.Call;
                            instruction.Operand = SetterReference(module, fieldReference, setter);
                            replaced++;
                        }
                        previous = instruction;
                    }
                }
            }
            return replaced;
        }

        // As Mirror fills a [Command]'s `NetworkConnectionToClient sender = null` with the calling connection: a command
        // called with no sender gets the server's side of this process's client connection (NetworkClient.serverConnection:
        // the host's own client, or a client joined to a server of this process).
        private static int FillCommandSenders(ModuleDefinition module)
        {
            int filled = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods)
                {
                    // Only the sender is handled here, and the method body still runs where it is
                    // called. Mirror's weaver instead makes a [Command] call send a message to the
                    // server, where the body runs.
                    ParameterDefinition sender = method.Parameters.FirstOrDefault(p => p.ParameterType.FullName == "Mirror.NetworkConnectionToClient");
                    if (!method.HasBody || sender == null || !method.CustomAttributes.Any(a => a.AttributeType.FullName == "Mirror.CommandAttribute"))
                    {
                        continue;
                    }
                    TypeReference client = new TypeReference("Mirror", "NetworkClient", module, sender.ParameterType.Scope);
                    MethodReference serverConnection = new MethodReference("get_serverConnection", sender.ParameterType, client) { HasThis = false };
                    ILProcessor il = method.Body.GetILProcessor();
                    Instruction first = method.Body.Instructions[0];
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg, sender));
                    // A sender the caller passes is kept, because this branch skips the
                    // replacement when it is not null. In Mirror the caller's argument is not
                    // sent, and the server always passes the connection the command arrived on.
                    il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                    il.InsertBefore(first, il.Create(OpCodes.Call, module.ImportReference(serverConnection)));
                    il.InsertBefore(first, il.Create(OpCodes.Starg, sender));
                    filled++;
                }
            }
            return filled;
        }

        private static bool IsGeneratedAccessor(MethodDefinition method)
        {
            return (method.IsSetter || method.IsGetter)
                && (method.Name.StartsWith("set_" + PropertyPrefix, StringComparison.Ordinal)
                    || method.Name.StartsWith("get_" + PropertyPrefix, StringComparison.Ordinal));
        }

        // The setter as seen from the write: on a generic class, through the same instantiation as the field.
        private static MethodReference SetterReference(ModuleDefinition module, FieldReference field, MethodDefinition setter)
        {
            if (!(field.DeclaringType is GenericInstanceType))
            {
                return module.ImportReference(setter);
            }
            MethodReference reference = new MethodReference(setter.Name, setter.ReturnType, field.DeclaringType)
            {
                HasThis = setter.HasThis,
                ExplicitThis = setter.ExplicitThis,
                CallingConvention = setter.CallingConvention,
            };
            foreach (ParameterDefinition parameter in setter.Parameters)
            {
                reference.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            }
            return reference;
        }

        // The write is only replaced where the setter may be called from (a private setter: the declaring type and
        // the types nested in it, such as lambdas' and async methods' classes).
        private static bool CanCall(TypeDefinition caller, MethodDefinition setter)
        {
            if (setter.IsPublic || setter.IsAssembly || setter.IsFamilyOrAssembly)
            {
                return true;
            }
            TypeDefinition owner = setter.DeclaringType;
            for (TypeDefinition type = caller; type != null; type = type.DeclaringType)
            {
                if (type == owner)
                {
                    return true;
                }
                if ((setter.IsFamily || setter.IsFamilyAndAssembly) && DerivesFrom(type, owner))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DerivesFrom(TypeDefinition type, TypeDefinition baseType)
        {
            for (TypeDefinition current = LocalType(type.Module, type.BaseType); current != null; current = LocalType(type.Module, current.BaseType))
            {
                if (current == baseType)
                {
                    return true;
                }
            }
            return false;
        }

        // The definition of a type of this assembly (through a generic instance too), or null for other assemblies' types:
        // nothing outside the assembly is resolved, since its dependencies are not beside it in obj.
        private static TypeDefinition LocalType(ModuleDefinition module, TypeReference type)
        {
            TypeReference element = type is GenericInstanceType generic ? generic.ElementType : type;
            return element is TypeDefinition definition && definition.Module == module ? definition : null;
        }

        private static FieldDefinition LocalField(ModuleDefinition module, FieldReference field)
        {
            if (field is FieldDefinition definition)
            {
                return definition.Module == module ? definition : null;
            }
            TypeDefinition owner = LocalType(module, field.DeclaringType);
            return owner?.Fields.FirstOrDefault(f => f.Name == field.Name);
        }
    }
}
