#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Oanp {

  /// <summary>
  /// Holder for reflection information generated from oanp.proto
  /// </summary>
  public static class OanpReflection {

    #region Descriptor
    /// <summary>
    /// Returns the descriptor that the static constructor built. C# runs a static constructor
    /// before any static member is first read, so a caller of this getter never sees it before the
    /// descriptor is assigned.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never replaced afterwards, so every read of
    /// Descriptor returns the same instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once per application domain, and only one thread runs it. If decoding
    /// or descriptor building throws, the exception surfaces as a TypeInitializationException, and
    /// every later use of this class fails the same way.
    /// </summary>
    static OanpReflection() {
      // The literal chunks are joined into one base64 text before decoding, so a chunk boundary
      // has no meaning. Convert.FromBase64String throws FormatException on malformed text, and
      // that exception would escape the static constructor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgpvYW5wLnByb3RvEgRvYW5wIv4BCgtQQl9CY2FzdE1zZxIRCglzeXN0ZW1f",
            "aWQYASABKAkSFQoNZW5kcG9pbnRfdXVpZBgCIAEoCRInCghtc2dfdHlwZRgD",
            "IAEoDjIVLm9hbnAuUEJfQmNhc3RNc2dUeXBlEiUKCWhlYXJ0YmVhdBgEIAEo",
            "CzISLm9hbnAuUEJfSGVhcnRiZWF0EiMKCGRhdGFfZ3BzGAUgASgLMhEub2Fu",
            "cC5QQl9EYXRhX0dQUxIpCgtkYXRhX2FkYWhycxgGIAEoCzIULm9hbnAuUEJf",
            "RGF0YV9BREFIUlMSJQoJZGF0YV9hZHNiGAcgASgLMhIub2FucC5QQl9EYXRh",
            "X0FEU0IijwIKDFBCX0hlYXJ0YmVhdBIRCglzeXN0ZW1faWQYASABKAkSEQoJ",
            "dGltZXN0YW1wGAIgASgFEhIKCmlwX2FkZHJlc3MYAyABKAkSDwoHaXBfcG9y",
            "dBgEIAEoDRIPCgdpc19lZmlzGAUgASgIEisKDGNhcGFiaWxpdGllcxgGIAEo",
            "CzIVLm9hbnAuUEJfQ2FwYWJpbGl0aWVzEhEKCXByb2RfbWFrZRgHIAEoCRIR",
            "Cglwcm9kX25hbWUYCCABKAkSEgoKcHJvZF9tb2RlbBgJIAEoCRITCgtwcm9k",
            "X3NlcmlhbBgKIAEoCRIVCg1wcm9kX2Zpcm13YXJlGAsgASgJEhAKCGhvc3Ru",
            "YW1lGAwgASgJIoEBCg9QQl9DYXBhYmlsaXRpZXMSDgoGc3RhdHVzGAEgASgI",
            "EgsKA2dwcxgCIAEoCBIMCgRhaHJzGAMgASgIEg4KBmFkYWhycxgEIAEoCBIQ",
            "CghmcGxfc2VuZBgFIAEoCBITCgtmcGxfcmVjZWl2ZRgGIAEoCBIMCgRhZHNi",
            "GAcgASgIIqMBCgtQQl9EYXRhX0dQUxIRCgl0aW1lc3RhbXAYASABKAUSIwoD",
            "Z2VvGAIgASgLMhYub2FucC5QQl9EYXRhX0dlb1BvaW50Eg0KBWFsdF9tGAMg",
            "ASgCEhMKC2duZF9zcGRfa3RzGAQgASgCEhQKDGduZF90cmtfZGVndBgFIAEo",
            "AhITCgttYWdfdmFyX2RlZxgGIAEoAhINCgV2YWxpZBgHIAEoCCK2AwoOUEJf",
            "RGF0YV9BREFIUlMSEQoJdGltZXN0YW1wGAEgASgFEhQKDG1pbGxpc2Vjb25k",
            "cxgCIAEoBRITCgtwaXRjaF92YWxpZBgDIAEoCBIRCglwaXRjaF9kZWcYBCAB",
            "KAISEgoKcm9sbF92YWxpZBgFIAEoCBIQCghyb2xsX2RlZxgGIAEoAhIVCg1o",
            "ZWFkaW5nX3ZhbGlkGAcgASgIEhQKDGhlYWRpbmdfZGVnbRgIIAEoAhIbChNs",
            "YXRlcmFsX2FjY2VsX3ZhbGlkGAkgASgIEhcKD2xhdGVyYWxfYWNjZWxfZxgK",
            "IAEoAhIWCg5hbHRfcHJlc192YWxpZBgLIAEoCBIWCg5hbHRfcHJlc19tc2xf",
            "bRgMIAEoAhIVCg1hbHRfaW5kX3ZhbGlkGA0gASgIEhUKDWFsdF9pbmRfbXNs",
            "X20YDiABKAISGwoTYWlyc3BlZWRfdHJ1ZV92YWxpZBgPIAEoCBIZChFhaXJz",
            "cGVlZF90cnVlX2t0cxgQIAEoAhIaChJhaXJzcGVlZF9pbmRfdmFsaWQYESAB",
            "KAgSGAoQYWlyc3BlZWRfaW5kX2t0cxgSIAEoAiIgCgxQQl9EYXRhX0FEU0IS",
            "EAoIcmF3X2RhdGEYASABKAwi9AEKDlBCX0RhdGFfRnBsV3B0Eg0KBWlkZW50",
            "GAEgASgJEiMKA2dlbxgCIAEoCzIWLm9hbnAuUEJfRGF0YV9HZW9Qb2ludBIn",
            "Cg13YXlwb2ludF90eXBlGAMgASgOMhAub2FucC5QQl9XcHRUeXBlEgwKBG5h",
            "bWUYBCABKAkSEQoJZWxldmF0aW9uGAUgASgFEhAKCHhpbmdfYWx0GAYgASgF",
            "EjQKD3hpbmdfY29uc3RyYWludBgHIAEoDjIbLm9hbnAuUEJfWGluZ0NvbnN0",
            "cmFpbnRUeXBlEhwKFHhpbmdfYWxvbmdfdHJrb2Zmc2V0GAggASgCIn8KElBC",
            "X0RhdGFfRmxpZ2h0UGxhbhIMCgRuYW1lGAEgASgJEhQKDGFjdGl2ZV9pbmRl",
            "eBgCIAEoBRImCgh3YXlwb2ludBgDIAMoCzIULm9hbnAuUEJfRGF0YV9GcGxX",
            "cHQSHQoVdXNlcl92aXNpYmxlX2FwcF9uYW1lGAQgASgJIk8KD1BCX1N0cmVh",
            "bUNvbmZpZxITCgtncHNfZnJlcV9oehgBIAEoAhIWCg5hZGFocnNfZnJlcV9o",
            "ehgCIAEoAhIPCgdhZHNiX29uGAMgASgCIp4BChpQQl9EYXRhX1RyYW5zYWN0",
            "aW9uUmVxdWVzdBJBChh0cmFuc2FjdGlvbl9yZXF1ZXN0X3R5cGUYASABKA4y",
            "Hy5vYW5wLlBCX1RyYW5zYWN0aW9uUmVxdWVzdFR5cGUSFgoOcGF5bG9hZF9s",
            "ZW5ndGgYAiABKAUSEAoIZmlsZW5hbWUYAyABKAkSEwoLZmV0Y2hfaW5kZXgY",
            "BCABKAUigwEKGFBCX0RhdGFfVHJhbnNhY3Rpb25SZXBseRI9ChZ0cmFuc2Fj",
            "dGlvbl9yZXBseV90eXBlGAEgASgOMh0ub2FucC5QQl9UcmFuc2FjdGlvblJl",
            "cGx5VHlwZRIWCg5wYXlsb2FkX2xlbmd0aBgCIAEoBRIQCghmaWxlbmFtZRgD",
            "IAEoCSIsChBQQl9EYXRhX0dlb1BvaW50EgsKA2xhdBgBIAEoAhILCgNsb24Y",
            "AiABKAIqmgEKD1BCX0JjYXN0TXNnVHlwZRIWChJCY2FzdE1zZ1R5cGVfRW1w",
            "dHkQABIaChZCY2FzdE1zZ1R5cGVfSGVhcnRiZWF0EAESGQoVQmNhc3RNc2dU",
            "eXBlX0RhdGFfR1BTEAISHAoYQmNhc3RNc2dUeXBlX0RhdGFfQURBSFJTEAMS",
            "GgoWQmNhc3RNc2dUeXBlX0RhdGFfQURTQhAEKtoBCgpQQl9XcHRUeXBlEhMK",
            "D1dwdFR5cGVfVW5rbm93bhAAEhMKD1dwdFR5cGVfQWlycG9ydBABEg8KC1dw",
            "dFR5cGVfVk9SEAISDwoLV3B0VHlwZV9OREIQAxIQCgxXcHRUeXBlX1VzZXIQ",
            "BBIVChFXcHRUeXBlX0xvY2FsaXplchAFEg8KC1dwdFR5cGVfVlJQEAYSDwoL",
            "V3B0VHlwZV9GaXgQBxISCg5XcHRUeXBlX0xhdExvbhAIEiEKHVdwdFR5cGVf",
            "UHJlc2VudFBvc2l0aW9uTGF0TG9uEAkqqwEKFVBCX1hpbmdDb25zdHJhaW50",
            "VHlwZRIbChdYaW5nQ29uc3RyYWludFR5cGVfTm9uZRAAEh4KGlhpbmdDb25z",
            "dHJhaW50VHlwZV9Vbmtub3duEAESGQoVWGluZ0NvbnN0cmFpbnRUeXBlX0F0",
            "EAISHAoYWGluZ0NvbnN0cmFpbnRUeXBlX0Fib3ZlEAMSHAoYWGluZ0NvbnN0",
            "cmFpbnRUeXBlX0JlbG93EAQqmAIKGVBCX1RyYW5zYWN0aW9uUmVxdWVzdFR5",
            "cGUSGwoXVHJhbnNhY3Rpb25UeXBlX1Vua25vd24QABIsCihUcmFuc2FjdGlv",
            "blJlcXVlc3RUeXBlX1N0cmVhbUNvbmZpZ19QdXNoEAESKgomVHJhbnNhY3Rp",
            "b25SZXF1ZXN0VHlwZV9GbGlnaHRQbGFuX1B1c2gQAhIqCiZUcmFuc2FjdGlv",
            "blJlcXVlc3RUeXBlX0ZsaWdodFBsYW5fUHVsbBADEi0KKVRyYW5zYWN0aW9u",
            "UmVxdWVzdFR5cGVfVHJhY2tMb2dfSW52ZW50b3J5EAQSKQolVHJhbnNhY3Rp",
            "b25SZXF1ZXN0VHlwZV9UcmFja0xvZ19GZXRjaBAFKooDChdQQl9UcmFuc2Fj",
            "dGlvblJlcGx5VHlwZRIgChxUcmFuc2FjdGlvblJlcGx5VHlwZV9Vbmtub3du",
            "EAASIAocVHJhbnNhY3Rpb25SZXBseVR5cGVfU3VjY2VzcxABEi0KKVRyYW5z",
            "YWN0aW9uUmVwbHlUeXBlX1JlcXVlc3ROb3RVbmRlcnN0b29kEAISLAooVHJh",
            "bnNhY3Rpb25SZXBseVR5cGVfUmVxdWVzdE5vdFBlcm1pdHRlZBADEiYKIlRy",
            "YW5zYWN0aW9uUmVwbHlUeXBlX1JlcXVlc3RGYWlsZWQQBBIoCiRUcmFuc2Fj",
            "dGlvblJlcGx5VHlwZV9Db25uZWN0VGltZWRPdXQQBRIoCiRUcmFuc2FjdGlv",
            "blJlcGx5VHlwZV9Db25uZWN0aW9uRXJyb3IQBhIrCidUcmFuc2FjdGlvblJl",
            "cGx5VHlwZV9SZXBseU5vdFVuZGVyc3Rvb2QQBxIlCiFUcmFuc2FjdGlvblJl",
            "cGx5VHlwZV9Mb2NhbEZhaWx1cmUQCEICSANiBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Oanp.PB_BcastMsgType), typeof(global::Oanp.PB_WptType), typeof(global::Oanp.PB_XingConstraintType), typeof(global::Oanp.PB_TransactionRequestType), typeof(global::Oanp.PB_TransactionReplyType), }, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_BcastMsg), global::Oanp.PB_BcastMsg.Parser, new[]{ "SystemId", "EndpointUuid", "MsgType", "Heartbeat", "DataGps", "DataAdahrs", "DataAdsb" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Heartbeat), global::Oanp.PB_Heartbeat.Parser, new[]{ "SystemId", "Timestamp", "IpAddress", "IpPort", "IsEfis", "Capabilities", "ProdMake", "ProdName", "ProdModel", "ProdSerial", "ProdFirmware", "Hostname" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Capabilities), global::Oanp.PB_Capabilities.Parser, new[]{ "Status", "Gps", "Ahrs", "Adahrs", "FplSend", "FplReceive", "Adsb" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_GPS), global::Oanp.PB_Data_GPS.Parser, new[]{ "Timestamp", "Geo", "AltM", "GndSpdKts", "GndTrkDegt", "MagVarDeg", "Valid" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_ADAHRS), global::Oanp.PB_Data_ADAHRS.Parser, new[]{ "Timestamp", "Milliseconds", "PitchValid", "PitchDeg", "RollValid", "RollDeg", "HeadingValid", "HeadingDegm", "LateralAccelValid", "LateralAccelG", "AltPresValid", "AltPresMslM", "AltIndValid", "AltIndMslM", "AirspeedTrueValid", "AirspeedTrueKts", "AirspeedIndValid", "AirspeedIndKts" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_ADSB), global::Oanp.PB_Data_ADSB.Parser, new[]{ "RawData" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_FplWpt), global::Oanp.PB_Data_FplWpt.Parser, new[]{ "Ident", "Geo", "WaypointType", "Name", "Elevation", "XingAlt", "XingConstraint", "XingAlongTrkoffset" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_FlightPlan), global::Oanp.PB_Data_FlightPlan.Parser, new[]{ "Name", "ActiveIndex", "Waypoint", "UserVisibleAppName" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_StreamConfig), global::Oanp.PB_StreamConfig.Parser, new[]{ "GpsFreqHz", "AdahrsFreqHz", "AdsbOn" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_TransactionRequest), global::Oanp.PB_Data_TransactionRequest.Parser, new[]{ "TransactionRequestType", "PayloadLength", "Filename", "FetchIndex" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_TransactionReply), global::Oanp.PB_Data_TransactionReply.Parser, new[]{ "TransactionReplyType", "PayloadLength", "Filename" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Oanp.PB_Data_GeoPoint), global::Oanp.PB_Data_GeoPoint.Parser, new[]{ "Lat", "Lon" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
