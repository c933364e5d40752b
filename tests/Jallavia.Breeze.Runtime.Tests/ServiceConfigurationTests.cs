/*
 * Checks ServiceConfigurationReader against YAML written into a fresh temporary workspace. xUnit
 * creates a new instance per test, so each test gets its own folder, which Dispose deletes.
 * Reading gives the workflow name, its commands in file order and the configuration path, while a
 * missing file gives null and bad keys throw.
 */
using Jallavia.Breeze.Runtime.Config;

namespace Jallavia.Breeze.Runtime.Tests;

public class ServiceConfigurationTests : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("breeze-ws").FullName;

    public void Dispose() => Directory.Delete(_workspace, true);

    private void WriteConfiguration(string yaml) =>
        File.WriteAllText(Path.Combine(_workspace, ServiceConfigurationReader.ConfigurationFileName), yaml);

    [Fact]
    public void ReadsWorkflowAndCommandsInFileOrder()
    {
        WriteConfiguration("workflow:\n  name: Plastic sorting\n  commands:\n    - TakeDarkReference\n    - TakeWhiteReference\n    - StartPredict\n");

        var data = ServiceConfigurationReader.ReadConfiguration(_workspace);

        Assert.Equal("Plastic sorting", data.Workflow.Name);
        Assert.Equal([Command.TakeDarkReference, Command.TakeWhiteReference, Command.StartPredict], data.Workflow.Commands);
        Assert.Equal(Path.Combine(_workspace, "configuration.yaml"), data.ConfigurationFilePath);
    }

    [Fact]
    public void MissingFileGivesNullAndNameWithIdOrUnknownKeyIsRejected()
    {
        // With no configuration file written yet, the result is null rather than an exception.
        Assert.Null(ServiceConfigurationReader.ReadConfiguration(_workspace));

        // Name and id together are refused with ArgumentException, while an unknown key such as
        // speed fails inside YamlDotNet, so any YamlException subtype passes.
        WriteConfiguration("workflow:\n  name: A\n  id: 6f1c\n");
        Assert.Throws<ArgumentException>(() => ServiceConfigurationReader.ReadConfiguration(_workspace));

        WriteConfiguration("workflow:\n  name: A\n  speed: 3\n");
        Assert.ThrowsAny<YamlDotNet.Core.YamlException>(() => ServiceConfigurationReader.ReadConfiguration(_workspace));
    }
}
