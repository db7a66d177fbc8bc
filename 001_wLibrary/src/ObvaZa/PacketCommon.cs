/*
 * Shared protocol constants: byte-sized message ids, two 3-byte ASCII signatures, and the port
 * numbers for each endpoint. The ids are numbered implicitly from Nop = 1, so
 * CollectClientsRequest is 2, CollectClientsResponse is 3, and so on up to 66. The ports are
 * static fields rather than constants, so they can be changed at run time.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace ObvaZa
{
  public class PacketCommon
  {
    /// <summary>
    /// Because numbering is implicit, adding a member anywhere but the end shifts the value of
    /// every later id. Appending keeps the existing values, and the total must stay within 255.
    /// </summary>
    public enum Id : byte
    {
      Nop = 1,
      CollectClientsRequest,
      CollectClientsResponse,
      CommandRunRequest,
      CreateChildDiskRequest,
      DirectoryListRequest,
      DirectoryListResponse,
      DriveListRequest,
      DriveListResponse,
      IconListRequest,
      IconListResponse,
      LogContentRequest,
      LogContentResponse,
      LoginWindowRequest,
      LogListRequest,
      LogListResponse,
      PowerOffRequest,
      ProcessListRequest,
      ProcessListResponse,
      RebootRequest,
      ReloadSettingsRequest,
      Restart,
      ScreenshotRequest,
      ScreenshotResponse,
      SettingForClient,
      StatusRequest,
      StatusResponse,
      TerminateProcessRequest,
      UpdateRequest,
      WakeOnLanRequest,
      WritebackApplyRequest,
      WritebackResetRequest,
      VhdCompactRequest,
      VhdMergeRequest,
      PersonalFormatRequest,
      PersonalResetRequest,
      LockScreenRequest,
      MonitorControlRequest,
      VhdTransferRequest,
      VhdFileContentRequest,
      VhdFileContentResponse,
      VhdFileDeleteRequest,
      LogMessage,
      ProperServerSocketIdRequest,
      DiskVolumeListRequest,
      DiskVolumeListResponse,
      DiskCleanRequest,
      VolumeFormatRequest,
      LogDeleteRequest,
      DumpFilesDeleteRequest,
      VhdRecreateRequest,
      DumpContentRequest,
      DumpContentResponse,
      DumpDeleteRequest,
      DumpListRequest,
      DumpListResponse,
      CleanUpWriteback,
      HardwareConfigRequest,
      HardwareConfigResponse,
      ClientSpecRequest,
      ClientSpecResponse,
      ResetDbRequest,
      PowerSaving,
      SyravanPatchServerAppDatasRequest,
      SyravanPatchServerAppDatasResponse,
      SyravanPatchServerAppDataControl,
    };

    /// <summary>
    /// Encoding.ASCII gives exactly one byte per character here, so each signature is 3 bytes.
    /// </summary>
    public static byte[] signForApp = Encoding.ASCII.GetBytes("NRA");
    public static byte[] signForWmsc = Encoding.ASCII.GetBytes("NRW");

    public static ushort portNumberForClientBfDriver = 50720; // (BF Driver)
    public static ushort portNumberForClientSDriver = 50726; // (S Driver)
    public static ushort portNumberForClientUefi = 50727; // UEFI바이오스
    public static ushort portNumberForClient = 50721;
    public static ushort portNumberForHttpShare = 58082;
    public static ushort portNumberForManager = 50722;
    public static ushort portNumberForServerDisk = 50723;
    public static ushort portNumberForServerPatch = 50728;
    public static ushort portNumberForServerHttp = 58081;
    public static ushort portNumberForServerUdp = 50725;
    public static ushort portNumberForWeb = 50724;

  }
}
