/*
 * Reads and writes UEFI firmware variables through the Windows firmware-environment API and
 * decodes the boot configuration into a snapshot object. get enables the system-environment
 * privilege and reads BootCurrent, BootNext, BootOrder and Timeout. For each boot number in
 * BootOrder it parses the Boot#### load option into a description and a list of typed device path
 * nodes. A field left at 0xFFFF means its variable was missing or not two bytes long. The write
 * helpers serialize a boot order or delete a variable, returning 0 or the Win32 error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace wLibrary {
  public class wEfi {
    /// <summary>
    /// 0xFFFF marks BootCurrent as not read; toString omits any field still holding it.
    /// </summary>
    public ushort bootCurrent = 0xFFFF;
    /// <summary>
    /// Parsed load options keyed by boot number, iterated in numeric order rather than BootOrder
    /// order; a number whose variable was missing or failed to parse has no entry.
    /// </summary>
    public SortedDictionary<ushort, BootInfo> bootInfoMap = new SortedDictionary<ushort, BootInfo>();
    public ushort bootNext = 0xFFFF;
    /// <summary>
    /// Boot numbers in the order stored in the BootOrder variable, duplicates kept.
    /// </summary>
    public List<ushort> bootOrders = new List<ushort>();
    public ushort timeout = 0xFFFF;

    /// <summary>
    /// Vendor GUID used by every overload that takes no guid argument.
    /// </summary>
    private const string EFI_GLOBAL_VARIABLE = "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}";

    /// <summary>
    /// Uses the Guid byte-array constructor, which reads the first three fields little-endian, the
    /// way UEFI stores them.
    /// </summary>
    private static Guid bytesToGuid(byte[] bytes, int beginOffset) {
      byte[] guidBytes = new byte[16];
      Array.Copy(bytes, beginOffset, guidBytes, 0, 16);

      return new Guid(guidBytes);
    }

    /// <summary>
    /// Decodes UTF-16LE text from beginOffset up to the first 0x0000 code unit, stepping two bytes
    /// at a time, e.g. 41 00 42 00 00 00 yields AB. Without a terminator it takes the rest of the
    /// buffer.
    /// </summary>
    private static string bytesToStringW(byte[] bytes, int beginOffset) {
      for (int i = beginOffset; i < bytes.Length; i += 2) {
        if (bytes[i] == 0 && bytes[i + 1] == 0) {
          return Encoding.Unicode.GetString(bytes, beginOffset, i - beginOffset);
        }
      }

      return Encoding.Unicode.GetString(bytes, beginOffset, bytes.Length - beginOffset);
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public uint deleteBootOrder(ushort index) {
      // Returns 0 without writing when the number is absent, the same value as success; Remove
      // drops only the first occurrence.
      if (!bootOrders.Remove(index)) {
        return 0;
      }

      // Rewrites the whole remaining list at two bytes per entry in BitConverter byte order, e.g.
      // [0001, 0002] becomes 01 00 02 00 on a little-endian machine.
      byte[] bootOrder = new byte[bootOrders.Count * 2];
      for (int i = 0; i < bootOrders.Count; i++) {
        Array.Copy(BitConverter.GetBytes(bootOrders[i]), 0, bootOrder, i * 2, 2);
      }

      return setVariable("BootOrder", bootOrder, (uint)bootOrder.Length);
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint setBootOrder(IEnumerable<ushort> bootOrders) {
      // Same two-byte serialization as deleteBootOrder, but from any sequence and without an
      // instance. An empty sequence writes size 0, which the firmware API treats as deleting
      // BootOrder.
      List<ushort> orders = bootOrders.ToList();
      byte[] bootOrder = new byte[orders.Count * 2];
      for (int i = 0; i < orders.Count; i++) {
        Array.Copy(BitConverter.GetBytes(orders[i]), 0, bootOrder, i * 2, 2);
      }

      return setVariable("BootOrder", bootOrder, (uint)bootOrder.Length);
    }

    public string toString() {
      // Builds a text dump that skips fields at 0xFFFF and an empty BootOrder, and lists each
      // parsed option with its nodes indented by a tab; the final TrimEnd drops the last newline.
      StringBuilder sb = new StringBuilder(2048);

      if (bootCurrent != 0xFFFF) {
        sb.AppendLine($"BootCurrent: {bootCurrent:X4}");
      }

      if (bootNext != 0xFFFF) {
        sb.AppendLine($"BootNext: {bootNext:X4}");
      }

      if (bootOrders.Count != 0) {
        sb.Append("BootOrders:");
        foreach (ushort order in bootOrders) {
          sb.Append($" {order:X4}");
        }

        sb.AppendLine();
      }

      foreach (KeyValuePair<ushort, BootInfo> kv in bootInfoMap) {
        sb.AppendLine($"Boot{kv.Key:X4}: {kv.Value.description}");
        foreach (BootInfo.DevicePath devicePath in kv.Value.devicePaths) {
          sb.AppendLine($"\t{devicePath}");
        }
      }

      if (timeout != 0xFFFF) {
        sb.AppendLine($"Timeout: {timeout}");
      }

      return sb.ToString().TrimEnd();
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint deleteVariable(string key) {
      // A null buffer with size 0 makes the firmware API delete the variable.
      return setVariable(key, null, 0);
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint deleteVariable(string key, string guid) {
      return setVariable(key, guid, null, 0);
    }

    /// <returns>non-null means OK, null otherwise</returns>
    public static wEfi get() {
      // The firmware variable API requires this privilege on the process token; if it is not held,
      // the reads below fail and the fields keep their defaults.
      wPrivilege.enable("SeSystemEnvironmentPrivilege");

      wEfi info = new wEfi();

      byte[] bootCurrent = getVariable("BootCurrent");
      // Only an exact two-byte value is accepted; any other length leaves the 0xFFFF default.
      if (bootCurrent != null && bootCurrent.Length == 2) {
        info.bootCurrent = BitConverter.ToUInt16(bootCurrent, 0);
      }

      byte[] bootNext = getVariable("BootNext");
      if (bootNext != null && bootNext.Length == 2) {
        info.bootNext = BitConverter.ToUInt16(bootNext, 0);
      }

      byte[] bootOrder = getVariable("BootOrder");
      if (bootOrder != null) {
        // An odd trailing byte is dropped by the integer division.
        for (int i = 0; i < bootOrder.Length / 2; i++) {
          info.bootOrders.Add(BitConverter.ToUInt16(bootOrder, i * 2));
        }
      }

      foreach (ushort boot in info.bootOrders) {
        // A number already parsed by an earlier occurrence in BootOrder is not read again.
        if (!info.bootInfoMap.ContainsKey(boot)) {
          byte[] bootXXXX = getVariable($"Boot{boot:X4}");

          if (bootXXXX != null) {
            try {
              BootInfo bootInfo = new BootInfo();
              bootInfo.buffer = bootXXXX;

              // Attributes is UINT32, 4 bytes
              // base 4, skip to FilePathListLength

              bootInfo.description = bytesToStringW(bootXXXX, 6);
              // The description read above starts at offset 6, right after this two-byte length of
              // the device path list.
              bootInfo.devicePathListSize = BitConverter.ToUInt16(bootXXXX, 4);
              // Optional data follows the terminated description and the path list. For example, a
              // 20-character description takes (20+1)*2 = 42 bytes, so the paths start at 48, and
              // with a 116-byte list the optional data starts at 164.
              bootInfo.optionalDataOffset = 6 + (bootInfo.description.Length + 1) * 2 + bootInfo.devicePathListSize;

              int devicePathOffset = 6 + (bootInfo.description.Length + 1) * 2;
              int totalDevicePathSize = 0;
              // Each node starts with type, subtype and a two-byte total length, with its own
              // fields from offset 4. The loop stops once the summed lengths reach the list size
              // or an end node is read.
              while (totalDevicePathSize < bootInfo.devicePathListSize) {
                byte type = bootXXXX[devicePathOffset + 0];
                byte subType = bootXXXX[devicePathOffset + 1];
                BootInfo.DevicePath devicePath = null;
                // Types and subtypes not handled here fall through with devicePath still null.
                switch (type) {
                  case BootInfo.HARDWARE_DEVICE_PATH:
                    switch (subType) {
                      case BootInfo.PCI_DEVICE_PATH:
                        devicePath = new BootInfo.PciDevicePath {
                          function = bootXXXX[devicePathOffset + 4],
                          device = bootXXXX[devicePathOffset + 5]
                        };
                        break;
                      case BootInfo.MEMORY_MAPPED_DEVICE_PATH:
                        devicePath = new BootInfo.MemoryMappedDevicePath {
                          memoryType = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 4),
                          startingAddress = BitConverter.ToUInt64(bootXXXX, devicePathOffset + 8),
                          endingAddress = BitConverter.ToUInt64(bootXXXX, devicePathOffset + 16)
                        };
                        break;
                      case BootInfo.VENDOR_DEVICE_PATH:
                        devicePath = new BootInfo.HardwareVendorDevicePath {
                          guid = bytesToGuid(bootXXXX, devicePathOffset + 4)
                        };
                        break;
                    }

                    break;
                  case BootInfo.ACPI_DEVICE_PATH:
                    if (subType == BootInfo.ACPI_HID_DEVICE_PATH) {
                      devicePath = new BootInfo.AcpiHidDevicePath {
                        hid = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 4),
                        uid = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 8)
                      };
                    }

                    break;
                  case BootInfo.MESSAGING_DEVICE_PATH:
                    switch (subType) {
                      case BootInfo.ATAPI_DEVICE_PATH:
                        devicePath = new BootInfo.AtapiDevicePath {
                          primarySecondary = bootXXXX[devicePathOffset + 4],
                          slaveMaster = bootXXXX[devicePathOffset + 5],
                          lun = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 6)
                        };
                        break;
                      case BootInfo.SCSI_DEVICE_PATH:
                        devicePath = new BootInfo.ScsiDevicePath {
                          pun = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 4),
                          lun = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 6)
                        };
                        break;
                      case BootInfo.MAC_ADDRESS_DEVICE_PATH:
                        BootInfo.MacAddressDevicePath macAddressDevicePath = new BootInfo.MacAddressDevicePath();
                        // Copies the 32-byte address field, then the interface type byte at offset
                        // 36.
                        Array.Copy(bootXXXX, devicePathOffset + 4, macAddressDevicePath.macAddress, 0, 32);
                        macAddressDevicePath.ifType = bootXXXX[devicePathOffset + 36];
                        devicePath = macAddressDevicePath;
                        break;
                      case BootInfo.IPV4_DEVICE_PATH:
                        // Fields are packed without padding, so the static flag is the single byte
                        // at offset 18 and the gateway and mask start at the odd offsets 19 and
                        // 23.
                        devicePath = new BootInfo.IPv4DevicePath {
                          localIpAddress = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 4),
                          remoteIpAddress = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 8),
                          localPort = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 12),
                          remotePort = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 14),
                          protocol = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 16),
                          staticIpAddress = bootXXXX[devicePathOffset + 18] != 0,
                          gatewayIpAddress = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 19),
                          subnetMask = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 23)
                        };
                        break;
                      case BootInfo.SATA_DEVICE_PATH:
                        devicePath = new BootInfo.SataDevicePath {
                          hbaPortNumber = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 4),
                          portMultiplierPortNumber = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 6),
                          lun = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 8)
                        };
                        break;
                    }

                    break;
                  case BootInfo.MEDIA_DEVICE_PATH:
                    switch (subType) {
                      case BootInfo.HARD_DRIVE_DEVICE_PATH:
                        BootInfo.HardDriveDevicePath hardDriveDevicePath = new BootInfo.HardDriveDevicePath();
                        hardDriveDevicePath.partitionNumber = BitConverter.ToUInt32(bootXXXX, devicePathOffset + 4);
                        hardDriveDevicePath.partitionStart = BitConverter.ToUInt64(bootXXXX, devicePathOffset + 8);
                        hardDriveDevicePath.partitionSize = BitConverter.ToUInt64(bootXXXX, devicePathOffset + 16);
                        Array.Copy(bootXXXX, devicePathOffset + 24, hardDriveDevicePath.partitionSignature, 0, 16);
                        hardDriveDevicePath.partitionType = bootXXXX[devicePathOffset + 40];
                        hardDriveDevicePath.partitionSignatureType = bootXXXX[devicePathOffset + 41];
                        devicePath = hardDriveDevicePath;
                        break;
                      case BootInfo.FILE_PATH_DEVICE_PATH:
                        devicePath = new BootInfo.FilePathDevicePath {
                          filePath = bytesToStringW(bootXXXX, devicePathOffset + 4)
                        };
                        break;
                      case BootInfo.PIWG_FILE_DEVICE_PATH:
                        devicePath = new BootInfo.PiwgFileDevicePath {
                          fvFileName = bytesToGuid(bootXXXX, devicePathOffset + 4)
                        };
                        break;
                    }

                    break;
                  case BootInfo.BIOS_BOOT_SPECIFICATION:
                    if (subType == BootInfo.BBS_101) {
                      // The ASCII description fills the node after its first 8 bytes, e.g. a
                      // 20-byte node gives 12 characters.
                      devicePath = new BootInfo.BiosBootSpecificationDevicePath {
                        deviceType = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 4),
                        statusFlag = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 6),
                        description = Encoding.ASCII.GetString(bootXXXX, devicePathOffset + 8, BitConverter.ToUInt16(bootXXXX, devicePathOffset + 2) - 8)
                      };
                    }

                    break;
                  case BootInfo.END_DEVICE_PATH_TYPE:
                    devicePath = new BootInfo.EndOfHardwareDevicePath();
                    break;
                }

                // Unrecognized nodes still keep their type, subtype, length and raw bytes through
                // the base class.
                if (devicePath == null) {
                  devicePath = new BootInfo.DevicePath();
                }

                devicePath.type = type;
                devicePath.subType = subType;
                devicePath.length = BitConverter.ToUInt16(bootXXXX, devicePathOffset + 2);
                // The raw bytes are copied so every node, typed or not, keeps its full encoding.
                devicePath.buffer = new byte[devicePath.length];
                Array.Copy(bootXXXX, devicePathOffset, devicePath.buffer, 0, devicePath.length);
                bootInfo.devicePaths.Add(devicePath);
                // Advancing by the node's own length reaches the next node however many fields
                // were decoded.
                devicePathOffset += devicePath.length;
                totalDevicePathSize += devicePath.length;

                if (devicePath is BootInfo.EndOfHardwareDevicePath) {
                  // end of hardware device path
                  break;
                }
              }

              // Stored only after the whole option parses; any exception, such as a read past the
              // buffer end, drops this option and moves on to the next number.
              info.bootInfoMap[boot] = bootInfo;
            } catch (Exception) {
            }
          }
        }
      }

      // Same two-byte rule as BootCurrent and BootNext.
      byte[] timeout = getVariable("Timeout");
      if (timeout != null && timeout.Length == 2) {
        info.timeout = BitConverter.ToUInt16(timeout, 0);
      }

      return info;
    }

    /// <returns>non-null means found, otherwise key does not exist</returns>
    public static byte[] getVariable(string key) {
      return getVariable(key, EFI_GLOBAL_VARIABLE);
    }

    /// <returns>non-null means found, otherwise key does not exist</returns>
    public static byte[] getVariable(string key, string guid) {
      // Reads into a 4096-byte buffer and returns a copy trimmed to the returned size; any
      // failure, including a value larger than the buffer, yields null.
      byte[] buffer = new byte[4096];
      uint bufferSize = (uint)buffer.Length;
      if (getVariable(key, guid, buffer, ref bufferSize) != 0) {
        return null;
      }

      byte[] copy = new byte[bufferSize];
      Array.Copy(buffer, copy, bufferSize);
      return copy;
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint getVariable(string key, byte[] buffer, ref uint bufferSize) {
      return getVariable(key, EFI_GLOBAL_VARIABLE, buffer, ref bufferSize);
    }

    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint getVariable(string key, string guid, byte[] buffer, ref uint bufferSize) {
      // On entry bufferSize is the capacity; on return it holds the bytes written, or 0 on
      // failure, in which case the last Win32 error is returned.
      bufferSize = wImport.GetFirmwareEnvironmentVariableW(key, guid, buffer, bufferSize);
      if (bufferSize == 0) {
        return (uint)Marshal.GetLastWin32Error();
      }

      return 0;
    }

    /// <param name="buffer">set null to delete</param>
    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint setVariable(string key, byte[] buffer, uint bufferSize) {
      // A null buffer with size 0 deletes the variable; otherwise the first bufferSize bytes are
      // written under the global vendor GUID.
      if (!wImport.SetFirmwareEnvironmentVariableW(key, EFI_GLOBAL_VARIABLE, buffer, bufferSize)) {
        return (uint)Marshal.GetLastWin32Error();
      }

      return 0;
    }

    /// <param name="buffer">set null to delete</param>
    /// <returns>0 means OK, win32 error code otherwise</returns>
    public static uint setVariable(string key, string guid, byte[] buffer, uint bufferSize) {
      // Same as the overload above, but under the caller's vendor GUID.
      if (!wImport.SetFirmwareEnvironmentVariableW(key, guid, buffer, bufferSize)) {
        return (uint)Marshal.GetLastWin32Error();
      }

      return 0;
    }

    /// <summary>
    /// Decoded Boot#### load option: the raw variable bytes, its description, the size of the path
    /// list and the parsed nodes in buffer order.
    /// </summary>
    public class BootInfo {
      /// <summary>
      /// Node type values. The subtype constants below are grouped by type, so one number, such as
      /// 0x01, names a different node under each type.
      /// </summary>
      public const byte HARDWARE_DEVICE_PATH = 0x01;
      public const byte ACPI_DEVICE_PATH = 0x02;
      public const byte MESSAGING_DEVICE_PATH = 0x03;
      public const byte MEDIA_DEVICE_PATH = 0x04;
      public const byte BIOS_BOOT_SPECIFICATION = 0x05;
      public const byte END_DEVICE_PATH_TYPE = 0x7F;

      public const byte PCI_DEVICE_PATH = 0x01;
      public const byte MEMORY_MAPPED_DEVICE_PATH = 0x03;
      public const byte VENDOR_DEVICE_PATH = 0x04;

      public const byte ACPI_HID_DEVICE_PATH = 0x01;

      public const byte ATAPI_DEVICE_PATH = 0x01;
      public const byte SCSI_DEVICE_PATH = 0x02;
      public const byte MAC_ADDRESS_DEVICE_PATH = 0x0b;
      public const byte IPV4_DEVICE_PATH = 0x0c;
      public const byte SATA_DEVICE_PATH = 0x12;

      public const byte BBS_101 = 0x01;

      public const byte HARD_DRIVE_DEVICE_PATH = 0x01;
      public const byte FILE_PATH_DEVICE_PATH = 0x04;
      public const byte PIWG_FILE_DEVICE_PATH = 0x06;

      /// <summary>
      /// Whole variable value as read, including the attributes and any optional data.
      /// </summary>
      public byte[] buffer;

      public List<DevicePath> devicePaths = new List<DevicePath>();
      public string description;
      public ushort devicePathListSize;
      /// <summary>
      /// Offset in buffer where optional data begins, computed from the description length and
      /// devicePathListSize.
      /// </summary>
      public int optionalDataOffset;

      public override string ToString() {
        return description;
      }

      /// <summary>
      /// Base node kept for every parsed entry; buffer holds the node's full bytes including the
      /// four-byte header, and length is the header's length field.
      /// </summary>
      public class DevicePath {
        public byte[] buffer;

        public ushort length;
        public byte subType;
        public byte type;

        public override string ToString() {
          // Prints type and subtype as two hex digits each, e.g. [04,01].
          return $"[{type:X2},{subType:X2}]";
        }
      }

      public class PciDevicePath : DevicePath {
        public byte device;
        public byte function;

        public override string ToString() {
          return $"{base.ToString()} PCI (function=0x{function:X2}, device=0x{device:X2})";
        }
      }

      public class MemoryMappedDevicePath : DevicePath {
        public ulong endingAddress;
        public uint memoryType;
        public ulong startingAddress;

        public override string ToString() {
          return $"{base.ToString()} MemoryMapped (memoryType=0x{memoryType:X2}, start=0x{startingAddress:X}, end=0x{endingAddress:X})";
        }
      }

      public class HardwareVendorDevicePath : DevicePath {
        public Guid guid;

        public override string ToString() {
          return $"{base.ToString()} HardwareVendor ({guid})";
        }
      }

      public class AcpiHidDevicePath : DevicePath {
        public uint hid;
        public uint uid;

        public override string ToString() {
          return $"{base.ToString()} ACPI (hid=0x{hid:X8}, uid=0x{uid:X8})";
        }
      }

      public class AtapiDevicePath : DevicePath {
        public ushort lun;
        public byte primarySecondary;
        public byte slaveMaster;

        public override string ToString() {
          return $"{base.ToString()} ATAPI (primarySecondary=0x{primarySecondary:X2}, slaveMaster=0x{slaveMaster:X2}, lun=0x{lun:X2})";
        }
      }

      public class ScsiDevicePath : DevicePath {
        public ushort lun;
        public ushort pun;

        public override string ToString() {
          return $"{base.ToString()} SCSI (pun=0x{pun:X2}, lun=0x{lun:X2})";
        }
      }

      public class MacAddressDevicePath : DevicePath {
        public byte ifType;
        /// <summary>
        /// Sized to the full 32-byte address field, which get fills in a single copy.
        /// </summary>
        public byte[] macAddress = new byte[32];

        public override string ToString() {
          return $"{base.ToString()} MacAddress (ifType=0x{ifType:X2})";
        }
      }

      public class IPv4DevicePath : DevicePath {
        public uint gatewayIpAddress;

        public uint localIpAddress;
        public ushort localPort;

        public ushort protocol;

        public uint remoteIpAddress;
        public ushort remotePort;
        public uint subnetMask;

        public bool staticIpAddress;

        public override string ToString() {
          // Addresses go through wCommon.ipUIntToIpAddress, while ports and protocol print in
          // decimal.
          return $"{base.ToString()} IPv4 (local={wCommon.ipUIntToIpAddress(localIpAddress)}:{localPort}, remote={wCommon.ipUIntToIpAddress(remoteIpAddress)}:{remotePort}, proto={protocol})";
        }
      }

      public class SataDevicePath : DevicePath {
        public ushort hbaPortNumber;
        public ushort lun;
        public ushort portMultiplierPortNumber;

        public override string ToString() {
          return $"{base.ToString()} SATA (hbaPort=0x{hbaPortNumber:X2}, portMultiplier=0x{portMultiplierPortNumber:X2} lun=0x{lun:X2})";
        }
      }

      public class HardDriveDevicePath : DevicePath {
        public uint partitionNumber;
        /// <summary>
        /// Holds the 16 signature bytes copied by get; ToString does not print them.
        /// </summary>
        public byte[] partitionSignature = new byte[16];
        public byte partitionSignatureType;
        public ulong partitionSize;

        public ulong partitionStart;
        public byte partitionType;

        public override string ToString() {
          return $"{base.ToString()} HardDrive (num=0x{partitionNumber:X2}, start=0x{partitionStart:X2}, size=0x{partitionSize:X2})";
        }
      }

      public class FilePathDevicePath : DevicePath {
        public string filePath;

        public override string ToString() {
          return base.ToString() + " File (" + filePath + ")";
        }
      }

      public class PiwgFileDevicePath : DevicePath {
        public Guid fvFileName;

        public override string ToString() {
          return $"{base.ToString()} PigwFile ({fvFileName})";
        }
      }

      public class BiosBootSpecificationDevicePath : DevicePath {
        public string description;

        public ushort deviceType;
        public ushort statusFlag;

        public override string ToString() {
          return base.ToString() + " BiosBootSpecification";
        }
      }

      /// <summary>
      /// Marks the terminating node; reading one ends path parsing in get.
      /// </summary>
      public class EndOfHardwareDevicePath : DevicePath {
        public override string ToString() {
          return base.ToString() + " EndOfHardware";
        }
      }
    }
  }
}
