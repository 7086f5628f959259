/*
 * Declares the enumerations used by the agent-to-tray message schema. These are the scan result
 * and exploit kinds, one remediation status type for each message kind, and the byte tag that says
 * which message a union field holds.
 */
namespace uiIPC
{

public enum ScanResultType : sbyte
{
  SRT_UNKNOWN = 0,
  AV_IGNORED,
  AV_MALWARE_KNOWN,
  AV_MALWARE_UNKNOWN,
  AV_MALWARE_IN_ARCHIVE,
};

public enum ExploitType : sbyte
{
  ET_UNKNOWN = 0,
  EXPORT_ADDRESS_FILTERING,
  IMPORT_ADDRESS_FILTERING,
  STACK_PIVOT,
  MEM_PROTECT,
  EXEC_FLOW,
  CODE_CAVE,
  CHILD_PROCESS,
  ASLR,
  SYSCALL,
  HEAPSPRAY,
};

public enum AERemediationStatus : sbyte { AER_UNKNOWN = 0 };
public enum RARemediationStatus : sbyte { RA_KILLED = 0 };
public enum AVRemediationStatus : sbyte { DDS_UNKNOWN = 0 };
public enum PSNotificationType : sbyte { PSN_UNKNOWN = 0 };
public enum PSRemediationStatus : sbyte { PSR_UNKNOWN = 0 };
public enum RWRemediationStatus : sbyte { RWR_UNKNOWN = 0 };
public enum SARemediationStatus : sbyte { SA_DETECTED = 0 };

/// <summary>
/// NONE = 0 marks an envelope with no message. The other values are the union tags that
/// MmessageType reads back.
/// </summary>
public enum messageUnion : byte
{
  NONE = 0,
  AEmessage = 1,
  RAmessage = 2,
  AVmessage = 3,
  PSmessage = 4,
  RWmessage = 5,
  SAmessage = 6,
};

}
