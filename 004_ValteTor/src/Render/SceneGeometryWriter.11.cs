namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
}
