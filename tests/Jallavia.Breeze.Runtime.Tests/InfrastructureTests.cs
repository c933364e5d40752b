/*
 * Unit tests for the runtime's support types: bounded queues and pools, handover of disposable
 * ownership, send queue byte accounting, big-endian conversion, debounced logging, enum parsing
 * and coded messages. Each test builds its own instances. The logging test uses a private NLog
 * factory with an in-memory target, so no other logger configuration is touched.
 */
using System.Reflection;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Device.Util.MemoryManagement;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Jallavia.Breeze.Runtime.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// Records disposal so ownership transfers can be checked.
    /// </summary>
    private sealed class Resource : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void OverflowQueueDropsNewOrOldestWithoutBlockingAndClosesOnCompleteAdding()
    {
        var queue = new RtOverflowQueue<string>(2, () => "pooled");

        Assert.True(queue.Add("a"));
        Assert.True(queue.Add("b"));
        // Worked: the queue is full after a and b, so adding c is refused and dropped. With the
        // second argument true, d evicts the oldest item, a, which leaves b and d.
        Assert.False(queue.Add("c"));
        Assert.False(queue.Add("d", true));
        Assert.Equal(2, queue.Count);
        Assert.Equal("b", queue.TakeAndWait());
        Assert.Equal("d", queue.TakeAndWait());

        // TakeAndWait blocks on an empty queue: the task is still waiting after 100 ms and returns
        // e once it is added.
        var waiting = Task.Run(queue.TakeAndWait);
        Assert.False(waiting.Wait(100));
        queue.Add("e");
        Assert.Equal("e", waiting.Result);

        queue.CompleteAdding();
        Assert.True(queue.IsCompleted);
        // After CompleteAdding, both adding and taking throw.
        Assert.Throws<InvalidOperationException>(() => queue.Add("f"));
        Assert.Throws<InvalidOperationException>(() => queue.TakeAndWait());
    }

    [Fact]
    public void ReuseBagDropsOldestAndPoolsKeepAtMostTheirCapacity()
    {
        // AddCheckCapacity keeps the newest two items, so adding c drops a.
        var bag = new RtOverflowQueueReuseBag<string>(2, () => "created");
        bag.AddCheckCapacity("a");
        bag.AddCheckCapacity("b");
        bag.AddCheckCapacity("c");
        Assert.Equal(2, bag.Count);
        Assert.True(bag.TryDequeue(out var first));
        Assert.True(bag.TryDequeue(out var second));
        Assert.Equal(("b", "c"), (first, second));
        Assert.False(bag.TryDequeue(out _));

        // Only two reused items are kept and z is never returned, so the third dequeue calls the
        // factory.
        bag.AddReuse("x");
        bag.AddReuse("y");
        bag.AddReuse("z");
        Assert.Equal(["x", "y", "created"], new[] { bag.DequeueReuseOrCreate(), bag.DequeueReuseOrCreate(), bag.DequeueReuseOrCreate() });

        var pool = new RtConcurrentQueue<string>(3, () => "created");
        // EnsureAtCapacity fills the pool from the factory up to its capacity of 3.
        pool.EnsureAtCapacity();
        Assert.Equal(3, pool.Count);
        pool.Clear();
        pool.CompleteAdding();
        // After CompleteAdding, Add is ignored without throwing, unlike RtOverflowQueue.
        pool.Add("late");
        Assert.Equal(0, pool.Count);
    }

    [Fact]
    public void HandedOverObjectIsDisposedOnlyByItsNewOwner()
    {
        var resource = new Resource();
        var oldOwner = new OwnedDisposable<Resource>(() => resource);
        // HandOver moves the object out: disposing the old owner then leaves it alive, and
        // borrowing from the old owner throws.
        var moved = oldOwner.HandOver();
        oldOwner.Dispose();
        Assert.False(resource.Disposed);
        Assert.Throws<InvalidOperationException>(() => oldOwner.Borrow());

        var newOwner = new OwnedDisposable<Resource>(moved);
        Assert.Same(resource, newOwner.Borrow());
        // The new owner has consumed the handed-over token, so adopting it again throws.
        Assert.Throws<InvalidOperationException>(() => moved.Adopt());
        newOwner.Dispose();
        Assert.True(resource.Disposed);

        var kept = new Resource();
        // An owner that never handed its object over disposes it.
        new OwnedDisposable<Resource>(() => kept).Dispose();
        Assert.True(kept.Disposed);
    }

    [Fact]
    public void ClearedSendQueueTakesTheBytesOfAPackageSharedByThreeClientsOffOnce()
    {
        // As BroadcastData queues one pooled buffer for three clients: only the last counts its bytes.
        var queue = new SendQueueManager<string>("test");
        // One rented buffer is shared by three sends.
        var shared = new SharedArray(System.Buffers.ArrayPool<byte>.Shared.Rent(10), 3);
        for (var i = 0; i < 3; i++) queue.Enqueue(new SendQueueManager<string>.SendDataDto(shared, i == 2, 10, null!));
        // Worked: three entries of 10 bytes count 10, not 30, and clearing takes those 10 off
        // exactly once.
        Assert.Equal(10, queue.SendQueueCurrentSize);
        queue.Clear();
        Assert.Equal(0, queue.SendQueueCurrentSize);
    }

    [Fact]
    public void BigEndianConversionsChainPositionsAndKeepTheSign()
    {
        var packet = new byte[8];
        // Each writer returns the next free position: 0, then 2, then 6.
        var pos = packet.ToBytesShortBigEndian(0, 0x0102);
        pos = packet.ToBytesIntBigEndian(pos, 0x03040506);
        // Worked: -2 is 0xFFFE in two's complement, written high byte first.
        packet.ToBytesShortBigEndian(pos, -2);

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xFF, 0xFE }, packet);
        Assert.Equal(0x0102, packet.ToShortBigEndian());
        Assert.Equal(0x03040506, packet.ToIntBigEndian(2));
        // Reading back -2 shows that the 16-bit value is sign-extended; 0x80000000 reads as
        // int.MinValue.
        Assert.Equal(-2, packet[6..8].ToShortBigEndian());
        Assert.Equal(int.MinValue, new byte[] { 0x80, 0, 0, 0 }.ToIntBigEndian());

        var target = new byte[3];
        // When the pieces fill the target exactly, Concat writes into it and returns it. Four
        // bytes do not fit the three-byte target, so the second call returns a different array.
        Assert.Same(target, ArrayHelper.Concat(target, [1], [2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, ArrayHelper.Concat(target, [1, 2], [3, 4]));
    }

    [Fact]
    public void DebouncedMessagesAreLoggedOncePerLevelAndKeyWithinTheInterval()
    {
        var target = new MemoryTarget { Layout = "${level}|${message}" };
        var configuration = new LoggingConfiguration();
        configuration.AddRuleForAllLevels(target);
        using var factory = new LogFactory { Configuration = configuration };
        var logger = factory.GetLogger(nameof(DebouncedMessagesAreLoggedOncePerLevelAndKeyWithinTheInterval));

        // Within the interval each level and key pair logs once. The second Debug on key is
        // dropped, while Warn on the same key and Debug on key2 still log. Without a key, repeated
        // identical text is dropped too.
        logger.DebugDebounced("first", "key");
        logger.DebugDebounced("second", "key");
        logger.WarnDebounced("warning", "key");
        logger.DebugDebounced("other key", "key2");
        logger.TraceDebounced("same text {0}");
        logger.TraceDebounced("same text {0}");

        Assert.Equal(["Debug|first", "Warn|warning", "Debug|other key", "Trace|same text {0}"], target.Logs);
    }

    [Fact]
    public void EnumUtilFallsBackForMissingUnknownAndUndefinedValues()
    {
        // Names match without regard to case and numeric strings map by value; null, unknown names
        // and undefined numbers give the fallback.
        Assert.Equal(LogType.Warn, "warn".ToEnum(LogType.Error));
        Assert.Equal(LogType.Warn, EnumUtil.ToEnum("1", LogType.Error));
        Assert.Equal(LogType.Important, EnumUtil.ToEnum<LogType>(null, LogType.Important));
        Assert.Equal(LogType.Important, "Fatal".ToEnum(LogType.Important));
        Assert.Equal(LogType.Important, "42".ToEnum(LogType.Important));
        // Without a fallback, an unknown name throws ArgumentException.
        Assert.Throws<ArgumentException>(() => "Fatal".ToEnum<LogType>());
    }

    [Fact]
    public void CodedMessagesHaveDistinctCodesAndKeepNameCodeAndCameraWhenTheTextIsReplaced()
    {
        // Every public static field is read and cast to CodedMessage, so a field of any other type
        // would make the cast throw.
        var messages = typeof(CodedMessage).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (field.Name, Message: (CodedMessage)field.GetValue(null)!)).ToList();

        Assert.All(messages, m => Assert.Equal(m.Name, m.Message.Name));
        Assert.Equal(messages.Count, messages.Select(m => m.Message.Code).Distinct().Count());
        // Codes 5000 to 5999 belong to exactly the messages whose names start with Progress, and
        // to no others.
        Assert.All(messages, m => Assert.Equal(m.Name.StartsWith("Progress"), m.Message.Code is >= 5000 and < 6000));

        // Worked: AddCameraId(2) plus the replacement text give "Camera 2: Calibration", while the
        // name and code stay those of StartCameraProcessError.
        var replaced = new CodedMessage(CodedMessage.StartCameraProcessError.AddCameraId(2), "Calibration");
        Assert.Equal((CodedMessage.StartCameraProcessError.Name, CodedMessage.StartCameraProcessError.Code, "Camera 2: Calibration"),
            (replaced.Name, replaced.Code, replaced.Message));
        // A CodedException made from plain text carries the general error code.
        Assert.Equal(CodedMessage.GeneralError.Code, new CodedException("plain").CodedMessage.Code);
    }
}
