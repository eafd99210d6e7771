/*
 * Contract for a named source of UI files whose Read may return null for a file.
 */
namespace ValteTor.Ui;

public interface IUiSource
{
    string Name { get; }
    string? Read(string file);
}
