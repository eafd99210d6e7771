using System.IO;

namespace ValteTor.Ui;

/// <summary>Leest UI-bestanden uit de resources die in het programma zijn ingebouwd.</summary>
public sealed class EmbeddedUiSource : IUiSource
{
    public string Name => "ingebouwd";

    public string Read(string file)
    {
        // Resources are looked up under the "FunCraft.Ui/" prefix followed by the file name.
        using (Stream stream = typeof(EmbeddedUiSource).Assembly.GetManifestResourceStream("FunCraft.Ui/" + file))
        {
            // A missing resource returns null instead of throwing. Callers must check for null.
            if (stream == null) return null;
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}

/// <summary>Leest UI-bestanden uit een map op schijf.</summary>
public sealed class FolderUiSource : IUiSource
{
    private readonly string _folder;
    public FolderUiSource(string folder) { _folder = folder; }
    public string Name => _folder;
    public string Read(string file)
    {
        string path = Path.Combine(_folder, file);
        // A missing file returns null, just like the embedded source.
        if (!File.Exists(path)) return null;
        return File.ReadAllText(path);
    }
}
