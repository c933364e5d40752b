// Stands in for the IDS peak .NET SDK (peak, peak.core, peak.core.nodes) that IDSCamera, DeviceManagerHolder
// and NodeMapService call: the IDS peak native libraries, their GenTL producers and IDS cameras are not on
// these machines. The device manager loads no producer and finds no device; the types that only an opened
// device hands out (devices, streams, buffers, node maps) are abstract, as no instance of them can exist here.
using peak.core;

namespace peak
{
    public static class Library
    {
        // The native library is absent, so there is nothing to load or to release.
        public static void Initialize() { }

        public static void Close() { }

        /// <summary>
        /// A fixed string stands in for the installed library's version, so a logged version here
        /// names no IDS peak release.
        /// </summary>
        public static string Version() => "stand-in (IDS peak not installed)";
    }

    public sealed class DeviceManager : IDisposable
    {
        public enum UpdatePolicy
        {
            DontScanEnvironmentForProducerLibraries
        }

        private static DeviceManager? _instance;

        // Raised by the SDK when producers report devices; no producer runs here, so they never fire.
        public event Action<object, DeviceDescriptor>? DeviceFoundEvent;
        public event Action<object, string>? DeviceLostEvent;
        public event Action<object, DeviceDescriptor>? DeviceDisconnectedEvent;
        public event Action<object, DeviceDescriptor, DeviceReconnectInformation>? DeviceReconnectedEvent;
        public event Action<object>? DeviceListChangedEvent;

        private DeviceManager() { }

        public static DeviceManager Instance() => _instance ??= new DeviceManager();

        // The GenTL producers are native libraries that cannot be loaded here, so none is added and an
        // update finds no device.
        public void AddProducerLibrary(string path) { }

        public void Update(UpdatePolicy policy) { }

        public IReadOnlyList<DeviceDescriptor> Devices() => [];

        public void Dispose()
        {
            DeviceFoundEvent = null;
            DeviceLostEvent = null;
            DeviceDisconnectedEvent = null;
            DeviceReconnectedEvent = null;
            DeviceListChangedEvent = null;
            _instance = null;
        }
    }
}

namespace peak.core
{
    using peak.core.nodes;

    public enum DeviceAccessType { Control }

    public enum AcquisitionStartMode { Default }

    public enum AcquisitionStopMode { Default }

    public enum DataStreamFlushMode { DiscardAll }

    public readonly record struct Timeout(ulong Milliseconds)
    {
        public static explicit operator Timeout(int milliseconds) => new((ulong)milliseconds);
    }

    public abstract class DeviceDescriptor
    {
        public abstract string Key();
        public abstract string SerialNumber();
        public abstract bool IsOpenable(DeviceAccessType accessType);
        public abstract Device OpenDevice(DeviceAccessType accessType);
        public abstract Device OpenedDevice();
        public abstract Interface ParentInterface();
    }

    public abstract class DeviceReconnectInformation
    {
        public abstract bool IsSuccessful();
        public abstract bool IsRemoteDeviceAcquisitionRunning();
        public abstract bool IsRemoteDeviceConfigurationRestored();
    }

    public abstract class Interface
    {
        public abstract string DisplayName();
        public abstract ProducerSystem ParentSystem();
        public abstract IReadOnlyList<NodeMap> NodeMaps();
    }

    public abstract class ProducerSystem
    {
        public abstract Port Port();
    }

    public abstract class Port
    {
        public abstract string ModelName();
    }

    public abstract class RemoteDevice
    {
        public abstract IReadOnlyList<NodeMap> NodeMaps();
    }

    public abstract class Device : IDisposable
    {
        public abstract RemoteDevice RemoteDevice();
        public abstract Interface ParentInterface();
        public abstract IReadOnlyList<DataStreamDescriptor> DataStreams();
        public abstract void Dispose();
    }

    public abstract class DataStreamDescriptor
    {
        public abstract DataStream OpenDataStream();
        public abstract DataStream OpenedDataStream();
    }

    public abstract class Buffer
    {
        public abstract IntPtr BasePtr();
        public abstract ulong Size();
    }

    public abstract class DataStream : IDisposable
    {
        public const ulong INFINITE_NUMBER = ulong.MaxValue;

        public abstract Buffer AllocAndAnnounceBuffer(ulong size);
        public abstract void QueueBuffer(Buffer buffer);
        public abstract void RevokeBuffer(Buffer buffer);
        public abstract IReadOnlyList<Buffer> AnnouncedBuffers();
        public abstract ulong NumBuffersAnnouncedMinRequired();
        public abstract void StartAcquisition(AcquisitionStartMode mode = AcquisitionStartMode.Default, ulong numToAcquire = INFINITE_NUMBER);
        public abstract void StopAcquisition(AcquisitionStopMode mode = AcquisitionStopMode.Default);
        public abstract void Flush(DataStreamFlushMode mode);
        public abstract Buffer WaitForFinishedBuffer(Timeout timeout);
        public abstract void KillWait();
        public abstract bool IsGrabbing();
        public abstract void Dispose();
    }
}

namespace peak.core.nodes
{
    public abstract class NodeMap
    {
        public abstract bool HasNode(string name);
        public abstract Node FindNode(string name);
        public abstract IntegerNode? TryFindNodeInteger(string name);
    }

    public abstract class Node;

    public abstract class IntegerNode : Node
    {
        public abstract long Value();
        public abstract void SetValue(long value);
        public abstract long Minimum();
        public abstract long Maximum();
        public abstract long Increment();
    }

    public abstract class FloatNode : Node
    {
        public abstract double Value();
        public abstract void SetValue(double value);
        public abstract double Minimum();
        public abstract double Maximum();
        public abstract bool HasConstantIncrement();
        public abstract double Increment();
    }

    public abstract class BooleanNode : Node
    {
        public abstract bool Value();
        public abstract void SetValue(bool value);
    }

    public abstract class StringNode : Node
    {
        public abstract string Value();
    }

    public abstract class EnumerationEntryNode : Node
    {
        public abstract string SymbolicValue();
    }

    public abstract class EnumerationNode : Node
    {
        public abstract EnumerationEntryNode CurrentEntry();
        public abstract void SetCurrentEntry(string symbolicValue);
    }

    public abstract class CommandNode : Node
    {
        public abstract void Execute();
        public abstract void WaitUntilDone();
    }
}
