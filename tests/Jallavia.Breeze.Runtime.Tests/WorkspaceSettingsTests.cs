/*
 * Tests the settings read from a BreezeProperties.xml in a temporary workspace. It covers ports,
 * camera slots, sample mover and measurement settings from the example file and from hand-written
 * partial files, and the refusal of a workspace with no such file. It checks that measurement
 * values set at run time survive a reload until the file's write time moves. It also covers the
 * selected mover's motor setup and white-reference positioning, and the migration of a
 * measurement.xml to a measurement.pb sample.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Breeze.Runtime.Workspace.Settings;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tests;

public class WorkspaceSettingsTests : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("breeze-ws").FullName;

    public void Dispose() => Directory.Delete(_workspace, true);

    private string Properties => Path.Combine(_workspace, "BreezeProperties.xml");

    private static string ExampleProperties([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "BreezeProperties.xml");

    /// <summary>
    /// Wraps the content in a root element, so each test writes only the sections it needs.
    /// </summary>
    private void WriteProperties(string content) => File.WriteAllText(Properties, $"<root>{content}</root>");

    /// <summary>
    /// Answers every interface call with a default: a new instance, which is zero, for value-type
    /// returns, and null for reference types and void. As a camera, it lets the mover run with no
    /// device.
    /// </summary>
    public class DefaultsProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    [Fact]
    public void ExampleWorkspaceGivesPortsCameraSlotAndMeasurementSettingsAndMissingElementsKeepDefaults()
    {
        File.Copy(ExampleProperties(), Properties);

        var runtimeSettings = new RuntimeSettings(Properties);
        Assert.Equal((2000, 2500, 3000), (runtimeSettings.CommandPort, runtimeSettings.EventPort, runtimeSettings.StreamPort));
        var cameras = new MultiCameraSettings(Properties, _workspace);
        Assert.Equal("SimulatorCamera", cameras.Settings[0].SelectedCamera.DeviceName);
        Assert.Equal("0", cameras.Settings[0].SelectedCamera.Arguments["CameraId"]);
        // Only the first camera slot is configured in the example; every other slot stays null.
        Assert.All(cameras.Settings.Skip(1), slot => Assert.Null(slot));
        Assert.Null(new SampleMoverSettings(Properties, _workspace).Settings.SelectedMover);

        // Only the command port and queue size are given here, so the event and stream ports keep
        // 2500 and 3000. The measurement values keep 100 white frames, the pipeline rate keeper
        // on, and a zero dark-reference validity.
        WriteProperties("<server><commandPort>4100</commandPort></server><measurement><runtimeQueueSize>7</runtimeQueueSize></measurement>");
        runtimeSettings = new RuntimeSettings(Properties);
        Assert.Equal((4100, 2500, 3000), (runtimeSettings.CommandPort, runtimeSettings.EventPort, runtimeSettings.StreamPort));
        var measurement = new MeasurementSettings(Properties);
        Assert.Equal((7, 100, true, TimeSpan.Zero), (measurement.RuntimeQueueSize, measurement.WhiteReferenceFrames, measurement.UsePipelineRateKeeper, measurement.DarkReferenceValid));
    }

    [Fact]
    public void WorkspaceWithoutBreezePropertiesIsRefused() =>
        Assert.Throws<WorkspaceInformationException>(() => new DefaultWorkspace(new WorkspacePath(_workspace), false));

    [Fact]
    public void MeasurementSettingsSetAtRunTimeStayUntilTheFileChanges()
    {
        WriteProperties("<measurement><darkReferenceValidTime>60</darkReferenceValidTime></measurement>");
        var settings = new MeasurementSettings(Properties);
        Assert.Equal(TimeSpan.FromSeconds(60), settings.DarkReferenceValid);

        // A value set in memory is kept by Reload while the file's write time is unchanged.
        settings.DarkReferenceValid = TimeSpan.FromSeconds(5);
        settings.Reload();
        Assert.Equal(TimeSpan.FromSeconds(5), settings.DarkReferenceValid);

        WriteProperties("<measurement><darkReferenceValidTime>90</darkReferenceValidTime></measurement>");
        // Moving the write time a minute ahead makes sure it differs from the one last read, so
        // the next Reload reads the new 90 seconds.
        File.SetLastWriteTime(Properties, DateTime.Now.AddMinutes(1));
        settings.Reload();
        Assert.Equal(TimeSpan.FromSeconds(90), settings.DarkReferenceValid);
    }

    [Fact]
    public void SelectedMoverInitializesItsMotorsAndTakesTheWhiteReferenceAtItsPosition()
    {
        File.WriteAllText(Path.Combine(_workspace, "motor.cfg"), "");
        // selected="Tray" picks the Tray element, so the Other mover with its conveyor and
        // position 1 is ignored.
        WriteProperties("""
            <sampleMover selected="Tray">
              <Other whiteReferencePosition="1"><TestSampleMoverConveyor/></Other>
              <Tray whiteReferencePosition="40">
                <TestSampleMoverTray><MaxSpeedMm>1000</MaxSpeedMm><Config>motor.cfg</Config></TestSampleMoverTray>
                <TestSampleMoverConveyor/>
              </Tray>
            </sampleMover>
            """);
        var mover = new SampleMoverSettings(Properties, _workspace).Settings.SelectedMover!;
        var initialized = new List<(string Name, string Speed, string Config)>();
        // The callback records each motor's name and arguments instead of creating a device, so
        // nothing is added to mover.Motors.
        mover.InitializeMotors(new CommandArgs(), (args, name) => initialized.Add((name, args.GetValue("MaxSpeedMm"), args.GetValue("Config"))), null);
        Assert.Equal("Tray", mover.DeviceName);
        // Motors come in document order. The relative Config comes back joined to the workspace
        // path, and the conveyor, which has no child elements, gives empty strings for both keys.
        Assert.Equal([("TestSampleMoverTray", "1000", Path.Combine(_workspace, "motor.cfg")), ("TestSampleMoverConveyor", "", "")], initialized);

        var camera = DispatchProxy.Create<ICamera, DefaultsProxy>();
        var progress = BreezeProgressImpl.CreateEmpty();
        // With no motor in Motors the result is null; the delegate throws, so the test would fail
        // if that exception escaped.
        Assert.Null(mover.TakeWhiteReference<string>(progress, camera, () => throw new InvalidOperationException()));

        var tray = new TestSampleMoverTray();
        tray.Initialize(new CommandArgs(new Dictionary<string, string> { ["MaxSpeedMm"] = "1000" }));
        mover.Motors.Add(tray);
        // Once a tray motor is added, the delegate runs while the tray is at the white-reference
        // position 40.
        Assert.Equal("at 40", mover.TakeWhiteReference(progress, camera, () => "at " + tray.Position));
        // After the reference is taken, the tray is back at position 0.
        Assert.Equal(0f, tray.Position);
    }

    [Fact]
    public void MeasurementXmlMigratesToTheSampleMessageOnce()
    {
        var xml = Path.Combine(_workspace, "measurement.xml");
        File.WriteAllText(xml, """
            <?xml version="1.0" encoding="utf-8"?>
            <measurement name="m1">
              <descriptors><descriptor id="9" value="1"/></descriptors>
              <samples>
                <sample segmentation="2">
                  <identifiers><id name="Batch">B7</id></identifiers>
                  <settings>
                    <path type="hole"><point x="1" y="2"/><point x="3" y="4"/></path>
                    <average>0.5;1.5</average>
                  </settings>
                  <variables>
                    <variable name="Class" id="1"><qualitative className="Plastic" id="3"/></variable>
                    <variable name="Moisture" id="2"><quantitative unit="%" value="12.5"/></variable>
                  </variables>
                  <descriptors><descriptor id="4" value="0.25"/></descriptors>
                  <samples><sample segmentation="5"/></samples>
                </sample>
              </samples>
            </measurement>
            """);

        // Migration writes measurement.pb next to the xml. Running it again on an emptied xml
        // leaves that file as the first run made it, which the checks below confirm.
        SettingsMigrate.MigrateXmlToProto(xml, null);
        File.WriteAllText(xml, "<measurement/>");
        SettingsMigrate.MigrateXmlToProto(xml, null);

        var sample = Sample.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(_workspace, "measurement.pb")));
        Assert.Equal(2, sample.Segmentation);
        Assert.Equal(("Batch", "B7"), (sample.Identifiers[0].Name, sample.Identifiers[0].Value));
        Assert.Equal(Sample.Types.Path.Types.Type.Hole, sample.Paths[0].Type);
        // Points keep their order, and the hole path type maps to the enum's Hole value.
        Assert.Equal([(1, 2), (3, 4)], sample.Paths[0].Points.Select(p => (p.X, p.Y)));
        Assert.Equal([0.5f, 1.5f], sample.Averages);
        Assert.Equal(("Plastic", 3), (sample.Variables[0].Qualitative.ClassName, sample.Variables[0].Qualitative.Id));
        Assert.Equal(("%", 12.5f, 2), (sample.Variables[1].Quantitative.Unit, sample.Variables[1].Quantitative.Value, sample.Variables[1].Id));
        Assert.Equal((4, 0.25f), (sample.Descriptors.Single().Id, sample.Descriptors.Single().Value));
        Assert.Equal(5, sample.Samples.Single().Segmentation);
    }
}
