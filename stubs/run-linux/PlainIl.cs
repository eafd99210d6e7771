// Stand-in for the Windows desktop runtime on Linux, used by stubs/run-linux.sh: writes WinForms'
// assemblies from the Windows desktop runtime package into the run folder as plain IL (the package
// holds ReadyToRun images for Windows, which Linux refuses to load), and drops the Windows desktop
// framework from the run folder's runtime config. GDI+'s library resolver is let through to the runtime's
// own search, so that gdiplus.dll in the run folder (a link to Debian's libgdiplus) serves GDI+. Their
// other calls into Windows itself still fail.
using System.Text.Json.Nodes;
using Mono.Cecil;
using Mono.Cecil.Cil;

string pack = args[0];
string run = args[1];
var resolver = new DefaultAssemblyResolver();
resolver.AddSearchDirectory(pack);
foreach (string name in args.Skip(2))
{
    // A running program may hold the copy already written; the package does not change, so only a copy
    // older than this tool is written again.
    string target = Path.Combine(run, name);
    if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(typeof(Program).Assembly.Location)) continue;
    using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(pack, name), new ReaderParameters { AssemblyResolver = resolver });
    assembly.MainModule.Architecture = TargetArchitecture.I386;
    assembly.MainModule.Attributes = ModuleAttributes.ILOnly;
    // GDI+'s library resolver throws PlatformNotSupportedException off Windows; it answers IntPtr.Zero
    // instead, so that the runtime's own search goes on.
    foreach (var method in assembly.MainModule.GetType("Windows.Win32.PInvokeGdiPlus/<>c")?.Methods ?? [])
        if (method.ReturnType.FullName == "System.IntPtr" && method.Parameters.Count == 3)
        {
            method.Body = new MethodBody(method);
            var il = method.Body.GetILProcessor();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Ret);
        }
    assembly.Write(target);
}

string config = Path.Combine(run, "ValteTorGame.runtimeconfig.json");
var root = JsonNode.Parse(File.ReadAllText(config))!;
var frameworks = root["runtimeOptions"]!["frameworks"]!.AsArray();
var desktop = frameworks.FirstOrDefault(f => (string?)f!["name"] == "Microsoft.WindowsDesktop.App");
if (desktop != null && frameworks.Remove(desktop))
    File.WriteAllText(config, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
