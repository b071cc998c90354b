// Stand-in for ReactiveUI.Fody's build-time weaver: each [Reactive] auto-property of a ReactiveObject gets the setter
// this.RaiseAndSetIfChanged(ref <backing field>, value, "Name").
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttribute = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    // Fody would drop the reference that shares the weaver's name (ReactiveUI): the woven setters need it.
    public override bool ShouldCleanReference => false;

    public override IEnumerable<string> GetAssembliesForScanning() => new[] { "ReactiveUI" };

    /// <summary>
    /// Only [Reactive] properties are rewritten here, while ReactiveUI.Fody's weaver also handles
    /// [ObservableAsProperty] properties.
    /// </summary>
    public override void Execute()
    {
        var raiseAndSetIfChanged = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
            .Methods.Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4));

        foreach (var type in ModuleDefinition.GetTypes())
        foreach (var property in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttribute)))
        {
            var name = $"{type.FullName}.{property.Name}";
            if (!IsReactiveObject(type))
                throw new WeavingException($"[Reactive] {name}: the class does not derive from ReactiveUI.ReactiveObject.");
            var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
            if (field == null || property.SetMethod == null || property.SetMethod.IsStatic)
                throw new WeavingException($"[Reactive] {name}: only an instance auto-property with a setter can be reactive.");

            TypeReference self = type;
            if (type.HasGenericParameters)
            {
                var instance = new GenericInstanceType(type);
                type.GenericParameters.ToList().ForEach(instance.GenericArguments.Add);
                self = instance;
            }

            var call = new GenericInstanceMethod(raiseAndSetIfChanged);
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(property.PropertyType);

            var body = property.SetMethod.Body;
            body.Instructions.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, new FieldReference(field.Name, field.FieldType, self));
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }
    }

    private static bool IsReactiveObject(TypeDefinition type)
    {
        for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
            if (baseType.FullName == "ReactiveUI.ReactiveObject")
                return true;
        return false;
    }
}
