// Stand-in for the Windows desktop runtime on Linux, used by stubs/run-linux.sh: writes WinForms'
// assemblies from the Windows desktop runtime package into the run folder as plain IL (the package
// holds ReadyToRun images for Windows, which Linux refuses to load), and drops the Windows desktop
// framework from the run folder's runtime config. Their calls into Windows itself still fail.
using System.Text.Json.Nodes;
using Mono.Cecil;

string pack = args[0];
string run = args[1];
var resolver = new DefaultAssemblyResolver();
resolver.AddSearchDirectory(pack);
foreach (string name in args.Skip(2))
{
    // A running program may hold the copy already written; the package does not change.
    if (File.Exists(Path.Combine(run, name))) continue;
    using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(pack, name), new ReaderParameters { AssemblyResolver = resolver });
    assembly.MainModule.Architecture = TargetArchitecture.I386;
    assembly.MainModule.Attributes = ModuleAttributes.ILOnly;
    assembly.Write(Path.Combine(run, name));
}

string config = Path.Combine(run, "ValteTorGame.runtimeconfig.json");
var root = JsonNode.Parse(File.ReadAllText(config))!;
var frameworks = root["runtimeOptions"]!["frameworks"]!.AsArray();
var desktop = frameworks.FirstOrDefault(f => (string?)f!["name"] == "Microsoft.WindowsDesktop.App");
if (desktop != null && frameworks.Remove(desktop))
    File.WriteAllText(config, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
