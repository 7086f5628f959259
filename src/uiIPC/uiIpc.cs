/*
 * Defines FlatBuffers tables for messages sent over this IPC channel: an envelope, MessageTable,
 * holding a type tag and one nested message, and six message tables, each with string fields and
 * one-byte enum fields. Readers wrap a ByteBuffer without copying it: GetRootAs* follows the root
 * offset stored at the buffer's position, and each property looks up its field through the table's
 * vtable, returning a default when the field is absent. Writers follow a fixed order on a
 * FlatBufferBuilder: create the strings and the nested message first, then Start, Add the fields,
 * End, and for the envelope FinishMessageTableBuffer.
 */
namespace uiIPC
{

using global::System;
using global::Google.FlatBuffers;

/// <summary>
/// Read view over one table: __p holds only the buffer and the table's start position, so the
/// buffer must stay unchanged for as long as this value is used.
/// </summary>
public struct AEmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static AEmessage GetRootAsAEmessage(ByteBuffer _bb) { return GetRootAsAEmessage(_bb, new AEmessage()); }
  /// <summary>
  /// The first 4 bytes at the buffer's position hold the root table's offset relative to that
  /// position; with position 0 and a stored value of 12, the table starts at byte 12.
  /// </summary>
  public static AEmessage GetRootAsAEmessage(ByteBuffer _bb, AEmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public AEmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  /// <summary>
  /// __offset takes a vtable slot, 4 + 2 × field id, and returns 0 when the field was not written:
  /// slot 4 is ExploitType (id 0), 6 is ProcessName (id 1) and 8 is RemediationStatus (id 2),
  /// matching the ids the Add methods pass.
  /// </summary>
  public ExploitType ExploitType { get { int o = __p.__offset(4); return o != 0 ? (ExploitType)__p.bb.GetSbyte(o + __p.bb_pos) : ExploitType.ET_UNKNOWN; } }
  public string ProcessName { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  /// <summary>
  /// Returns the stored UTF-8 bytes without decoding them, or null when the field is absent.
  /// </summary>
  public ArraySegment<byte>? GetProcessNameBytes() { return __p.__vector_as_arraysegment(6); }
  public AERemediationStatus RemediationStatus { get { int o = __p.__offset(8); return o != 0 ? (AERemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : AERemediationStatus.AER_UNKNOWN; } }

  /// <summary>
  /// processNameOffset must come from a builder.CreateString call made before this method, since
  /// the builder can't create a string while a table is open.
  /// </summary>
  public static Offset<AEmessage> CreateAEmessage(FlatBufferBuilder builder,
      ExploitType exploitType = ExploitType.ET_UNKNOWN,
      StringOffset processNameOffset = default(StringOffset),
      AERemediationStatus remediationStatus = AERemediationStatus.AER_UNKNOWN) {
    builder.StartTable(3);
    // The 4-byte offset is added before the 1-byte enums so that less padding is needed; call
    // order doesn't change field ids, which come from each Add method's first argument.
    AEmessage.AddProcessName(builder, processNameOffset);
    AEmessage.AddRemediationStatus(builder, remediationStatus);
    AEmessage.AddExploitType(builder, exploitType);
    return AEmessage.EndAEmessage(builder);
  }

  public static void StartAEmessage(FlatBufferBuilder builder) { builder.StartTable(3); }
  /// <summary>
  /// AddSbyte leaves out a value equal to its third argument, 0, so a zero enum takes no space and
  /// reads back as the getter's default.
  /// </summary>
  public static void AddExploitType(FlatBufferBuilder builder, ExploitType exploitType) { builder.AddSbyte(0, (sbyte)exploitType, 0); }
  public static void AddProcessName(FlatBufferBuilder builder, StringOffset processNameOffset) { builder.AddOffset(1, processNameOffset.Value, 0); }
  public static void AddRemediationStatus(FlatBufferBuilder builder, AERemediationStatus remediationStatus) { builder.AddSbyte(2, (sbyte)remediationStatus, 0); }
  /// <summary>
  /// EndTable writes the vtable and returns the table's offset, which a MessageTable can then store
  /// as its nested message.
  /// </summary>
  public static Offset<AEmessage> EndAEmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<AEmessage>(o);
  }
}


/// <summary>
/// Same accessor pattern as AEmessage, with the string at slot 4 (id 0) and the status at slot 6
/// (id 1).
/// </summary>
public struct RAmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static RAmessage GetRootAsRAmessage(ByteBuffer _bb) { return GetRootAsRAmessage(_bb, new RAmessage()); }
  public static RAmessage GetRootAsRAmessage(ByteBuffer _bb, RAmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public RAmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  public string MaliciousObject { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetMaliciousObjectBytes() { return __p.__vector_as_arraysegment(4); }
  /// <summary>
  /// An absent status reads as RA_KILLED, the same member CreateRAmessage uses as its default
  /// argument.
  /// </summary>
  public RARemediationStatus RemediationStatus { get { int o = __p.__offset(6); return o != 0 ? (RARemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : RARemediationStatus.RA_KILLED; } }

  public static Offset<RAmessage> CreateRAmessage(FlatBufferBuilder builder,
      StringOffset maliciousObjectOffset = default(StringOffset),
      RARemediationStatus remediationStatus = RARemediationStatus.RA_KILLED) {
    // Two fields, so two vtable slots are reserved; the string offset is added first for
    // alignment.
    builder.StartTable(2);
    RAmessage.AddMaliciousObject(builder, maliciousObjectOffset);
    RAmessage.AddRemediationStatus(builder, remediationStatus);
    return RAmessage.EndRAmessage(builder);
  }

  public static void StartRAmessage(FlatBufferBuilder builder) { builder.StartTable(2); }
  public static void AddMaliciousObject(FlatBufferBuilder builder, StringOffset maliciousObjectOffset) { builder.AddOffset(0, maliciousObjectOffset.Value, 0); }
  public static void AddRemediationStatus(FlatBufferBuilder builder, RARemediationStatus remediationStatus) { builder.AddSbyte(1, (sbyte)remediationStatus, 0); }
  public static Offset<RAmessage> EndRAmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<RAmessage>(o);
  }
}


/// <summary>
/// Four fields: two strings at slots 4 and 6 and two one-byte enums at slots 8 and 10.
/// </summary>
public struct AVmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static AVmessage GetRootAsAVmessage(ByteBuffer _bb) { return GetRootAsAVmessage(_bb, new AVmessage()); }
  public static AVmessage GetRootAsAVmessage(ByteBuffer _bb, AVmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public AVmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  public string FilePath { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetFilePathBytes() { return __p.__vector_as_arraysegment(4); }
  public string InfectionString { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetInfectionStringBytes() { return __p.__vector_as_arraysegment(6); }
  public ScanResultType ScanResultTP { get { int o = __p.__offset(8); return o != 0 ? (ScanResultType)__p.bb.GetSbyte(o + __p.bb_pos) : ScanResultType.SRT_UNKNOWN; } }
  public AVRemediationStatus AVRemediationSt { get { int o = __p.__offset(10); return o != 0 ? (AVRemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : AVRemediationStatus.DDS_UNKNOWN; } }

  public static Offset<AVmessage> CreateAVmessage(FlatBufferBuilder builder,
      StringOffset filePathOffset = default(StringOffset),
      StringOffset infectionStringOffset = default(StringOffset),
      ScanResultType scanResultTP = ScanResultType.SRT_UNKNOWN,
      AVRemediationStatus aVRemediationSt = AVRemediationStatus.DDS_UNKNOWN) {
    builder.StartTable(4);
    // InfectionString is added before FilePath; Add order only affects placement in the buffer,
    // and both are read back by slot, so either order yields the same values.
    AVmessage.AddInfectionString(builder, infectionStringOffset);
    AVmessage.AddFilePath(builder, filePathOffset);
    AVmessage.AddAVRemediationSt(builder, aVRemediationSt);
    AVmessage.AddScanResultTP(builder, scanResultTP);
    return AVmessage.EndAVmessage(builder);
  }

  public static void StartAVmessage(FlatBufferBuilder builder) { builder.StartTable(4); }
  public static void AddFilePath(FlatBufferBuilder builder, StringOffset filePathOffset) { builder.AddOffset(0, filePathOffset.Value, 0); }
  public static void AddInfectionString(FlatBufferBuilder builder, StringOffset infectionStringOffset) { builder.AddOffset(1, infectionStringOffset.Value, 0); }
  public static void AddScanResultTP(FlatBufferBuilder builder, ScanResultType scanResultTP) { builder.AddSbyte(2, (sbyte)scanResultTP, 0); }
  public static void AddAVRemediationSt(FlatBufferBuilder builder, AVRemediationStatus aVRemediationSt) { builder.AddSbyte(3, (sbyte)aVRemediationSt, 0); }
  public static Offset<AVmessage> EndAVmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<AVmessage>(o);
  }
}


/// <summary>
/// Envelope whose union takes two slots: a type tag at id 0 (slot 4) and the nested table's offset
/// at id 1 (slot 6).
/// </summary>
public struct MessageTable : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static MessageTable GetRootAsMessageTable(ByteBuffer _bb) { return GetRootAsMessageTable(_bb, new MessageTable()); }
  public static MessageTable GetRootAsMessageTable(ByteBuffer _bb, MessageTable obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public MessageTable __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  /// <summary>
  /// The tag is read as an unsigned byte, and an absent tag reads as messageUnion.NONE.
  /// </summary>
  public messageUnion MmessageType { get { int o = __p.__offset(4); return o != 0 ? (messageUnion)__p.bb.Get(o + __p.bb_pos) : messageUnion.NONE; } }
  /// <summary>
  /// The tag is not consulted here, so the caller must choose a TTable that matches MmessageType;
  /// null comes back only when no message was stored.
  /// </summary>
  public TTable? Mmessage<TTable>() where TTable : struct, IFlatbufferObject { int o = __p.__offset(6); return o != 0 ? (TTable?)__p.__union<TTable>(o + __p.bb_pos) : null; }

  /// <summary>
  /// MmessageOffset is the Value of an Offset returned by a message table's Create or End method,
  /// built before this call; the defaults, NONE and 0, are both skipped by the builder, leaving an
  /// envelope with no message.
  /// </summary>
  public static Offset<MessageTable> CreateMessageTable(FlatBufferBuilder builder,
      messageUnion Mmessage_type = messageUnion.NONE,
      int MmessageOffset = 0) {
    builder.StartTable(2);
    MessageTable.AddMmessage(builder, MmessageOffset);
    MessageTable.AddMmessageType(builder, Mmessage_type);
    return MessageTable.EndMessageTable(builder);
  }

  public static void StartMessageTable(FlatBufferBuilder builder) { builder.StartTable(2); }
  public static void AddMmessageType(FlatBufferBuilder builder, messageUnion MmessageType) { builder.AddByte(0, (byte)MmessageType, 0); }
  public static void AddMmessage(FlatBufferBuilder builder, int MmessageOffset) { builder.AddOffset(1, MmessageOffset, 0); }
  public static Offset<MessageTable> EndMessageTable(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<MessageTable>(o);
  }
  /// <summary>
  /// Writes the root offset in front of the data, which is what GetRootAsMessageTable reads; for
  /// example, create the strings, build an AVmessage, build the envelope from its offset, then call
  /// this.
  /// </summary>
  public static void FinishMessageTableBuffer(FlatBufferBuilder builder, Offset<MessageTable> offset) { builder.Finish(offset.Value); }
}


/// <summary>
/// Two enums at slots 4 and 6 and a rule-name string at slot 8; both enums read as their UNKNOWN
/// members when absent.
/// </summary>
public struct PSmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static PSmessage GetRootAsPSmessage(ByteBuffer _bb) { return GetRootAsPSmessage(_bb, new PSmessage()); }
  public static PSmessage GetRootAsPSmessage(ByteBuffer _bb, PSmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public PSmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  public PSNotificationType NotificationType { get { int o = __p.__offset(4); return o != 0 ? (PSNotificationType)__p.bb.GetSbyte(o + __p.bb_pos) : PSNotificationType.PSN_UNKNOWN; } }
  public PSRemediationStatus RemediationStatus { get { int o = __p.__offset(6); return o != 0 ? (PSRemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : PSRemediationStatus.PSR_UNKNOWN; } }
  public string RuleName { get { int o = __p.__offset(8); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetRuleNameBytes() { return __p.__vector_as_arraysegment(8); }

  public static Offset<PSmessage> CreatePSmessage(FlatBufferBuilder builder,
      PSNotificationType notificationType = PSNotificationType.PSN_UNKNOWN,
      PSRemediationStatus remediationStatus = PSRemediationStatus.PSR_UNKNOWN,
      StringOffset ruleNameOffset = default(StringOffset)) {
    builder.StartTable(3);
    // The string offset is added first and the two enums after, again placing the 4-byte value
    // before the 1-byte ones.
    PSmessage.AddRuleName(builder, ruleNameOffset);
    PSmessage.AddRemediationStatus(builder, remediationStatus);
    PSmessage.AddNotificationType(builder, notificationType);
    return PSmessage.EndPSmessage(builder);
  }

  public static void StartPSmessage(FlatBufferBuilder builder) { builder.StartTable(3); }
  public static void AddNotificationType(FlatBufferBuilder builder, PSNotificationType notificationType) { builder.AddSbyte(0, (sbyte)notificationType, 0); }
  public static void AddRemediationStatus(FlatBufferBuilder builder, PSRemediationStatus remediationStatus) { builder.AddSbyte(1, (sbyte)remediationStatus, 0); }
  public static void AddRuleName(FlatBufferBuilder builder, StringOffset ruleNameOffset) { builder.AddOffset(2, ruleNameOffset.Value, 0); }
  public static Offset<PSmessage> EndPSmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<PSmessage>(o);
  }
}

/// <summary>
/// Same shape as RAmessage, a string at slot 4 and a status at slot 6, but an absent status reads
/// as RWR_UNKNOWN.
/// </summary>
public struct RWmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static RWmessage GetRootAsRWmessage(ByteBuffer _bb) { return GetRootAsRWmessage(_bb, new RWmessage()); }
  public static RWmessage GetRootAsRWmessage(ByteBuffer _bb, RWmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public RWmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  public string InfectionString { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetInfectionStringBytes() { return __p.__vector_as_arraysegment(4); }
  public RWRemediationStatus RemediationStatus { get { int o = __p.__offset(6); return o != 0 ? (RWRemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : RWRemediationStatus.RWR_UNKNOWN; } }

  /// <summary>
  /// The default infectionStringOffset has Value 0, which AddOffset skips, so the field stays
  /// absent and InfectionString reads null.
  /// </summary>
  public static Offset<RWmessage> CreateRWmessage(FlatBufferBuilder builder,
      StringOffset infectionStringOffset = default(StringOffset),
      RWRemediationStatus remediationStatus = RWRemediationStatus.RWR_UNKNOWN) {
    builder.StartTable(2);
    RWmessage.AddInfectionString(builder, infectionStringOffset);
    RWmessage.AddRemediationStatus(builder, remediationStatus);
    return RWmessage.EndRWmessage(builder);
  }

  public static void StartRWmessage(FlatBufferBuilder builder) { builder.StartTable(2); }
  public static void AddInfectionString(FlatBufferBuilder builder, StringOffset infectionStringOffset) { builder.AddOffset(0, infectionStringOffset.Value, 0); }
  public static void AddRemediationStatus(FlatBufferBuilder builder, RWRemediationStatus remediationStatus) { builder.AddSbyte(1, (sbyte)remediationStatus, 0); }
  public static Offset<RWmessage> EndRWmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<RWmessage>(o);
  }
}


/// <summary>
/// A file path at slot 4 and a status at slot 6; an absent status reads as SA_DETECTED, which is
/// also CreateSAmessage's default argument.
/// </summary>
public struct SAmessage : IFlatbufferObject
{
  private Table __p;
  public ByteBuffer ByteBuffer { get { return __p.bb; } }
  public static SAmessage GetRootAsSAmessage(ByteBuffer _bb) { return GetRootAsSAmessage(_bb, new SAmessage()); }
  public static SAmessage GetRootAsSAmessage(ByteBuffer _bb, SAmessage obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
  public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
  public SAmessage __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

  public string FilePath { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
  public ArraySegment<byte>? GetFilePathBytes() { return __p.__vector_as_arraysegment(4); }
  public SARemediationStatus RemediationStatus { get { int o = __p.__offset(6); return o != 0 ? (SARemediationStatus)__p.bb.GetSbyte(o + __p.bb_pos) : SARemediationStatus.SA_DETECTED; } }

  public static Offset<SAmessage> CreateSAmessage(FlatBufferBuilder builder,
      StringOffset filePathOffset = default(StringOffset),
      SARemediationStatus RemediationStatus = SARemediationStatus.SA_DETECTED) {
    // Two slots are reserved; the file path string must already be created with the same builder
    // before this call.
    builder.StartTable(2);
    SAmessage.AddFilePath(builder, filePathOffset);
    SAmessage.AddRemediationStatus(builder, RemediationStatus);
    return SAmessage.EndSAmessage(builder);
  }

  public static void StartSAmessage(FlatBufferBuilder builder) { builder.StartTable(2); }
  public static void AddFilePath(FlatBufferBuilder builder, StringOffset filePathOffset) { builder.AddOffset(0, filePathOffset.Value, 0); }
  public static void AddRemediationStatus(FlatBufferBuilder builder, SARemediationStatus RemediationStatus) { builder.AddSbyte(1, (sbyte)RemediationStatus, 0); }
  public static Offset<SAmessage> EndSAmessage(FlatBufferBuilder builder) {
    int o = builder.EndTable();
    return new Offset<SAmessage>(o);
  }
}


}
