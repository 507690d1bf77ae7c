using System;
using System.IO;
using BadNorth.ModMenu;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temporary game folder with the patcher installed, and plugin DLLs made with Mono.Cecil.</summary>
public static class GameFolder
{
    public static string SelectionPath => Path.Combine(Paths.ConfigPath, ModMenuBootstrap.MenuId + ".selection.txt");

    public static void Create()
    {
        // Each call gets its own folder under the temp directory, so files from earlier tests
        // never mix in.
        Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "badnorth-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PatcherPluginPath);
        // The patcher is the assembly that holds ModMenuBootstrap. Preloader.Run finds it only in
        // the patchers folder.
        var patcher = typeof(ModMenuBootstrap).Assembly.Location;
        File.Copy(patcher, Path.Combine(Paths.PatcherPluginPath, Path.GetFileName(patcher)));
    }

    /// <summary>Installs the mod menu plugin beside the patcher and starts the stand-in game.</summary>
    public static Game Launch()
    {
        var plugin = typeof(ModMenuPlugin).Assembly.Location;
        File.Copy(plugin, Path.Combine(Paths.PluginPath, Path.GetFileName(plugin)));
        return Game.Launch(Paths.GameRootPath);
    }

    /// <summary>Writes plugins/<paramref name="file"/> with one empty plugin class [BepInPlugin(id, id, "1.0")] per id.</summary>
    public static string Plugin(string file, params string[] ids)
    {
        var path = Path.Combine(Paths.PluginPath, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Every generated DLL gets a distinct assembly name, so several of them can be loaded into
        // one test process side by side.
        var name = new AssemblyNameDefinition("P" + Guid.NewGuid().ToString("N"), new Version(1, 0));
        using (var assembly = AssemblyDefinition.CreateAssembly(name, name.Name, ModuleKind.Dll))
        {
            var module = assembly.MainModule;
            var attribute = module.ImportReference(typeof(BepInPlugin).GetConstructors()[0]);
            foreach (var id in ids)
            {
                // The type name comes from the current type count, so each id in a file gets its
                // own class name.
                var type = new TypeDefinition("Test", "Plugin" + module.Types.Count, TypeAttributes.Public, module.ImportReference(typeof(BaseUnityPlugin)));
                var constructor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
                var code = constructor.Body.GetILProcessor();
                code.Emit(OpCodes.Ldarg_0);
                // The emitted constructor only calls the protected BaseUnityPlugin constructor.
                // That call reads the attribute and creates the logger and config.
                code.Emit(OpCodes.Call, module.ImportReference(typeof(BaseUnityPlugin).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)[0]));
                code.Emit(OpCodes.Ret);
                type.Methods.Add(constructor);
                var text = module.TypeSystem.String;
                type.CustomAttributes.Add(new CustomAttribute(attribute)
                {
                    ConstructorArguments = { new CustomAttributeArgument(text, id), new CustomAttributeArgument(text, id), new CustomAttributeArgument(text, "1.0") }
                });
                module.Types.Add(type);
            }
            assembly.Write(path);
        }
        return path;
    }
}
