/*
 * Builds the protobuf FileDescriptor for the measurement message types once, in the static
 * constructor, and exposes it through Descriptor. The descriptor bytes come from a base64 literal.
 * The GeneratedClrTypeInfo tree ties each message in those bytes to its CLR class, parser and
 * property names. The tree nests Path (with Point and the Type enum), Variable (with Qualitative
 * and Quantitative), DescriptorData and Identifier under Sample, alongside the top-level
 * DarkReference and WhiteReference.
 */
using System;
using Google.Protobuf.Reflection;

namespace Jallavia.Breeze.Api.Settings;

/// <summary>Holder for reflection information generated from measurement.proto</summary>
public static class MeasurementReflection
{
    #region Descriptor
    /// <summary>File descriptor for measurement.proto</summary>
    public static FileDescriptor Descriptor
    {
        // Returns the instance built by the static constructor; the runtime runs that constructor
        // before this getter is first accessed, so the getter does not see the field unset.
        get { return descriptor; }
    }

    /// <summary>
    /// Assigned once in the static constructor and not changed afterwards within this class.
    /// </summary>
    private static FileDescriptor descriptor;

    /// <summary>
    /// Static initialization fixes the descriptor for the life of the program; a failure while
    /// decoding or building it surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    static MeasurementReflection()
    {
        // The literal's pieces are joined before decoding, so the split points carry no meaning.
        // Editing any piece changes the descriptor bytes, which must stay consistent with the type
        // tree below.
        byte[] descriptorData = global::System.Convert.FromBase64String(
            string.Concat(
                "ChFtZWFzdXJlbWVudC5wcm90byKtBQoGU2FtcGxlEhgKB3NhbXBsZXMYASAD",
                "KAsyBy5TYW1wbGUSJwoLaWRlbnRpZmllcnMYAiADKAsyEi5TYW1wbGUuSWRl",
                "bnRpZmllchIbCgVwYXRocxgDIAMoCzIMLlNhbXBsZS5QYXRoEhAKCGF2ZXJh",
                "Z2VzGAQgAygCEiMKCXZhcmlhYmxlcxgFIAMoCzIQLlNhbXBsZS5WYXJpYWJs",
                "ZRIrCgtkZXNjcmlwdG9ycxgGIAMoCzIWLlNhbXBsZS5EZXNjcmlwdG9yRGF0",
                "YRIUCgxzZWdtZW50YXRpb24YByABKAUahgEKBFBhdGgSIgoGcG9pbnRzGAEg",
                "AygLMhIuU2FtcGxlLlBhdGguUG9pbnQSHwoEdHlwZRgCIAEoDjIRLlNhbXBs",
                "ZS5QYXRoLlR5cGUaHQoFUG9pbnQSCQoBeBgBIAEoBRIJCgF5GAIgASgFIhoK",
                "BFR5cGUSCAoERURHRRAAEggKBEhPTEUQARrnAQoIVmFyaWFibGUSDAoEbmFt",
                "ZRgBIAEoCRIKCgJpZBgCIAEoBRIxCgtxdWFsaXRhdGl2ZRgDIAEoCzIcLlNh",
                "bXBsZS5WYXJpYWJsZS5RdWFsaXRhdGl2ZRIzCgxxdWFudGl0YXRpdmUYBCAB",
                "KAsyHS5TYW1wbGUuVmFyaWFibGUuUXVhbnRpdGF0aXZlGiwKC1F1YWxpdGF0",
                "aXZlEhEKCWNsYXNzTmFtZRgBIAEoCRIKCgJpZBgCIAEoBRorCgxRdWFudGl0",
                "YXRpdmUSDAoEdW5pdBgBIAEoCRINCgV2YWx1ZRgCIAEoAhorCg5EZXNjcmlw",
                "dG9yRGF0YRIKCgJpZBgBIAEoBRINCgV2YWx1ZRgCIAEoAhopCgpJZGVudGlm",
                "aWVyEgwKBG5hbWUYASABKAkSDQoFdmFsdWUYAiABKAkiIQoNRGFya1JlZmVy",
                "ZW5jZRIQCghhdmVyYWdlcxgBIAMoAiIiCg5XaGl0ZVJlZmVyZW5jZRIQCghh",
                "dmVyYWdlcxgBIAMoAkJeCitzZS5wcmVkaWt0ZXJhLmJyZWV6ZS5lbnRyeS5z",
                "YW1wbGUuZ2VuZXJhdGVkQgxTYW1wbGVQcm90b3NQAaoCHlByZWRpa3RlcmEu",
                "QnJlZXplLkFwaS5TZXR0aW5nc2IGcHJvdG8z"));
        // The empty FileDescriptor array builds the descriptor with no dependencies on other
        // descriptor files. Each property-name array is matched by order to the fields of its
        // message, so for Sample the seven names Samples through Segmentation must keep that
        // order. The enum-type array lists Path.Types.Type for Path, and the nested
        // GeneratedClrTypeInfo arrays mirror how the messages nest.
        descriptor = FileDescriptor.FromGeneratedCode(descriptorData,
            new FileDescriptor[] { },
            new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[] {
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample), global::Jallavia.Breeze.Api.Settings.Sample.Parser, new[]{ "Samples", "Identifiers", "Paths", "Averages", "Variables", "Descriptors", "Segmentation" }, null, null, null, new GeneratedClrTypeInfo[] { new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Path), global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Parser, new[]{ "Points", "Type" }, null, new[]{ typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Type) }, null, new GeneratedClrTypeInfo[] { new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point), global::Jallavia.Breeze.Api.Settings.Sample.Types.Path.Types.Point.Parser, new[]{ "X", "Y" }, null, null, null, null)}),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable), global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Parser, new[]{ "Name", "Id", "Qualitative", "Quantitative" }, null, null, null, new GeneratedClrTypeInfo[] { new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative), global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Qualitative.Parser, new[]{ "ClassName", "Id" }, null, null, null, null),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative), global::Jallavia.Breeze.Api.Settings.Sample.Types.Variable.Types.Quantitative.Parser, new[]{ "Unit", "Value" }, null, null, null, null)}),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData), global::Jallavia.Breeze.Api.Settings.Sample.Types.DescriptorData.Parser, new[]{ "Id", "Value" }, null, null, null, null),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier), global::Jallavia.Breeze.Api.Settings.Sample.Types.Identifier.Parser, new[]{ "Name", "Value" }, null, null, null, null)}),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.DarkReference), global::Jallavia.Breeze.Api.Settings.DarkReference.Parser, new[]{ "Averages" }, null, null, null, null),
                new GeneratedClrTypeInfo(typeof(global::Jallavia.Breeze.Api.Settings.WhiteReference), global::Jallavia.Breeze.Api.Settings.WhiteReference.Parser, new[]{ "Averages" }, null, null, null, null)
            }));
    }
    #endregion
}
