/*
 * Lets camera code read, write and execute GenICam nodes of an IDS peak NodeMap by name. Each
 * typed accessor finds the node and casts it to the one node class its value type needs. A node of
 * another class becomes a CodedException with IDSError that names the node and the camera. The
 * camera passed in is used only for that message.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device.Devices.Cameras;
using peak.core.nodes;
using static Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.IDS;

/// <summary>
/// Each type maps to one node class: bool to BooleanNode, int to IntegerNode and float to
/// FloatNode. Strings are the exception: GetValueString reads a StringNode, but SetValue with a
/// string selects an EnumerationNode entry.
/// </summary>
public interface INodeMapService
{
    bool HasNode(string name);
    bool GetValueBool(string name);
    int GetValueInt(string name);
    float GetValueFloat(string name);
    string GetValueString(string name);
    string GetCurrentEnumValue(string name);
    void SetValue(string name, bool value);
    void SetValue(string name, int value);
    void SetValue(string name, float value);
    void SetValue(string name, string value);
    void SetValueMaximum(string name);
    DataTypeSettings GetDataTypeSettings(string name);
    void ExecuteCommand(string name);
}

/// <summary>
/// Reads and writes the GenICam nodes of an IDS camera's remote device node map by name.
/// </summary>
public class NodeMapService(Camera camera) : INodeMapService
{
    /// <summary>
    /// Must be set in the object initializer, because every member reads it and the constructor
    /// does not set it.
    /// </summary>
    public required NodeMap NodeMap { get; init; }

    public bool HasNode(string name) => NodeMap.HasNode(name);

    public bool GetValueBool(string name) => Find<BooleanNode>(name).Value();

    /// <summary>
    /// The long value is narrowed by a plain cast, which in an unchecked context keeps only the low
    /// 32 bits.
    /// </summary>
    public int GetValueInt(string name) => (int)Find<IntegerNode>(name).Value();

    /// <summary>
    /// The double value is narrowed to float and may lose precision.
    /// </summary>
    public float GetValueFloat(string name) => (float)Find<FloatNode>(name).Value();

    public string GetValueString(string name) => Find<StringNode>(name).Value();

    /// <summary>
    /// Returns the symbolic name of the current entry, the same kind of string that SetValue with a
    /// string accepts.
    /// </summary>
    public string GetCurrentEnumValue(string name) => Find<EnumerationNode>(name).CurrentEntry().SymbolicValue();

    public void SetValue(string name, bool value) => Find<BooleanNode>(name).SetValue(value);

    public void SetValue(string name, int value) => Find<IntegerNode>(name).SetValue(value);

    public void SetValue(string name, float value) => Find<FloatNode>(name).SetValue(value);

    // String values select an entry of an enumeration node (e.g. TriggerMode "On").
    public void SetValue(string name, string value) => Find<EnumerationNode>(name).SetCurrentEntry(value);

    public void SetValueMaximum(string name)
    {
        // Unlike Find, this switches on the node's class, so both integer and float nodes are
        // accepted. Any other class throws with "numeric" in the message.
        switch (NodeMap.FindNode(name))
        {
            case IntegerNode integerNode:
                integerNode.SetValue(integerNode.Maximum());
                break;
            case FloatNode floatNode:
                floatNode.SetValue(floatNode.Maximum());
                break;
            default:
                throw NotOfType(name, "numeric");
        }
    }

    // A node the camera does not have is reported as unavailable rather than as an error.
    public DataTypeSettings GetDataTypeSettings(string name)
    {
        if (!NodeMap.HasNode(name))
        {
            return new DataTypeSettings(false);
        }

        // A float node without a constant increment reports NaN as its step. A node that exists
        // but is neither integer nor float gets the parameterless DataTypeSettings rather than the
        // false given for a missing node.
        return NodeMap.FindNode(name) switch
        {
            IntegerNode node => new DataTypeSettings(true, node.Minimum(), node.Maximum(), node.Increment()),
            FloatNode node => new DataTypeSettings(true, node.Minimum(), node.Maximum(),
                node.HasConstantIncrement() ? node.Increment() : double.NaN),
            _ => new DataTypeSettings()
        };
    }

    public void ExecuteCommand(string name)
    {
        var command = Find<CommandNode>(name);
        command.Execute();
        // Blocks until the camera reports the command as done, so its effect is in place when this
        // returns.
        command.WaitUntilDone();
    }

    /// <summary>
    /// as gives null for a node of another class, which becomes the coded exception naming T. For
    /// example, asking for IntegerNode on a float node gives "is not a IntegerNode node".
    /// </summary>
    private T Find<T>(string name) where T : Node =>
        NodeMap.FindNode(name) as T ?? throw NotOfType(name, typeof(T).Name);

    private CodedException NotOfType(string name, string type) =>
        new(CodedMessage.IDSError, $"Node {name} of {camera.GetName} is not a {type} node");
}
