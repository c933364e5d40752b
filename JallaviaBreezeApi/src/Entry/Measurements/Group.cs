namespace Jallavia.Breeze.Api.Entry.Measurements;

/// <summary>
/// The folder that holds a workflow's measurements of one kind: each measurement is a sub folder
/// with its measurement.xml.
/// </summary>
public class Group
{
    public Group(string folder)
    {
        Folder = folder;
        Name = new DirectoryInfo(folder).Name;
    }

    public string Folder { get; }

    public string Name { get; }

    public IEnumerable<string> GetMeasurementXmlFiles() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder, "measurement.xml", SearchOption.AllDirectories) : [];

    public override string ToString() => Name;
}
