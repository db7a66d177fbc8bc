using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObvaZa;
using wLibrary;

namespace EvriVex
{
    /// <summary>
    /// Downloads the VHDs of diskFiles into a folder from the peer in front of this client (the
    /// client before it, or the server), over the link's payloads: a VhdFileContentRequest names a
    /// file, an offset and a length (one window), and the peer answers with VhdFileContentResponse
    /// chunks (see answer). Files come one after another in the order of diskFiles; each window
    /// asks for the next as soon as it has arrived, and a window that stalls is asked for again.
    /// A finished file gets the server's last-write time and its Disk is marked downloaded.
    /// </summary>
    public class VhdFileDownloadThread : IDisposable
    {
        public delegate void WmscSendPayload(byte[] payload);

        public const int windowSize = 16 << 20;
        public const int chunkSize = 256 << 10;
        public const int timeoutMs = 2000;

        private readonly string directory;
        private readonly Disk[] diskFiles;
        private readonly Action<wWmscId> closeSocket;
        private readonly wWmscClient wmscClient;
        private readonly object sync = new object();

        private wWmscId frontSocketId;
        private WmscSendPayload send;
        private Disk requestedDisk;
        private long requestedEnd;
        private long lastTimeMs;
        private Disk fileDisk;
        private FileStream fileStream;
        private bool isDisposed;

        /// <summary>
        /// What arrives is taken from App.wmscClient's received messages (the client program may
        /// also hand them to onReceived; a repeated chunk is ignored).
        /// </summary>
        public VhdFileDownloadThread(string directory, Disk[] diskFiles, Action<wWmscId> closeSocket)
        {
            this.directory = directory;
            this.diskFiles = diskFiles;
            this.closeSocket = closeSocket;
            // A disk may keep the downloadedSize of an earlier run; it goes on from its local file.
            foreach (var disk in diskFiles.Where(i => !i.isDownloaded))
            {
                var path = Path.Combine(directory, fileName(disk));
                disk.downloadedSize = File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            wmscClient = App.wmscClient;
            if (wmscClient != null)
            {
                wmscClient.receivedCallback += onReceived;
            }
        }

        private static long nowMs => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        private static string fileName(Disk disk) => Path.GetFileName(disk.filePath);

        /// <summary>
        /// Called again and again by the caller's loop. A new source starts the current window
        /// over; with a window still arriving from the same source nothing is sent, unless it has
        /// been silent for timeoutMs. Without a source or a way to send, nothing is asked for.
        /// </summary>
        public void sendRequestVhds(wWmscId frontSocketId, WmscSendPayload send)
        {
            lock (sync)
            {
                if (isDisposed)
                {
                    return;
                }
                if (!Equals(frontSocketId, this.frontSocketId))
                {
                    requestedDisk = null;
                }
                this.frontSocketId = frontSocketId;
                this.send = send;
                if (requestedDisk != null && nowMs - lastTimeMs < timeoutMs)
                {
                    return;
                }
                request();
            }
        }

        private void request()
        {
            requestedDisk = null;
            var disk = diskFiles.FirstOrDefault(i => !i.isDownloaded);
            if (disk == null)
            {
                return;
            }
            if (disk.downloadedSize >= disk.fileInfoSize)
            {
                // An empty file needs no data.
                write(disk, new byte[0]);
                complete(disk);
                request();
                return;
            }
            if (frontSocketId == null || send == null)
            {
                return;
            }
            var length = (int)Math.Min(windowSize, disk.fileInfoSize - disk.downloadedSize);
            using (var packet = new wPacket(PacketCommon.signForApp, 1, (byte)PacketCommon.Id.VhdFileContentRequest))
            {
                packet.writeStringUShortLength(fileName(disk));
                packet.writeLong(disk.downloadedSize);
                packet.writeInt(length);
                requestedDisk = disk;
                requestedEnd = disk.downloadedSize + length;
                lastTimeMs = nowMs;
                try
                {
                    send(packet.getBytes());
                }
                catch (Exception ex)
                {
                    // Asked again after timeoutMs.
                    wLogger.log(ex, "Failed to request a VHD file.");
                }
            }
        }

        /// <summary>
        /// Takes a VhdFileContentResponse payload; true when the message was one. A chunk is
        /// written only where the file ends now, so repeated or stale chunks are dropped.
        /// </summary>
        public bool onReceivedPayload(wWmscMessage message)
        {
            if (message?.type != wWmscMessage.MessageType.Payload || message.data == null)
            {
                return false;
            }
            string name;
            long offset;
            byte[] data;
            try
            {
                using (var packet = wPacket.createFromBytes(PacketCommon.signForApp, message.data))
                {
                    if (packet?.id != (byte)PacketCommon.Id.VhdFileContentResponse)
                    {
                        return false;
                    }
                    name = packet.readStringUShortLength();
                    offset = packet.readLong();
                    data = packet.readBytes(packet.readInt());
                }
            }
            catch
            {
                return false;
            }

            lock (sync)
            {
                var disk = diskFiles.FirstOrDefault(i => !i.isDownloaded && string.Equals(fileName(i), name, StringComparison.OrdinalIgnoreCase));
                if (isDisposed || disk == null || offset != disk.downloadedSize || data.Length == 0 || offset + data.Length > disk.fileInfoSize)
                {
                    return true;
                }
                write(disk, data);
                disk.downloadedSize += data.Length;
                lastTimeMs = nowMs;
                VhdDiskCreateThread.speed.update(data.Length);
                if (disk.downloadedSize == disk.fileInfoSize)
                {
                    complete(disk);
                }
                if (requestedDisk == disk && (disk.isDownloaded || disk.downloadedSize >= requestedEnd))
                {
                    request();
                }
            }
            return true;
        }

        private void onReceived(wWmscMessage message)
        {
            try
            {
                onReceivedPayload(message);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "VHD download failed.");
            }
        }

        private void write(Disk disk, byte[] data)
        {
            if (fileDisk != disk)
            {
                fileStream?.Dispose();
                fileStream = new FileStream(Path.Combine(directory, fileName(disk)), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                fileStream.SetLength(disk.downloadedSize);
                fileDisk = disk;
            }
            fileStream.Position = disk.downloadedSize;
            fileStream.Write(data, 0, data.Length);
        }

        private void complete(Disk disk)
        {
            fileStream?.Dispose();
            fileStream = null;
            fileDisk = null;
            var path = Path.Combine(directory, fileName(disk));
            // VhdDiskCreateThread takes a local file for downloaded when its size and last-write
            // time equal the server's.
            File.SetLastWriteTimeUtc(path, new DateTime(disk.fileInfoLastWriteTimeUtc, DateTimeKind.Utc));
            disk.isDownloaded = true;
            DiskLib.logger($"{path} ({disk.fileInfoSize:N0} bytes) is downloaded.");
        }

        /// <summary>
        /// The other end of the download: answers a VhdFileContentRequest payload with the chunks
        /// of the window it asks for, read from the file that getFilePath names for the requested
        /// file name (null: not here, nothing is sent). True when the message was such a request.
        /// </summary>
        public static bool answer(wWmscMessage message, Func<string, string> getFilePath, WmscSendPayload send)
        {
            if (message?.type != wWmscMessage.MessageType.Payload || message.data == null)
            {
                return false;
            }
            string name;
            long offset;
            int length;
            try
            {
                using (var packet = wPacket.createFromBytes(PacketCommon.signForApp, message.data))
                {
                    if (packet?.id != (byte)PacketCommon.Id.VhdFileContentRequest)
                    {
                        return false;
                    }
                    name = packet.readStringUShortLength();
                    offset = packet.readLong();
                    length = packet.readInt();
                }
            }
            catch
            {
                return false;
            }

            try
            {
                var path = getFilePath(name);
                if (path == null || !File.Exists(path))
                {
                    return true;
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = offset;
                    var buffer = new byte[chunkSize];
                    for (var sent = 0; sent < length;)
                    {
                        var count = stream.Read(buffer, 0, Math.Min(chunkSize, length - sent));
                        if (count <= 0)
                        {
                            break;
                        }
                        using (var packet = new wPacket(PacketCommon.signForApp, 1, (byte)PacketCommon.Id.VhdFileContentResponse))
                        {
                            packet.writeStringUShortLength(name);
                            packet.writeLong(offset + sent);
                            packet.writeInt(count);
                            packet.writeBytes(buffer, 0, count);
                            send(packet.getBytes());
                        }
                        sent += count;
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"Failed to send VHD file '{name}'.");
            }
            return true;
        }

        /// <summary>
        /// Stops taking data, closes the file and the link with the peer in front.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
                if (wmscClient != null)
                {
                    wmscClient.receivedCallback -= onReceived;
                }
                fileStream?.Dispose();
                fileStream = null;
                if (frontSocketId != null)
                {
                    closeSocket?.Invoke(frontSocketId);
                }
            }
        }
    }
}
