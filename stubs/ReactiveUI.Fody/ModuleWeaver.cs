// Stand-in for the ReactiveUI.Fody package (not served): an in-solution Fody weaver. Each auto-property marked
// [Reactive] gets a setter that calls ReactiveUI's RaiseAndSetIfChanged on its backing field, so it raises the change.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning() => new[] { "ReactiveUI" };

    public override bool ShouldCleanReference => false;

    public override void Execute()
    {
        var raiseAndSetIfChanged = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
            .Methods.Single(x => x.Name == "RaiseAndSetIfChanged"));

        foreach (var type in ModuleDefinition.GetTypes())
        {
            // Only [Reactive] properties are woven here, while the real ReactiveUI.Fody weaver
            // also rewrites properties marked [ObservableAsProperty].
            foreach (var property in type.Properties.Where(x => x.CustomAttributes.Any(a => a.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
            {
                var field = type.Fields.Single(x => x.Name == $"<{property.Name}>k__BackingField");
                var raise = new GenericInstanceMethod(raiseAndSetIfChanged) { GenericArguments = { type, property.PropertyType } };
                var il = property.SetMethod.Body.GetILProcessor();
                property.SetMethod.Body.Instructions.Clear();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, field);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldstr, property.Name);
                il.Emit(OpCodes.Call, raise);
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
                WriteInfo($"{type.Name}.{property.Name} raises its change");
            }
        }
    }
}
