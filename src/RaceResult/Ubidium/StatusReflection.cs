#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace RaceResult.Ubidium {

  /// <summary>Holder for reflection information generated from status.proto</summary>
  public static partial class StatusReflection {

    #region Descriptor
    /// <summary>File descriptor for status.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // C# runs the static constructor before the first access to any static member, so callers
      // never see this field unassigned. If the constructor threw, every access here throws
      // TypeInitializationException instead of returning null, and the class stays unusable for
      // the rest of the process.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor below writes this field. The runtime runs that constructor once
    /// per application domain and blocks other threads until it finishes. As a result, every caller
    /// shares this one FileDescriptor instance without extra locking.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The order of steps inside matters. The bytes must be decoded before FromGeneratedCode can
    /// parse them. CommonReflection.Descriptor and DurationReflection.Descriptor are read while the
    /// argument list is being built, which runs those classes' own static initializers first. That
    /// way the imported descriptors already exist when this file's message and enum types are
    /// resolved against them.
    /// </summary>
    static StatusReflection() {
      // The payload is stored as many short string pieces, which string.Concat joins into one
      // base64 text before decoding; the bytes are the serialized descriptor handed to
      // FromGeneratedCode. If the joined text is not valid base64, Convert.FromBase64String throws
      // FormatException, and the class is left uninitialized. Any change to these pieces changes
      // the descriptor, so the GeneratedClrTypeInfo tree below must be kept consistent with it.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgxzdGF0dXMucHJvdG8SEnJhY2VyZXN1bHQudWJpZGl1bRoMY29tbW9uLnBy",
            "b3RvGh5nb29nbGUvcHJvdG9idWYvZHVyYXRpb24ucHJvdG8ikxwKBlN0YXR1",
            "cxImCgR0aW1lGAEgASgLMhgucmFjZXJlc3VsdC51YmlkaXVtLlRpbWUSDwoC",
            "aWQYAiABKAlIAIgBARIRCgRuYW1lGAMgASgJSAGIAQESFAoHdmVyc2lvbhgE",
            "IAEoCUgCiAEBEhQKB2N1c3Rfbm8YBSABKA1IA4gBARIXCgpwYXNzaW5nX2lk",
            "GAYgASgESASIAQESPQoKcGFzc2luZ19ubxgHIAEoCzIkLnJhY2VyZXN1bHQu",
            "dWJpZGl1bS5TdGF0dXMuUGFzc2luZ05vSAWIAQESPwoPYWN0aXZlX2ludGVy",
            "bmFsGAggASgLMiEucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5BY3RpdmVI",
            "BogBARI4CgdwYXNzaXZlGAkgASgLMiIucmFjZXJlc3VsdC51YmlkaXVtLlN0",
            "YXR1cy5QYXNzaXZlSAeIAQESMAoDZ3BzGAogASgLMh4ucmFjZXJlc3VsdC51",
            "YmlkaXVtLlN0YXR1cy5HUFNICIgBARJCCg1iYXR0ZXJ5X3Nsb3QxGAsgASgL",
            "MiYucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5CYXR0ZXJ5U2xvdEgJiAEB",
            "EkIKDWJhdHRlcnlfc2xvdDIYDCABKAsyJi5yYWNlcmVzdWx0LnViaWRpdW0u",
            "U3RhdHVzLkJhdHRlcnlTbG90SAqIAQESGAoLdGVtcGVyYXR1cmUYDSABKAFI",
            "C4gBARI0CgVwb3dlchgOIAEoCzIgLnJhY2VyZXN1bHQudWJpZGl1bS5TdGF0",
            "dXMuUG93ZXJIDIgBARI2CgZ1cGRhdGUYDyABKAsyIS5yYWNlcmVzdWx0LnVi",
            "aWRpdW0uU3RhdHVzLlVwZGF0ZUgNiAEBGj8KCVBhc3NpbmdObxIRCgRmaWxl",
            "GAEgASgNSACIAQESDwoCbm8YAiABKA1IAYgBAUIHCgVfZmlsZUIFCgNfbm8a",
            "mwsKBkFjdGl2ZRI1CgZzdGF0dXMYAyABKA4yIC5yYWNlcmVzdWx0LnViaWRp",
            "dW0uQWN0aXZlU3RhdHVzSACIAQESNgoEc2VsZhgBIAEoCzIoLnJhY2VyZXN1",
            "bHQudWJpZGl1bS5TdGF0dXMuQWN0aXZlLkJlYWNvbhI9CgZvdGhlcnMYAiAD",
            "KAsyLS5yYWNlcmVzdWx0LnViaWRpdW0uU3RhdHVzLkFjdGl2ZS5PdGhlcnNF",
            "bnRyeRqaCAoGQmVhY29uEhQKB2NoYW5uZWwYAiABKA1IAIgBARIUCgdsb29w",
            "X2lkGAMgASgNSAGIAQESEgoFcG93ZXIYBCABKA1IAogBARIYCgtsb29wX3N0",
            "YXR1cxgFIAEoDUgDiAEBEjAKCWxhc3Rfc2VlbhgGIAEoCzIYLnJhY2VyZXN1",
            "bHQudWJpZGl1bS5UaW1lSASIAQESEQoEbW9kZRgHIAEoDUgFiAEBEhYKCXBv",
            "d2VyX2NvbhgIIAEoDUgGiAEBEhkKDHBvd2VyX3N0YXR1cxgJIAEoDUgHiAEB",
            "EhkKDGJlYWNvbl9pbmRleBgKIAEoDUgIiAEBEhkKDGNoX25vaXNlX2F2ZxgL",
            "IAEoDUgJiAEBEhYKCXRyYW5zX2xxaRgMIAEoDUgKiAEBEiAKE3RyYW5zX2Vu",
            "ZXJneV9kZXRlY3QYDSABKA1IC4gBARIXCgpiZWFjb25fbHFpGA4gASgNSAyI",
            "AQESIQoUYmVhY29uX2VuZXJneV9kZXRlY3QYDyABKA1IDYgBARIgChNiZWFj",
            "b25fc3VjY2Vzc19yYXRlGBAgASgNSA6IAQESFwoKZndfdmVyc2lvbhgRIAEo",
            "DUgPiAEBEhUKCGJveF90eXBlGBIgASgNSBCIAQESFQoIbW9kZV9ib3gYEyAB",
            "KA1IEYgBARIYCgt0ZW1wZXJhdHVyZRgUIAEoBUgSiAEBEhwKD2J1ZmZlcl9v",
            "dmVyZmxvdxgVIAEoCEgTiAEBEh4KEWJ1ZmZlcl9maWxsX3N0YXRlGBYgASgN",
            "SBSIAQESJAoXYXZnX3RyYW5zcG9uZGVyX3JldHJpZXMYFyABKA1IFYgBARIf",
            "ChJhdmdfcmVwZWF0X3JldHJpZXMYGCABKA1IFogBAUIKCghfY2hhbm5lbEIK",
            "CghfbG9vcF9pZEIICgZfcG93ZXJCDgoMX2xvb3Bfc3RhdHVzQgwKCl9sYXN0",
            "X3NlZW5CBwoFX21vZGVCDAoKX3Bvd2VyX2NvbkIPCg1fcG93ZXJfc3RhdHVz",
            "Qg8KDV9iZWFjb25faW5kZXhCDwoNX2NoX25vaXNlX2F2Z0IMCgpfdHJhbnNf",
            "bHFpQhYKFF90cmFuc19lbmVyZ3lfZGV0ZWN0Qg0KC19iZWFjb25fbHFpQhcK",
            "FV9iZWFjb25fZW5lcmd5X2RldGVjdEIWChRfYmVhY29uX3N1Y2Nlc3NfcmF0",
            "ZUINCgtfZndfdmVyc2lvbkILCglfYm94X3R5cGVCCwoJX21vZGVfYm94Qg4K",
            "DF90ZW1wZXJhdHVyZUISChBfYnVmZmVyX292ZXJmbG93QhQKEl9idWZmZXJf",
            "ZmlsbF9zdGF0ZUIaChhfYXZnX3RyYW5zcG9uZGVyX3JldHJpZXNCFQoTX2F2",
            "Z19yZXBlYXRfcmV0cmllc0oECAEQAhpaCg5PcHRpb25hbEJlYWNvbhI9CgZi",
            "ZWFjb24YASABKAsyKC5yYWNlcmVzdWx0LnViaWRpdW0uU3RhdHVzLkFjdGl2",
            "ZS5CZWFjb25IAIgBAUIJCgdfYmVhY29uGl8KC090aGVyc0VudHJ5EgsKA2tl",
            "eRgBIAEoDRI/CgV2YWx1ZRgCIAEoCzIwLnJhY2VyZXN1bHQudWJpZGl1bS5T",
            "dGF0dXMuQWN0aXZlLk9wdGlvbmFsQmVhY29uOgI4AUIJCgdfc3RhdHVzGo0F",
            "CgdQYXNzaXZlEkIKCGVsZW1lbnRzGAIgAygLMjAucmFjZXJlc3VsdC51Ymlk",
            "aXVtLlN0YXR1cy5QYXNzaXZlLkVsZW1lbnRzRW50cnkSQgoQdHJhbnNwb25k",
            "ZXJfdHlwZRgDIAEoDjIjLnJhY2VyZXN1bHQudWJpZGl1bS5UcmFuc3BvbmRl",
            "clR5cGVIAIgBARI0CgVwb3dlchgEIAEoDjIgLnJhY2VyZXN1bHQudWJpZGl1",
            "bS5QYXNzaXZlUG93ZXJIAYgBARIkChdoYXNfbG93X3Bvd2VyX2ZyZXF1ZW5j",
            "eRgFIAEoCEgCiAEBGpYBCgdFbGVtZW50EhUKCHBvc2l0aW9uGAIgASgNSACI",
            "AQESFgoJc3RyaW5nX25vGAMgASgNSAGIAQESNgoGc3RhdHVzGAQgASgOMiEu",
            "cmFjZXJlc3VsdC51YmlkaXVtLkVsZW1lbnRTdGF0dXNIAogBAUILCglfcG9z",
            "aXRpb25CDAoKX3N0cmluZ19ub0IJCgdfc3RhdHVzGl8KD09wdGlvbmFsRWxl",
            "bWVudBJACgdlbGVtZW50GAEgASgLMioucmFjZXJlc3VsdC51YmlkaXVtLlN0",
            "YXR1cy5QYXNzaXZlLkVsZW1lbnRIAIgBAUIKCghfZWxlbWVudBpjCg1FbGVt",
            "ZW50c0VudHJ5EgsKA2tleRgBIAEoDRJBCgV2YWx1ZRgCIAEoCzIyLnJhY2Vy",
            "ZXN1bHQudWJpZGl1bS5TdGF0dXMuUGFzc2l2ZS5PcHRpb25hbEVsZW1lbnQ6",
            "AjgBQhMKEV90cmFuc3BvbmRlcl90eXBlQggKBl9wb3dlckIaChhfaGFzX2xv",
            "d19wb3dlcl9mcmVxdWVuY3lKBAgBEAIaUQoDR1BTEhAKBm5vX2ZpeBgBIAEo",
            "CEgAEjAKCGxvY2F0aW9uGAIgASgLMhwucmFjZXJlc3VsdC51YmlkaXVtLkxv",
            "Y2F0aW9uSABCBgoEZGF0YRqsAQoLQmF0dGVyeURhdGESEgoFbGV2ZWwYASAB",
            "KA1IAIgBARIxCglyZW1haW5pbmcYAiABKAsyGS5nb29nbGUucHJvdG9idWYu",
            "RHVyYXRpb25IAYgBARI0CgVzdGF0ZRgDIAEoDjIgLnJhY2VyZXN1bHQudWJp",
            "ZGl1bS5CYXR0ZXJ5U3RhdGVIAogBAUIICgZfbGV2ZWxCDAoKX3JlbWFpbmlu",
            "Z0IICgZfc3RhdGUaYQoLQmF0dGVyeVNsb3QSDwoFZW1wdHkYASABKAhIABI5",
            "CgdiYXR0ZXJ5GAIgASgLMiYucmFjZXJlc3VsdC51YmlkaXVtLlN0YXR1cy5C",
            "YXR0ZXJ5RGF0YUgAQgYKBGRhdGEaSAoFUG93ZXISNAoGc291cmNlGAEgASgO",
            "Mh8ucmFjZXJlc3VsdC51YmlkaXVtLlBvd2VyU291cmNlSACIAQFCCQoHX3Nv",
            "dXJjZRqmAQoGVXBkYXRlEhYKCWluc3RhbGxlZBgBIAEoCEgAiAEBEjkKCHNl",
            "dmVyaXR5GAIgASgOMiIucmFjZXJlc3VsdC51YmlkaXVtLlVwZGF0ZVNldmVy",
            "aXR5SAGIAQESGwoOdXBkYXRlX3ZlcnNpb24YAyABKAlIAogBAUIMCgpfaW5z",
            "dGFsbGVkQgsKCV9zZXZlcml0eUIRCg9fdXBkYXRlX3ZlcnNpb25CBQoDX2lk",
            "QgcKBV9uYW1lQgoKCF92ZXJzaW9uQgoKCF9jdXN0X25vQg0KC19wYXNzaW5n",
            "X2lkQg0KC19wYXNzaW5nX25vQhIKEF9hY3RpdmVfaW50ZXJuYWxCCgoIX3Bh",
            "c3NpdmVCBgoEX2dwc0IQCg5fYmF0dGVyeV9zbG90MUIQCg5fYmF0dGVyeV9z",
            "bG90MkIOCgxfdGVtcGVyYXR1cmVCCAoGX3Bvd2VyQgkKB191cGRhdGUiRAoF",
            "U2hvdXQSKgoGc3RhdHVzGAEgASgLMhoucmFjZXJlc3VsdC51YmlkaXVtLlN0",
            "YXR1cxIPCgdhZGRyZXNzGAIgASgJKoABCgxCYXR0ZXJ5U3RhdGUSHQoZQkFU",
            "VEVSWV9TVEFURV9VTlNQRUNJRklFRBAAEh0KGUJBVFRFUllfU1RBVEVfRElT",
            "Q0hBUkdJTkcQARIaChZCQVRURVJZX1NUQVRFX0NIQVJHSU5HEAISFgoSQkFU",
            "VEVSWV9TVEFURV9JRExFEAMqmgEKC1Bvd2VyU291cmNlEhwKGFBPV0VSX1NP",
            "VVJDRV9VTlNQRUNJRklFRBAAEhUKEVBPV0VSX1NPVVJDRV9OT05FEAESEwoP",
            "UE9XRVJfU09VUkNFX0FDEAISEwoPUE9XRVJfU09VUkNFX0RDEAMSFgoSUE9X",
            "RVJfU09VUkNFX1VTQlBEEAQSFAoQUE9XRVJfU09VUkNFX1BPRRAFKpMBCg1F",
            "bGVtZW50U3RhdHVzEhoKFkVMRU1FTlRfU1RBVFVTX1VOS05PV04QABIVChFF",
            "TEVNRU5UX1NUQVRVU19PSxABEhYKEkVMRU1FTlRfU1RBVFVTX0JBRBACEhcK",
            "E0VMRU1FTlRfU1RBVFVTX01VVEUQAxIeChpFTEVNRU5UX1NUQVRVU19VTkFW",
            "QUlMQUJMRRAEKpoBCgxBY3RpdmVTdGF0dXMSGQoVQUNUSVZFX1NUQVRVU19V",
            "TktOT1dOEAASHgoaQUNUSVZFX1NUQVRVU19JTklUSUFMSVpJTkcQARIZChVB",
            "Q1RJVkVfU1RBVFVTX1JVTk5JTkcQAhIaChZBQ1RJVkVfU1RBVFVTX1VQREFU",
            "SU5HEAMSGAoUQUNUSVZFX1NUQVRVU19GQUlMRUQQBCpnCg5VcGRhdGVTZXZl",
            "cml0eRIbChdVUERBVEVfU0VWRVJJVFlfVU5LTk9XThAAEhoKFlVQREFURV9T",
            "RVZFUklUWV9OT1JNQUwQARIcChhVUERBVEVfU0VWRVJJVFlfQ1JJVElDQUwQ",
            "AiqgAQoPVHJhbnNwb25kZXJUeXBlEhwKGFRSQU5TUE9OREVSX1RZUEVfVU5L",
            "Tk9XThAAEhgKFFRSQU5TUE9OREVSX1RZUEVfQklCEAESHgoaVFJBTlNQT05E",
            "RVJfVFlQRV9UUklBVEhMT04QAhIaChZUUkFOU1BPTkRFUl9UWVBFX0hVVEFH",
            "EAMSGQoVVFJBTlNQT05ERVJfVFlQRV9TSE9FEAQqqAEKDFBhc3NpdmVQb3dl",
            "chIZChVQQVNTSVZFX1BPV0VSX1VOS05PV04QABIZChVQQVNTSVZFX1BPV0VS",
            "X01JTklNVU0QARIVChFQQVNTSVZFX1BPV0VSX0xPVxACEhgKFFBBU1NJVkVf",
            "UE9XRVJfTUVESVVNEAMSFgoSUEFTU0lWRV9QT1dFUl9BVVRPEAQSGQoVUEFT",
            "U0lWRV9QT1dFUl9NQVhJTVVNEAVCKVoScmFjZXJlc3VsdC91YmlkaXVtqgIS",
            "UmFjZVJlc3VsdC5VYmlkaXVtYgZwcm90bzM="));
      // The arguments are the bytes, the imported descriptors and a root GeneratedClrTypeInfo. The
      // root holds the seven enum types, null for extensions and one entry per top-level message,
      // matched to the descriptor by position. In each message entry, the first name array lists
      // every field property and the second lists oneof names. For example, Status has 15
      // properties but 14 oneof names, one per field except Time. GPS and BatterySlot each share
      // one oneof, Data, over two fields, and Shout passes null. The null closing Active's and
      // Passive's nested arrays fills the slot of a nested type without its own CLR class.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::RaceResult.CommonReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.DurationReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::RaceResult.Ubidium.BatteryState), typeof(global::RaceResult.Ubidium.PowerSource), typeof(global::RaceResult.Ubidium.ElementStatus), typeof(global::RaceResult.Ubidium.ActiveStatus), typeof(global::RaceResult.Ubidium.UpdateSeverity), typeof(global::RaceResult.Ubidium.TransponderType), typeof(global::RaceResult.Ubidium.PassivePower), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status), global::RaceResult.Ubidium.Status.Parser, new[]{ "Time", "Id", "Name", "Version", "CustNo", "PassingId", "PassingNo", "ActiveInternal", "Passive", "Gps", "BatterySlot1", "BatterySlot2", "Temperature", "Power", "Update" }, new[]{ "Id", "Name", "Version", "CustNo", "PassingId", "PassingNo", "ActiveInternal", "Passive", "Gps", "BatterySlot1", "BatterySlot2", "Temperature", "Power", "Update" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.PassingNo), global::RaceResult.Ubidium.Status.Types.PassingNo.Parser, new[]{ "File", "No" }, new[]{ "File", "No" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Active), global::RaceResult.Ubidium.Status.Types.Active.Parser, new[]{ "Status", "Self", "Others" }, new[]{ "Status" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Active.Types.Beacon), global::RaceResult.Ubidium.Status.Types.Active.Types.Beacon.Parser, new[]{ "Channel", "LoopId", "Power", "LoopStatus", "LastSeen", "Mode", "PowerCon", "PowerStatus", "BeaconIndex", "ChNoiseAvg", "TransLqi", "TransEnergyDetect", "BeaconLqi", "BeaconEnergyDetect", "BeaconSuccessRate", "FwVersion", "BoxType", "ModeBox", "Temperature", "BufferOverflow", "BufferFillState", "AvgTransponderRetries", "AvgRepeatRetries" }, new[]{ "Channel", "LoopId", "Power", "LoopStatus", "LastSeen", "Mode", "PowerCon", "PowerStatus", "BeaconIndex", "ChNoiseAvg", "TransLqi", "TransEnergyDetect", "BeaconLqi", "BeaconEnergyDetect", "BeaconSuccessRate", "FwVersion", "BoxType", "ModeBox", "Temperature", "BufferOverflow", "BufferFillState", "AvgTransponderRetries", "AvgRepeatRetries" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Active.Types.OptionalBeacon), global::RaceResult.Ubidium.Status.Types.Active.Types.OptionalBeacon.Parser, new[]{ "Beacon" }, new[]{ "Beacon" }, null, null, null),
            null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Passive), global::RaceResult.Ubidium.Status.Types.Passive.Parser, new[]{ "Elements", "TransponderType", "Power", "HasLowPowerFrequency" }, new[]{ "TransponderType", "Power", "HasLowPowerFrequency" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Passive.Types.Element), global::RaceResult.Ubidium.Status.Types.Passive.Types.Element.Parser, new[]{ "Position", "StringNo", "Status" }, new[]{ "Position", "StringNo", "Status" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Passive.Types.OptionalElement), global::RaceResult.Ubidium.Status.Types.Passive.Types.OptionalElement.Parser, new[]{ "Element" }, new[]{ "Element" }, null, null, null),
            null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.GPS), global::RaceResult.Ubidium.Status.Types.GPS.Parser, new[]{ "NoFix", "Location" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.BatteryData), global::RaceResult.Ubidium.Status.Types.BatteryData.Parser, new[]{ "Level", "Remaining", "State" }, new[]{ "Level", "Remaining", "State" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.BatterySlot), global::RaceResult.Ubidium.Status.Types.BatterySlot.Parser, new[]{ "Empty", "Battery" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Power), global::RaceResult.Ubidium.Status.Types.Power.Parser, new[]{ "Source" }, new[]{ "Source" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Status.Types.Update), global::RaceResult.Ubidium.Status.Types.Update.Parser, new[]{ "Installed", "Severity", "UpdateVersion" }, new[]{ "Installed", "Severity", "UpdateVersion" }, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::RaceResult.Ubidium.Shout), global::RaceResult.Ubidium.Shout.Parser, new[]{ "Status", "Address" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
#endregion Designer generated code
