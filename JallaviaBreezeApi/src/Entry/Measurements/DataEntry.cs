namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// An entry of the workspace, known by its id and name.
/// </summary>
public abstract class DataEntry
{
    public abstract string Uid { get; }

    public abstract string Name { get; }

    public override string ToString() => Name;
}
