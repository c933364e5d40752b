/*
 * Checks that ENVI raw files survive a write and read round trip. Frames written by RawFileWriter,
 * and files built by hand in every interleave, sample type and byte order, are read back through
 * RawFile headers, whole-file reads, chunked iterators and FrameIterator. The cell values are
 * compared against the single formula Value, which both the writers and AssertCube use. Other
 * tests check which exception each missing, truncated or incomplete file throws, the metadata
 * round trip through XML and description text, and the reading of an extended ZalneTiaHeader. Each
 * test instance writes into its own temporary folder, which Dispose deletes.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tests;

public class RawFileTests : IDisposable
{
    /// <summary>
    /// The largest cell, Value(2, 3, 4) = 80 + 24 + 4 + 1 = 109, fits a byte, so the Byte data size
    /// can hold the same cube as Short and Float.
    /// </summary>
    private const int Lines = 3, Bands = 4, Samples = 5;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder from this
    /// initializer.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("breeze-raw").FullName;
    private readonly BandNames _wavelengths = new(["400.5", "500", "600", "700"]);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Every test uses the base name "measurement", so the reader finds measurement.raw next to
    /// measurement.hdr.
    /// </summary>
    private string RawPath => Path.Combine(_folder, "measurement.raw");

    // Distinct small whole numbers, exact in every sample type.
    private static float Value(int line, int band, int sample) => line * 40 + band * 8 + sample + 1;

    /// <summary>
    /// A frame is one line, and its rows are the selected bands in the order given. With a null
    /// selection all four bands are expected in order 0 to 3; with [3, 1], row 0 must hold band 3
    /// and row 1 band 1.
    /// </summary>
    private static void AssertCube(IReadOnlyList<RawFrame> frames, int[]? bands = null)
    {
        bands ??= Enumerable.Range(0, Bands).ToArray();
        Assert.Equal(Lines, frames.Count);
        for (var l = 0; l < Lines; l++)
        {
            Assert.Equal(bands.Length, frames[l].Rows.Value);
            for (var b = 0; b < bands.Length; b++)
            {
                for (var s = 0; s < Samples; s++)
                {
                    Assert.Equal(Value(l, bands[b], s), frames[l][b, s]);
                }
            }
        }
    }

    /// <summary>
    /// SelectMany is lazy, so each frame is copied as its chunk is enumerated, and the list doesn't
    /// depend on the iterator keeping earlier frame buffers.
    /// </summary>
    private static List<RawFrame> Copy(IEnumerable<List<RawFrame>> chunks) =>
        chunks.SelectMany(chunk => chunk.Select(f => f.Copy())).ToList();

    [Theory]
    [InlineData(DataSize.Byte)]
    [InlineData(DataSize.Short)]
    [InlineData(DataSize.Float)]
    public void WrittenCubeReadsBackWithItsHeader(DataSize dataSize)
    {
        // Frame l gets Value(l, b, s) at band b, sample s, in the data size under test.
        var frames = Enumerable.Range(0, Lines).Select(l =>
        {
            var frame = RawHelper.CreateFrame(dataSize, new BandCount(Bands), new LineWidth(Samples), _wavelengths);
            for (var b = 0; b < Bands; b++)
                for (var s = 0; s < Samples; s++)
                    frame[b, s] = Value(l, b, s);
            return frame;
        }).ToList();
        var target = new RtReferenceTarget([0.5f, 0.25f, 1, 1]);
        RawFileWriter.WriteFramesAndHeader(_folder, "measurement", frames, _wavelengths, new RgbBands(3, 2, 0),
            "\n  Camera name = Test\n  Integration time = 1500.5\n", null, target);

        var file = new RawFile(RawPath);
        var header = file.ReadHeader();
        // The header's line count is the number of frames written.
        Assert.Equal((Samples, Lines, Bands, dataSize), (header.LineWidth.Value, header.FrameCount.Value, header.BandCount.Value, header.DataSize));
        // The writer's output is BIL, little-endian and has no binary header before the data.
        Assert.Equal((Interleave.Bil, ByteOrder.LittleEndian, 0L), (header.Interleave, header.ByteOrder, header.HeaderOffset));
        Assert.Equal(_wavelengths, header.BandNames);
        Assert.Equal([3, 2, 0], header.RgbBands!.Array());
        Assert.Equal(target.Values, header.ReferenceTarget!.Values);
        Assert.Equal(1500.5f, header.GetDescriptionData()!.IntegrationTime!.Value);
        // No reflectance scale factor was written, so there is no scaling; compare the value 1
        // read back in the next test.
        Assert.Null(header.GetScaling());

        // Read three ways: all at once, in chunks of 2 (two frames, then one), and one frame per
        // chunk with only bands 3 and 1.
        AssertCube(file.ReadFrames());
        AssertCube(Copy(file.ReadFramesIterator(2)));
        AssertCube(Copy(file.ReadFramesIterator(1, [3, 1])), [3, 1]);
    }

    /// <summary>
    /// Files from other ENVI writers: every interleave and sample type the readers take, with a
    /// binary header before the data and the header keys in any case and order.
    /// </summary>
    [Theory]
    [InlineData("bil", 1, 0)] [InlineData("bip", 1, 0)] [InlineData("bsq", 1, 0)]
    [InlineData("bil", 12, 0)] [InlineData("bip", 12, 0)] [InlineData("bsq", 12, 0)]
    [InlineData("bil", 4, 0)] [InlineData("bip", 4, 0)] [InlineData("bsq", 4, 0)]
    [InlineData("bil", 5, 0)] [InlineData("bip", 5, 0)] [InlineData("bsq", 5, 0)]
    [InlineData("bil", 12, 1)] [InlineData("bip", 4, 1)]
    public void ReadsEveryInterleaveAndDataType(string interleave, int dataType, int byteOrder)
    {
        // "header offset = 3" makes the readers skip these bytes, and ReadRawHeader returns them.
        byte[] binaryHeader = [7, 7, 7];
        using (var stream = File.Create(RawPath))
        {
            stream.Write(binaryHeader);
            foreach (var (l, b, s) in Order(interleave))
            {
                var v = Value(l, b, s);
                // ENVI data type codes: 1 is a byte, 12 an unsigned 16-bit integer, 4 a 32-bit
                // float, and 5, the default arm, a 64-bit double.
                var bytes = dataType switch
                {
                    1 => [(byte)v],
                    12 => BitConverter.GetBytes((ushort)v),
                    4 => BitConverter.GetBytes(v),
                    _ => BitConverter.GetBytes((double)v)
                };
                // ENVI byte order 1 is big-endian, so each sample's bytes are reversed from
                // BitConverter's output on a little-endian host.
                stream.Write(byteOrder == 1 ? bytes.Reverse().ToArray() : bytes);
            }
        }
        // The header mixes key case, pads with spaces, splits the description and band names over
        // lines and adds a scale factor, so the parser must accept all of these.
        File.WriteAllText(Path.Combine(_folder, "measurement.hdr"),
            $"ENVI\nDescription = {{\n  made by a test }}\nSAMPLES = {Samples}\nlines   = {Lines}\nbands = {Bands}\n" +
            $"header offset = 3\ndata type = {dataType}\ninterleave = {interleave}\nbyte order = {byteOrder}\n" +
            "band names = {\n a, b,\n c, d}\ndefault bands = {1,2,3}\nreflectance scale factor = 1\n");

        var file = new RawFile(RawPath);
        var header = file.ReadHeader();
        Assert.Equal(new BandNames(["a", "b", "c", "d"]), header.BandNames);
        // ENVI default bands are 1-based, so {1,2,3} reads back as 0-based [0, 1, 2].
        Assert.Equal([0, 1, 2], header.RgbBandsOrDefault().Array());
        Assert.Equal(1f, header.GetScaling());
        Assert.Equal(binaryHeader, file.ReadRawHeader());
        AssertCube(file.ReadFrames());

        // FrameIterator gives random access: ReadFrameAt(2) reads frame 2 directly, and
        // SeekToFrame(1) makes the next NextFrame return frame 1.
        using var iterator = new FrameIterator(RawPath, header, reuseFrame: false);
        Assert.Equal(Value(2, 3, 4), iterator.ReadFrameAt(2)[3, 4]);
        iterator.SeekToFrame(1);
        Assert.Equal((1, Value(1, 0, 0)), (iterator.CurrentFrame, iterator.NextFrame()[0, 0]));
        AssertCube(FrameIterator.SingleReadFramesIterator(RawPath, header, reuseFrame: false).ToList());
        // A band selection shrinks BIL frames only; the other layouts keep every band.
        AssertCube(Copy(file.ReadFramesIterator(1, [3, 1])), interleave == "bil" ? [3, 1] : null);
    }

    private static IEnumerable<(int Line, int Band, int Sample)> Order(string interleave) =>
        from i in Enumerable.Range(0, Lines * Bands * Samples)
        select interleave switch
        {
            "bil" => (i / (Bands * Samples), i / Samples % Bands, i % Samples),
            "bip" => (i / (Bands * Samples), i % Bands, i / Bands % Samples),
            _ => (i / Samples % Lines, i / (Lines * Samples), i % Samples)
        };

    [Fact]
    public void MissingOrTruncatedFilesThrowIoErrors()
    {
        // Nothing has been written to the folder yet, so even the header is missing.
        Assert.Throws<FileNotFoundException>(() => new RawFile(RawPath).ReadHeader());

        var frame = RawHelper.CreateFrame(DataSize.Float, new BandCount(Bands), new LineWidth(Samples), _wavelengths);
        // Three float frames are written, then the cut of one byte leaves the last frame short.
        RawFileWriter.WriteFramesAndHeader(_folder, "measurement", [frame, frame, frame], _wavelengths, new RgbBands(0, 1, 2), "");
        using (var stream = File.OpenWrite(RawPath))
        {
            stream.SetLength(stream.Length - 1);
        }
        Assert.Throws<EndOfStreamException>(() => new RawFile(RawPath).ReadFrames());
        // The header remains, but the data file is gone.
        File.Delete(RawPath);
        Assert.Throws<FileNotFoundException>(() => new RawFile(RawPath).ReadFrames());

        // The description brace is never closed, so the header ends in the middle of a value.
        File.WriteAllText(Path.Combine(_folder, "measurement.hdr"), "ENVI\nsamples = 5\nlines = 3\nbands = 4\ndata type = 4\ndescription = {\n  cut");
        Assert.Throws<EndOfStreamException>(() => new RawFile(RawPath).ReadHeader());
        // Without a bands key, the header is complete but invalid.
        File.WriteAllText(Path.Combine(_folder, "measurement.hdr"), "ENVI\nsamples = 5\nlines = 3\n");
        Assert.Throws<InvalidDataException>(() => new RawFile(RawPath).ReadHeader());
    }

    [Fact]
    public void MetadataRoundTripsThroughXmlAndDescription()
    {
        var metadata = new MetaDataProperties();
        metadata.Add("IntegrationTime", 1500.5f);
        metadata.Add("MultiCameraMode", "Parallel");
        metadata.Add("1a_1", "x");
        var doc = new XmlDocument();
        var root = doc.AppendChild(doc.CreateElement("measurement"))!;
        metadata.WriteMetadataToXml(root);

        var read = new MetaDataProperties();
        // WriteMetadataToXml put its element under root, so the properties are parsed back from
        // root's first child.
        read.Parse(root.FirstChild!);
        Assert.Equal(1500.5f, read.IntegrationTime()!.Value);
        Assert.True(read.IsMultiCamera());
        Assert.False(read.IsDualCamera());
        Assert.Equal("x", read.GetValue("1a_1"));
        // Each property becomes "\n  key = value" in the order it was added.
        Assert.Equal("\n  IntegrationTime = 1500.5\n  MultiCameraMode = Parallel\n  1a_1 = x\n", read.ToDescription());
        Assert.Null(new MetaDataProperties().IntegrationTime());
    }

    [Fact]
    public void ExtendedZalneTiaHeaderReadsBackAMatrixThatFollowsAbsentOnes()
    {
        // Of the first six matrices only spectralCalib (0) and backgroundLast (5) are marked present.
        var header = new ZalneTiaHeader(2, 3)
            { name = "ZALNETIA", extensionVersion = 1, spectralCalib = [400, 500], backgroundLast = [1, 2, 3, 4, 5, 6] };
        // Only matrices whose availableMatrices flag is 1 are written, so the reader must skip
        // absent ones 1 to 4 to find backgroundLast. That matrix holds 2 × 3 = 6 values, the
        // product of the constructor arguments.
        header.availableMatrices[0] = header.availableMatrices[5] = 1;

        // CreateHeader gives the header's bytes, and the byte-array constructor parses them back.
        var read = new ZalneTiaHeader(header.CreateHeader());
        Assert.Equal(header.spectralCalib, read.spectralCalib);
        Assert.Equal(header.backgroundLast, read.backgroundLast);
    }
}
