/*
 * Prepares a local, non-system disk so the machine can boot from a differencing VHD, then fills it
 * with VHD files received from a peer or the server. The static start, stop and getDiskFiles
 * methods manage a single background instance held in vhdDiskCreateThread. They compare its disk
 * list and firmware type with App.diskFiles and the requested type. The instance's run method
 * works in a fixed order: pick the target disk, detach stale VHDs, initialize or reuse the
 * partition layout, and fetch the missing VHDs through VhdFileDownloadThread. It then creates and
 * attaches a child VHD, runs bcdboot and bcdedit against the system volume, and writes marker and
 * settings files. Progress is published through the message field, and isStopPending is checked
 * between steps so a stop can end the run early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using wLibrary;

namespace EvriVex
{
    public class VhdDiskCreateThread : wThread
    {
        /// <summary>
        /// Ordered list of peers, read in the transfer loop and assigned outside this class. The
        /// entry just before the one whose isMe is set becomes this machine's download source.
        /// </summary>
        public static List<ObvaZa.Client> clients = null;

        /// <summary>
        /// The one current worker. start replaces it, stop clears it, and getDiskFiles reads it;
        /// both start and getDiskFiles copy it into a local before testing it.
        /// </summary>
        public static VhdDiskCreateThread vhdDiskCreateThread;

        /// <summary>
        /// Does nothing when there is no disk list or when App.isSsdBoot is not false. A running
        /// instance is stopped when its disk keys differ from App.diskFiles, compared in order, or
        /// when the transfer type differs. An identical running instance is left alone. Otherwise a
        /// new instance is stored even if validation then fails; in that case it is never started
        /// and only carries the error message.
        /// </summary>
        public static void start(ObvaZa.SsdVhdTransferType ssdVhdTransferType)
        {
            if (App.diskFiles == null || App.isSsdBoot != false)
            {
                return;
            }

            var instance = vhdDiskCreateThread;
            if (instance != null)
            {
                if (
                    !instance.diskFiles.Select(i => i.key).SequenceEqual(App.diskFiles.Select(i => i.key)) ||
                    instance.ssdVhdTransferType != ssdVhdTransferType
                )
                {
                    instance.stop(true);
                }
            }

            if (vhdDiskCreateThread?.isRunning() == true)
            {
                return;
            }

            vhdDiskCreateThread = new VhdDiskCreateThread { diskFiles = App.diskFiles, ssdVhdTransferType = ssdVhdTransferType };

            // An empty list, or any entry whose file info does not exist, is rejected before the
            // thread starts.
            if (vhdDiskCreateThread.diskFiles.Length == 0 ||
                vhdDiskCreateThread.diskFiles.Any(i => !i.fileInfoExists)
            )
            {
                wLogger.log(vhdDiskCreateThread.message = "VHD 파일 목록 정보가 옳바르지 않음!");
                return;
            }

            vhdDiskCreateThread.start("_VhdDiskCreateThread", true);
        }

        /// <summary>
        /// Blocks until the worker stops, because the true argument is also passed by start when it
        /// replaces an instance, then drops the reference so the next start builds a fresh one.
        /// </summary>
        public static void stop()
        {
            vhdDiskCreateThread?.stop(true);
            vhdDiskCreateThread = null;
        }

        /// <summary>
        /// Returns null while a worker exists but has not yet finished deleting stale VHDs, which
        /// happens at isDeleted in run. After that it returns the worker's own list. With no worker
        /// it returns App.diskFiles.
        /// </summary>
        public static ObvaZa.Disk[] getDiskFiles()
        {
            var instance = vhdDiskCreateThread;
            if (instance != null)
            {
                if (!instance.isDeleted)
                {
                    return null;
                }

                return instance.diskFiles;
            }

            return App.diskFiles;
        }

        /// <summary>
        /// Filled by DiskLib.getDisk or DiskLib.initializeDisk in run. It holds the firmware type
        /// and the drive letters and device names for the system, physical-VHD and virtual-VHD
        /// volumes.
        /// </summary>
        public DiskLib.Context context;

        /// <summary>
        /// Latest status or error text; nearly every step overwrites it, so it always reflects the
        /// most recent step reached.
        /// </summary>
        public string message;

        public wDiskInfo.PhysicalDrive physicalDrive;

        public ObvaZa.Disk[] diskFiles;

        /// <summary>
        /// Set once the stale VHDs on the target volume have been removed; getDiskFiles uses it as
        /// its gate.
        /// </summary>
        public bool isDeleted;

        public ObvaZa.SsdVhdTransferType ssdVhdTransferType;

        public VhdFileDownloadThread vhdFileDownloadThread;

        /// <summary>
        /// Shared by all instances because it is static: run feeds it zero on each transfer poll
        /// and resets it when the download ends.
        /// </summary>
        public static wSpeed speed = new wSpeed(2, 100);

        /// <summary>
        /// Every path through the method returns false, whether it ends with an error, a stop or
        /// completion; callers have to read message to tell them apart. Any exception escapes to
        /// the outer catch, which sets a failure message; context may still be null there, which
        /// leaves the brackets empty.
        /// </summary>
        protected override bool run()
        {
            try
            {
                // DiskLib.logger is a static hook, so each run replaces it for all DiskLib calls.
                // Whitespace-only lines are dropped.
                DiskLib.logger = (str) =>
                {
                    str = str.Trim();
                    if (str.Length > 0)
                    {
                        wLogger.log(str);
                    }
                };

                // Only the two firmware types handled by the switches below are accepted.
                if (ssdVhdTransferType != ObvaZa.SsdVhdTransferType.Bios && ssdVhdTransferType != ObvaZa.SsdVhdTransferType.Uefi)
                {
                    DiskLib.logger(message = "잘못된 펌웨어 타입!");
                    return false;
                }

                message = "디스크 정보를 가져오는 중...";

                // The full drive and partition list is logged before anything is changed, so later
                // failures can be matched against the starting layout.
                var physicalDrives = wDiskInfo.getPhysicalDrives();

                var stringBuilder = new System.Text.StringBuilder();
                foreach (var physicalDrive in physicalDrives)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append("\r\n");
                    }
                    stringBuilder.Append(physicalDrive);
                    foreach (var partition in physicalDrive.partitions)
                    {
                        stringBuilder.Append("\r\n\t");
                        stringBuilder.Append(partition);
                    }
                }
                wLogger.log($@"================ 디스크 정보 ================
{stringBuilder}");

                // The disk holding C: is found through any partition whose logical drive is C:;
                // without it the system disk cannot be excluded, so the run stops.
                var cPhysicalDrive = physicalDrives.Find(i => i.partitions.Find(j => j.logicalDrive?.deviceId == "C:") != null);
                if (cPhysicalDrive == null)
                {
                    DiskLib.logger(message = "C 드라이브가 포함된 디스크를 찾을 수 없음!");
                    return false;
                }
                wLogger.log($"C: drive is in the disk '{cPhysicalDrive.model}' ({cPhysicalDrive.sizeStr}) {cPhysicalDrive.deviceId}");

                DiskLib.logger(message = "대상 디스크 찾는 중...");

                // The disk holding C: is never a target, and neither are iSCSI, SYRAVAN or Microsoft
                // (virtual) disks. A drive whose model is null is also excluded, because null ==
                // false is false.
                var targetPhysicalDrives = physicalDrives.Where(i =>
                    i != cPhysicalDrive &&
                    i.model?.Contains("iSCSI") == false && i.model?.Contains("SYRAVAN") == false && i.model?.Contains("Microsoft") == false
                ).ToList();

                if (targetPhysicalDrives.Count < 1)
                {
                    DiskLib.logger(message = $"대상 디스크 찾기 실패({targetPhysicalDrives.Count})!");
                    return false;
                }
                // SSDs sort before other disks, and ties are broken by deviceId. For example, an
                // HDD at PHYSICALDRIVE1 and SSDs at PHYSICALDRIVE3 and PHYSICALDRIVE2 order as
                // PHYSICALDRIVE2, PHYSICALDRIVE3, PHYSICALDRIVE1, so PHYSICALDRIVE2 is chosen.
                targetPhysicalDrives.Sort((x, y) => x.isSsd == y.isSsd ? x.deviceId.CompareTo(y.deviceId) : (x.isSsd ? -1 : 1));

                physicalDrive = targetPhysicalDrives[0];
                wLogger.log($"대상 디스크 '{physicalDrive.model}' ({physicalDrive.sizeStr}) {physicalDrive.deviceId}");

                message = "가상 디스크 마운트 해제 중...";
                DiskLib.logger("================ 가상 디스크 마운트 해제 ================");

                // VHDs still attached from the target disk's own volumes must be detached before
                // the disk can be checked or repartitioned.
                var virtualDiskFileNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var partition in physicalDrive.partitions)
                {
                    var deviceId = partition.logicalDrive?.deviceId;
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        foreach (var virtualDiskFileName in wDirFileEnumerator.get(deviceId + @"\", "*.vhd", false).Select(i => i.cFileName))
                        {
                            virtualDiskFileNames.Add(virtualDiskFileName);
                        }
                        // A failed detach is only logged; the run goes on, and a pending stop is
                        // checked after each partition.
                        var ex = DiskLib.detachDisk(virtualDiskFileNames.Select(i => deviceId + "\\" + i).ToArray(), () => isStopPending());
                        if (ex != null)
                        {
                            DiskLib.logger(message = $"가상 디스크 마운트 해제 실패! (0x{ex.HResult:X8}) {ex.GetType()} {ex.Message}");
                        }
                        if (isStopPending())
                        {
                            return false;
                        }
                    }
                }

                // The MBR disk signature is how a disk this class has already prepared is
                // recognised; setDiskMbrDiskSignature writes it after a successful initialization, so any
                // other value forces a full repartition.
                var ex1 = DiskLib.getDiskMbrDiskSignature(physicalDrive.index, out var diskSignature);
                if (ex1 != null)
                {
                    DiskLib.logger(message = $"디스크 시그시쳐 확인 실패! (0x{ex1.HResult:X8}) {ex1.GetType()} {ex1.Message}");
                    return false;
                }

                bool initializeDisk;
                // The signature matches only on a disk this class has already prepared. Its layout
                // is then reused unless the firmware type recorded in the context differs from the
                // requested one.
                if (diskSignature == 0x524D534Eu)
                {
                    DiskLib.logger(message = "디스크 정보를 가져오는 중...");
                    ex1 = DiskLib.getDisk(out context, physicalDrive.index, () => isStopPending());
                    initializeDisk = context.firmwareType != ssdVhdTransferType.ToString().ToUpperInvariant();
                }
                else
                {
                    initializeDisk = true;
                }
                if (isStopPending())
                {
                    return false;
                }

                if (initializeDisk)
                {
                    // Runs before repartitioning. The drive letters that initializeDisk assigns
                    // are read back later from the context.
                    DiskLib.removeMountedDevices();

                    var isUefi = ssdVhdTransferType == ObvaZa.SsdVhdTransferType.Uefi;

                    DiskLib.logger(message = $"[{ssdVhdTransferType.ToString().ToUpperInvariant()}] 디스크 초기화 중...");
                    ex1 = DiskLib.initializeDisk(out context, physicalDrive.index, ssdVhdTransferType == ObvaZa.SsdVhdTransferType.Bios ? "BIOS" : "UEFI", isStopPending);
                    if (ex1 != null)
                    {
                        DiskLib.logger(message = $"[{context.firmwareType}] 디스크 초기화 실패! (0x{ex1.HResult:X8}) {ex1.GetType()} {ex1.Message}");
                        return false;
                    }
                    // The signature is written right after initialization. If run fails after this
                    // point, the next run sees the signature and takes the reuse path.
                    var exSignature = DiskLib.setDiskMbrDiskSignature(out var signatureChanged, physicalDrive.index, 0x524D534Eu);
                    if (exSignature != null)
                    {
                        DiskLib.logger(message = $"[{context.firmwareType}] 디스크 시그시쳐 변경 실패! (0x{exSignature.HResult:X8}) {exSignature.GetType()} {exSignature.Message}");
                        return false;
                    }

                    // A UEFI layout, or a signature that actually changed, needs the disk
                    // properties refreshed before the drive list is read again below.
                    if (isUefi || signatureChanged)
                    {
                        DiskLib.diskUpdateProperties(physicalDrive.index);
                    }
                }
                if (isStopPending())
                {
                    return false;
                }

                DiskLib.logger("================ 드라이브별 디바이스 이름 확인 ================");
                // The drives are enumerated again because partitions and letters may have changed.
                // Each letter in the context is matched to its volume device name; the ?. chain
                // yields null for partitions without a logical drive.
                physicalDrives = wDiskInfo.getPhysicalDrives();
                foreach (var diskDrive in physicalDrives)
                {
                    foreach (var partition in diskDrive.partitions)
                    {
                        var logicalDriveDeviceId = partition.logicalDrive?.deviceId.ToUpperInvariant();

                        if (logicalDriveDeviceId == context.driveLetterForSystem)
                        {
                            context.deviceNameForSystem = partition.volume?.deviceName;
                        }

                        if (logicalDriveDeviceId == context.driveLetterForVhdPhy)
                        {
                            context.deviceNameForVhdPhy = partition.volume?.deviceName;
                        }

                        if (logicalDriveDeviceId == context.driveLetterForVhdVir)
                        {
                            context.deviceNameForVhdVir = partition.volume?.deviceName;
                        }
                    }
                }
                // A device name for the system and physical-VHD letters is required, while the
                // virtual-VHD letter may still lack one. That letter is only resolved after the
                // child VHD is attached.
                if (context.deviceNameForSystem == null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] {context.driveLetterForSystem} 에 해당하는 디바이스 이름을 찾을 수 없음!");
                    return false;
                }
                if (context.deviceNameForVhdPhy == null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] {context.driveLetterForVhdPhy} 에 해당하는 디바이스 이름을 찾을 수 없음!");
                    return false;
                }
                DiskLib.logger($"{context.driveLetterForSystem} -> {context.deviceNameForSystem}");
                DiskLib.logger($"{context.driveLetterForVhdPhy} -> {context.deviceNameForVhdPhy}");
                DiskLib.logger($"{context.driveLetterForVhdVir} -> {context.deviceNameForVhdVir}");
                if (isStopPending())
                {
                    return false;
                }

                if (App.changeBootOrderState > 0)
                {
                    App.reorderBootMenu(null);
                }

                // A reused layout keeps its old boot files, so only the system volume is
                // reformatted: NTFS for BIOS and FAT32 for UEFI. A freshly initialized disk skips
                // this step.
                if (!initializeDisk)
                {
                    message = $"[{context.firmwareType}] 시스템 볼륨 포맷 중...";
                    DiskLib.logger("================ 시스템 볼륨 포맷 ================");
                    switch (context.firmwareType)
                    {
                        case "BIOS":
                            DiskLib.format(context.driveLetterForSystem[0], "SYSTEM-BIOS", "ntfs");
                            break;

                        case "UEFI":
                            DiskLib.format(context.driveLetterForSystem[0], "SYSTEM-UEFI", "fat32");
                            break;
                    }
                }

                // A VHD already on the volume counts as downloaded when its last-write ticks and
                // length both equal the expected values. A file with the right size but a
                // different timestamp is fetched again.
                foreach (var i in diskFiles)
                {
                    var wFileInfo = new wFileInfo(context.driveLetterForVhdPhy + @"\" + System.IO.Path.GetFileName(i.filePath));
                    if (wFileInfo.existsAndIsFile)
                    {
                        if (wFileInfo.lastWriteTimeUtc.Ticks == i.fileInfoLastWriteTimeUtc && wFileInfo.length == i.fileInfoSize)
                        {
                            i.downloadedSize = i.fileInfoSize;
                            i.isDownloaded = true;
                        }
                    }
                }

                // Every root-level *.vhd that is not a completed download is deleted, including
                // child VHDs left by earlier runs. For example, if base.vhd is up to date and
                // base-R1A2B.vhd is also present, only base-R1A2B.vhd is removed. Each delete
                // failure is ignored on its own so the rest still go.
                var files = wDirFileEnumerator.get(context.driveLetterForVhdPhy + @"\", "*.vhd", false).Select(i => i.cFileName);
                var removeFiles = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var i in files)
                {
                    removeFiles.Add(i);
                }
                foreach (var i in diskFiles)
                {
                    if (i.isDownloaded)
                    {
                        removeFiles.Remove(System.IO.Path.GetFileName(i.filePath));
                    }
                }
                if (removeFiles.Count > 0)
                {
                    message = $"[{context.firmwareType}] VHD 삭제 중...";
                    DiskLib.logger("================ VHD 파일 삭제 ================");
                    foreach (var i in removeFiles)
                    {
                        try
                        {
                            var filePath = context.driveLetterForVhdPhy + @"\" + i;
                            DiskLib.logger(filePath);
                            System.IO.File.Delete(filePath);
                        }
                        catch { }
                    }
                }
                isDeleted = true;

                DiskLib.logger("================ VHD 전송 ================");
                // The third argument lets the downloader close a WMSC connection by id through the
                // shared client.
                vhdFileDownloadThread = new VhdFileDownloadThread(context.driveLetterForVhdPhy + @"\", diskFiles, (wmscId) => App.wmscClient.close(wmscId));
                while (true)
                {
                    // The source is picked again every 100 ms. If this machine is at index k > 0
                    // in clients, it fetches from clients[k-1]. At index 0, or at -1 when not
                    // listed, it fetches from the server. When clients is null the source id stays
                    // null.
                    wWmscId frontSocketId = null;
                    string frontSocketIdStr = null;
                    int? index = clients?.FindIndex(i => i.isMe);
                    if (index != null)
                    {
                        if (index > 0)
                        {
                            var client = clients[index.Value - 1];
                            frontSocketId = client.socketId;
                            frontSocketIdStr = $"{client.number}번으";
                        }
                        else
                        {
                            frontSocketId = App.wmscClient.getServerSocketId();
                            frontSocketIdStr = "서버";
                        }
                    }
                    message = $"[{context.firmwareType}]{(frontSocketIdStr == null ? "" : $" {frontSocketIdStr}로부터")} VHD 전송 중...";

                    VhdFileDownloadThread.WmscSendPayload wmscSendPayload = null;
                    // For an unknown socket type the send delegate stays null. sendRequestVhds then
                    // sends nothing, and the loop simply polls again after 100 ms.
                    switch (wWmscCommon.wmscIdToSocketType(frontSocketId))
                    {
                        case wWmscSocketType.Server:
                            wmscSendPayload = (byte[] payload) => App.wmscClient.sendPayloadToServer(frontSocketId, payload);
                            break;

                        case wWmscSocketType.Client:
                            wmscSendPayload = (byte[] payload) => App.wmscClient.sendPayloadToClient(frontSocketId, payload, true);
                            break;
                    }

                    // sendRequestVhds is called every round because the source can change as the
                    // client list changes.
                    vhdFileDownloadThread.sendRequestVhds(frontSocketId, wmscSendPayload);

                    // This loop is the only exit on success: it ends once every entry has
                    // isDownloaded set; on a stop, the download thread is disposed first.
                    if (diskFiles.All(i => i.isDownloaded))
                    {
                        break;
                    }

                    if (isStopPending())
                    {
                        vhdFileDownloadThread.Dispose();
                        return false;
                    }
                    speed.update(0);
                    waitEvent(true, 100);
                }
                speed.reset();
                vhdFileDownloadThread.Dispose();
                vhdFileDownloadThread = null;

                // Each delivered VHD is marked hidden and system; a failure on one file does not
                // stop the others.
                foreach (var i in diskFiles)
                {
                    try
                    {
                        var wFileInfo = new wFileInfo(System.IO.Path.Combine(context.driveLetterForVhdPhy + @"\", System.IO.Path.GetFileName(i.filePath)));
                        wFileInfo.fileAttributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
                    }
                    catch { }
                }

                message = $"[{context.firmwareType}] 가상 디스크 마운트 중...";
                DiskLib.logger("================ 가상 디스크 마운트 ================");
                // ToDictionary compares case-insensitively and throws if two entries share a
                // file name.
                var filePaths = diskFiles.ToDictionary(i => context.driveLetterForVhdPhy + @"\" + System.IO.Path.GetFileName(i.filePath), StringComparer.OrdinalIgnoreCase).Keys.ToArray();
                // The parsed VHDs must form one chain. Every file must parse and be counted, and
                // every entry after the first must have a parent. The last entry is then used as
                // the base for the new child.
                var vhds = wParentChildrenStatic.calc(wVhd.parse(filePaths).Where(i => i != null), true);
                if (vhds.Count != filePaths.Length)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] 가상 디스크 읽기 실패(0)!");
                    return false;
                }
                for (var i = 1; i < vhds.Count; i++)
                {
                    if (vhds[i].getParent() == null)
                    {
                        DiskLib.logger(message = $"[{context.firmwareType}] 가상 디스크 읽기 실패({i})!");
                        return false;
                    }
                }
                var vhd = vhds[vhds.Count - 1];

                var random = new Random();
                // The child takes the base name plus -R and four random hex digits. For example,
                // base.vhd with a draw of 6699 becomes base-R1A2B.vhd. Each boot entry therefore
                // points at a new differencing file, and the old ones are removed by the cleanup
                // above on the next run.
                var childVhdFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(vhd.fileName), $"{System.IO.Path.GetFileNameWithoutExtension(vhd.fileName)}-R{random.Next(0, 0x10000):X4}.vhd");
                if (wVhd.createChild(vhd.fileName, childVhdFilePath) == null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] 가상 디스크 생성 실패! ({childVhdFilePath})");
                    return false;
                }
                try
                {
                    var wFileInfo = new wFileInfo(childVhdFilePath);
                    wFileInfo.fileAttributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
                }
                catch { }

                // From here on, every early return detaches the child first, so the child is never
                // left attached.
                var ex2 = DiskLib.attachDisk(childVhdFilePath, false, () => isStopPending());
                if (ex2 != null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] 가상 디스크 마운트 실패! ({childVhdFilePath}) (0x{ex2.HResult:X8}) {ex2.GetType()} {ex2.Message}");
                    return false;
                }
                if (isStopPending())
                {
                    DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                    return false;
                }

                physicalDrives = wDiskInfo.getPhysicalDrives();

                var virtualDisks = VhdDiskLib.getVirtualDisks();
                // The virtual disk's path is rewritten from the \\?\ prefix to the \\.\ prefix so
                // it can be compared with deviceId. Only the first virtual disk reported is used;
                // with none, null is passed to findDriveLetterForVhdVir.
                var virtualPhysicalDrive = virtualDisks.Count > 0 ? physicalDrives.Find(i => i.deviceId.Equals(virtualDisks[0].physicalDiskPath.Replace(@"\\?\", @"\\.\"), StringComparison.OrdinalIgnoreCase)) : null;

                if (!DiskLib.findDriveLetterForVhdVir(context, virtualPhysicalDrive))
                {
                    DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                    return false;
                }
                if (isStopPending())
                {
                    DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                    return false;
                }

                message = $"[{context.firmwareType}] BCDBOOT 적용 중...";

                DiskLib.logger("================ BCDBOOT ================");

                var bcdbootPath = System.IO.Path.Combine(Environment.SystemDirectory, "bcdboot.exe");
                // bcdboot copies boot files from the attached child's Windows folder to the system
                // volume. Only a first failure with this specific HResult is retried, once, with
                // bcdboot taken from the Windows sysnative alias. Any other failure, or a second
                // failure, detaches the child and ends the run.
                for (var i = 1; ; i++)
                {
                    ex2 = DiskLib.bcdboot(bcdbootPath, context.driveLetterForVhdVir + @"\Windows", context.driveLetterForSystem[0], context.firmwareType, "en-us", () => isStopPending());
                    if (ex2 == null)
                    {
                        break;
                    }
                    if (ex2 != null)
                    {
                        if (ex2.HResult == -2147467259 && i == 1)
                        {
                            bcdbootPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"sysnative\bcdboot.exe");
                        }
                        else
                        {
                            DiskLib.logger(message = $"[{context.firmwareType}] BCDBOOT 적용 실패! (0x{ex2.HResult:X8}) {ex2.GetType()} {ex2.Message}");
                            DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                            return false;
                        }
                    }
                }
                if (isStopPending())
                {
                    DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                    return false;
                }

                message = $"[{context.firmwareType}] 가상 디스크 마운트 해제 중...";
                DiskLib.logger("================ 가상 디스크 마운트 해제 ================");
                // The virtual drive letter is removed before detaching, so the letter is not kept
                // for a disk that is gone.
                DiskLib.removeVolumes(new char[] { context.driveLetterForVhdVir[0] }, () => isStopPending());
                ex2 = DiskLib.detachDisk(childVhdFilePath, () => isStopPending());
                if (ex2 != null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] 가상 디스크 마운트 해제 실패! (0x{ex2.HResult:X8}) {ex2.GetType()} {ex2.Message}");
                    return false;
                }
                if (isStopPending())
                {
                    return false;
                }

                message = $"[{context.firmwareType}] BCDEDIT 적용 중...";

                DiskLib.logger("================ BCDEDIT ================");

                string storeFilePath = null;
                // The BCD store sits under Boot for BIOS and under EFI\Microsoft\Boot for UEFI. It
                // must already exist, which means bcdboot has written it.
                switch (context.firmwareType)
                {
                    case "BIOS":
                        storeFilePath = context.driveLetterForSystem + @"\Boot\BCD";
                        break;

                    case "UEFI":
                        storeFilePath = context.driveLetterForSystem + @"\EFI\Microsoft\Boot\BCD";
                        break;
                }

                DiskLib.logger($"Store 파일 위치 {storeFilePath}");

                if (!new wFileInfo(storeFilePath).existsAndIsFile)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] {storeFilePath} 파일을 찾을 수 없음!");
                    return false;
                }

                // The boot menu is shown with a zero timeout. The default entry, the one bcdboot
                // created, gets boot status policy 1 and the base VHD's file name as its
                // description.
                wBcdEdit.setDisplayBootMenu(true, storeFilePath);
                wBcdEdit.setTimeout(0, storeFilePath);

                var storeGuid = wBcdEdit.getDefaultId(storeFilePath);
                if (storeGuid == null)
                {
                    DiskLib.logger(message = $"[{context.firmwareType}] BCDEDIT 적용 실패!");
                    return false;
                }
                var storeGuids = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                storeGuids.Add(System.IO.Path.GetFileName(childVhdFilePath), storeGuid);

                var description = System.IO.Path.GetFileNameWithoutExtension(vhd.fileName);
                wBcdEdit.setBootStatusPolicy(storeGuid, 1, storeFilePath);
                wBcdEdit.setDescription(storeGuid, description, storeFilePath);

                DiskLib.logger($"Store {storeGuid} [{description}] {childVhdFilePath}");

                if (isStopPending())
                {
                    return false;
                }

                if (App.changeBootOrderState > 0)
                {
                    App.reorderBootMenu(null);
                }

                // The marker file records the firmware type. Each step is wrapped on its own so
                // that a failure does not skip the rest: clearing attributes allows deletion, the
                // rewrite follows, and the file is hidden again.
                var diskFilePath = context.driveLetterForVhdPhy + @"\_ObvaZaDisk";
                try
                {
                    var wFileInfo = new wFileInfo(diskFilePath);
                    wFileInfo.fileAttributes = System.IO.FileAttributes.Normal;
                }
                catch { }
                try
                {
                    System.IO.File.Delete(diskFilePath);
                }
                catch { }
                try
                {
                    System.IO.File.WriteAllText(diskFilePath, context.firmwareType);
                }
                catch { }
                try
                {
                    var wFileInfo = new wFileInfo(diskFilePath);
                    wFileInfo.fileAttributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
                }
                catch { }

                var settingFilePath = context.driveLetterForVhdPhy + @"\_EvriVex.json";
                try
                {
                    var wFileInfo = new wFileInfo(settingFilePath);
                    wFileInfo.fileAttributes = System.IO.FileAttributes.Normal;
                }
                catch { }
                try
                {
                    System.IO.File.Delete(settingFilePath);
                }
                catch { }
                try
                {
                    // Only IPv4 interfaces that are up, have a 6-byte MAC and have at least one
                    // unicast address and one gateway are saved. Only the first address and first
                    // gateway of each are written.
                    var networkInterfaceEntries = wNetworkInterface.get(false, System.Net.Sockets.AddressFamily.InterNetwork, false).Where(j =>
                        j.networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        j.physicalAddress?.GetAddressBytes()?.Length == 6 && j.unicastIps.Count > 0 && j.gatewayIps.Count > 0
                    ).ToArray();
                    wJson.serializeJsonToFile<Setting>(new Setting
                    {
                        hostName = App.hostName,
                        networks = networkInterfaceEntries.Select
                        (i => new Setting.Network
                        {
                            mac = i.physicalAddressStr,
                            addressIp = i.unicastIps[0].Address.ToString(),
                            netmaskIp = i.unicastIps[0].IPv4Mask.ToString(),
                            gatewayIp = i.gatewayIps[0].Address.ToString(),
                            dnsIps = i.nameServers.Select(j => j.ToString()).ToList()
                        }).ToList()
                    }, true, settingFilePath);
                }
                catch { }
                try
                {
                    var wFileInfo = new wFileInfo(settingFilePath);
                    wFileInfo.fileAttributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
                }
                catch { }

                message = $"[{context.firmwareType}] 시스템 볼륨 활성화 중...";
                DiskLib.logger("================ 시스템 볼륨 활성화 ================");
                // Only a BIOS layout needs its system partition marked active; UEFI boots from the
                // FAT32 volume without that flag.
                if (context.firmwareType == "BIOS")
                {
                    DiskLib.activeVolume(context.driveLetterForSystem[0], true);
                }

                DiskLib.logger(message = $"[{context.firmwareType}] VHD 해시값 확인 중...");
                // The hash is cleared first so the wait below cannot pass on a stale value. The
                // RefreshDiskFilesHash timeout is reset each second so the hash is recomputed.
                App.diskFilesHash = null;
                // This blocks until another component sets the hash or a stop is requested.
                while (App.diskFilesHash == null && !isStopPending())
                {
                    ObvaZa.Common.resetTimeout("RefreshDiskFilesHash");
                    waitEvent(true, 1000);
                }
                if (isStopPending())
                {
                    return false;
                }

                message = $"[{context.firmwareType}] 드라이브 마운트 해제 중...";
                DiskLib.logger("================ 드라이브 마운트 해제 ================");
                // The system volume's letter and the MountedDevices entries for the system and
                // virtual-VHD letters are removed, so the booted VHD does not inherit them. Any
                // failure here is ignored and the run still reports completion.
                try
                {
                    DiskLib.removeVolumes(new char[] { context.driveLetterForSystem[0] }, () => isStopPending());
                    using (var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices", true))
                    {
                        subKey?.DeleteValue($@"\DosDevices\{context.driveLetterForSystem[0]}:", false);
                        subKey?.DeleteValue($@"\DosDevices\{context.driveLetterForVhdVir[0]}:", false);
                    }
                    DiskLib.removeMountedDevices();
                }
                catch { }
                DiskLib.logger(message = $"[{context.firmwareType}] 완료");
            }
            catch (Exception ex)
            {
                message = $"[{context?.firmwareType}] VHD 파일 전송 실패!";
                wLogger.log(ex, message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Keeps the final message visible for three seconds before the transfer window is hidden.
        /// </summary>
        protected override void end()
        {
            System.Threading.Thread.Sleep(3000);
            TransferWindow.hide();
        }
    }
}
