/*
 * Shares files under a base directory over HTTP, and lets peers find who holds a file over UDP
 * broadcast. start opens an HttpListener with a background accept thread and a
 * SocketBroadcasterServer on the same port, and onAccepted serves each request from disk. The
 * static find sends lists of names, hashes and sizes to findIpAddress, and SocketBroadcasterClient
 * records each peer that answers. The server checks each requested file against a SHA-1 cache that
 * it recomputes after 30 seconds, and answers only for files that match. Both sides build their
 * sign from the port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Web;

namespace wLibrary {
    public class wHttpShare {
        /// <summary>
        /// In the server cache, hash is a SHA-1 digest and time is the timer value when the file
        /// was hashed. In a request, size may be null. In find, peerIpEndPointSet collects the
        /// peers that answer.
        /// </summary>
        public class FileInfo {
            public byte[]             hash;
            public string             name;
            public long?              size;
            public HashSet<IPEndPoint> peerIpEndPointSet;
            public int                time;

            public string hashStr { get { return wCommon.bytesToHexString( hash, 0 ); } }
            public override string ToString() { return string.Format( "{0} ({1} B) {2}", name, size, hashStr ); }
        }

        // Where find asks; the limited broadcast reaches every sharer on the local segments.
        public static IPAddress findIpAddress = IPAddress.Broadcast;

        public static void find( int port, IEnumerable<FileInfo> fileInfos ) {
            // Each file gets a fresh empty set, so results from an earlier call do not count and
            // the receive path has a set to lock.
            foreach( var fileInfo in fileInfos ) fileInfo.peerIpEndPointSet = new HashSet<IPEndPoint>();

            var sign   = Encoding.UTF8.GetBytes( string.Format( "wHttpShare{0}", port ) );
            var sender = new SocketBroadcasterClient {
                fileInfos = fileInfos,
                sign      = sign
            };

            sender.start( 0, 4, 64 * 1024 );

            while( sender.runCount == 0 ) Thread.Sleep( 1 );

            var timerMs  = wCommon.getTimerMs();
            var sendTime = 0;

            for( ; ; ) {
                var now = wCommon.getTimerMs();
                if( now - timerMs >= 500 ) break;

                var detectedAll = true;
                foreach( var fileInfo in fileInfos ) {
                    if( fileInfo.peerIpEndPointSet.Count == 0 ) {
                        detectedAll = false;
                        break;
                    }
                }
                // Stops early once every file has at least one peer; with an empty list this is
                // true on the first pass.
                if( detectedAll ) break;

                // Resends every 200 ms, so within the 500 ms limit a request goes out at about 0,
                // 200 and 400 ms.
                if( sendTime == 0 || now - sendTime >= 200  ) {
                    sendTime = now;

                    wPacket packet = null;
                    var entryCount = 0;

                    foreach( var fileInfo in fileInfos ) {
                        // The 2 and 1 match the version-2 reading and the id 1 that
                        // SocketBroadcasterServer checks for.
                        if( entryCount == 0 ) packet = new wPacket( sign, 2, 1 );
                        entryCount++;

                        // Each entry is a true marker, then the name, hash and nullable size, in
                        // the order the server reads them; a false marker ends the list.
                        packet.writeBool( true );
                        packet.writeStringByteLength( fileInfo.name );
                        packet.writeBytesByteLength( fileInfo.hash );
                        packet.writeLongNullable( fileInfo.size );

                        // Once a packet grows past 1200 bytes it is closed and sent, and the next
                        // entry starts a new one. A long file list therefore spans several
                        // datagrams, each at most one entry over the limit.
                        if( packet.stream.Position > 1200 ) {
                            packet.writeBool( false );
                            sender.sendTo( null, new IPEndPoint( findIpAddress, port ), packet.getBytes() );

                            entryCount = 0;
                        }
                    }

                    if( entryCount > 0 ) {
                        packet.writeBool( false );
                        sender.sendTo( null, new IPEndPoint( findIpAddress, port ), packet.getBytes() );

                        entryCount = 0;
                    }
                }

                Thread.Sleep( 1 );
            }

            sender.stop();
        }

        class SocketBroadcasterClient : wSocketBroadcaster {
            public byte[]                         sign;
            public IEnumerable<FileInfo>          fileInfos;

            protected override void onReceivedFrom( BroadcastSocket broadcastSocket, wSocket.UdpContext udpContext ) {
                // Receives that failed carry an exception and are skipped.
                if( udpContext.exception != null ) return;

                var packet = wPacket.createFromBytes( sign, udpContext.buffer, udpContext.bufferOffset, udpContext.bufferLength );
                if( packet == null ) return;

                if( packet.version >= 2 ) {
                    // A version 2 reply gives a count, then the hash, name and size of each file,
                    // in the order the server writes them.
                    var count = packet.readInt();
                    for( var index = 0; index < count; index++ ) {
                        var hash     = packet.readBytesByteLength();
                        var fileName = packet.readStringByteLength();
                        var size     = packet.readLong();

                        // Names are matched case-insensitively, and the peer's hash and size
                        // overwrite the ones that were sent.
                        var fileInfo = fileInfos.First( i => i.name.Equals( fileName, StringComparison.InvariantCultureIgnoreCase ) );
                        if( fileInfo != null ) {
                            fileInfo.hash = hash;
                            fileInfo.size = size;

                            var peerIpEndPointSet = fileInfo.peerIpEndPointSet;
                            var lockTaken = false;
                            try {
                                // The lock is on the set object itself; a peer that answers twice
                                // is stored once, since the set ignores duplicates.
                                Monitor.Enter( peerIpEndPointSet, ref lockTaken );
                                fileInfo.peerIpEndPointSet.Add( udpContext.remoteIpEndPoint );
                            } finally {
                                if( lockTaken ) Monitor.Exit( peerIpEndPointSet );
                            }
                        }
                    }
                } else {
                    // A version 1 reply holds only the matching names, so the hash and size stay
                    // as they were sent.
                    var fileNames = packet.readStringsByteLength();

                    foreach( var fileName in fileNames ) {
                        var fileInfo = fileInfos.First( i => i.name.Equals( fileName, StringComparison.InvariantCultureIgnoreCase ) );

                        if( fileInfo != null ) {
                            var peerIpEndPointSet = fileInfo.peerIpEndPointSet;
                            var lockTaken = false;
                            try {
                                Monitor.Enter( peerIpEndPointSet, ref lockTaken );
                                fileInfo.peerIpEndPointSet.Add( udpContext.remoteIpEndPoint );
                            } finally {
                                if( lockTaken ) Monitor.Exit( peerIpEndPointSet );
                            }
                        }
                    }
                }
            }
        }


        class SocketBroadcasterServer : wSocketBroadcaster {
            public wHttpShare httpShare;
 
            protected override void onReceivedFrom( BroadcastSocket broadcastSocket, wSocket.UdpContext udpContext ) {
                using( var packet = wPacket.createFromBytes( httpShare.sign, udpContext.buffer, udpContext.bufferOffset, udpContext.bufferLength ) ) {
                    if( packet == null ) return;
                    // Returns when no packet can be made from the bytes, or when the packet is not
                    // a request with id 1.
                    if( packet.id != 1 ) return;

                    var peerFileInfos = new List<FileInfo>();

                    while( packet.readBool() ) {
                        var path = packet.readStringByteLength();
                        string hashStr;

                        byte[] hash;

                        // Version 2 sends the hash as bytes and the size as nullable; version 1
                        // sends a hex string and a plain size.
                        if( packet.version >= 2 ) {
                            hash = packet.readBytesByteLength();
                            hashStr = wCommon.bytesToHexString( hash );
                        } else {
                            hashStr = packet.readStringByteLength();
                            hash = wCommon.hexStringToBytes( hashStr );
                        }

                        var size = packet.version >= 2 ? packet.readULongNullable() : packet.readULong();

                        httpShare.logger?.Invoke( string.Format( "wHttpShare UDP {0} {1} {2} {3}", udpContext.remoteEndPoint, path, hashStr, size ) );

                        var filePath = Path.GetFullPath( Path.Combine( httpShare.baseDirectory, path ) );
                        // A path that resolves outside the base directory, for example through ..
                        // segments, ends the loop; files already checked are still answered.
                        if( !httpShare.isInsideBaseDirectory( filePath ) ) break;

                        var fileInfo = new wFileInfo( filePath );
                        if( !fileInfo.existsAndIsFile ) {
                            // A file that no longer exists is dropped from the cache and left out
                            // of the reply.
                            httpShare.fileInfoMap.TryRemove( filePath, out _ );
                        } else {
                            var valid = false;
                            var timerMs = wCommon.getTimerMs();

                            FileInfo fi;

                            // A cache entry younger than 30 s is trusted. A match needs the
                            // requested size and hash, where given, to equal the cached ones; a
                            // mismatch falls through to hashing the file again.
                            if( httpShare.fileInfoMap.TryGetValue( filePath, out fi ) && timerMs - fi.time < 30 * 1000 ) {
                                valid = ( !size.HasValue || fi.size == (long)size.Value ) && ( hash == null || fi.hash.SequenceEqual( hash ) );
                                if( valid ) {
                                    // Fills in what the request left out, so the reply carries the
                                    // cached size and hash.
                                    size = fi.size == null ? null : (ulong?)fi.size;
                                    hash = fi.hash;
                                }
                            }

                            if( !valid ) try {
                                    // Opened with FileShare.Read, so a file that another process
                                    // holds open for writing fails to open, and the catch skips
                                    // it.
                                    using( var f = File.Open( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
                                        using( var sha1 = SHA1.Create() ) {
                                            var fileHash = sha1.ComputeHash( f );

                                            // The cache is updated whether or not the file
                                            // matches, so a request within the next 30 s compares
                                            // against this hash.
                                            httpShare.fileInfoMap[ filePath ] = new FileInfo {
                                                hash = fileHash,
                                                name = filePath,
                                                size = f.Length,
                                                time = timerMs
                                            };

                                            valid = ( !size.HasValue || f.Length == (long)size.Value ) && ( hash == null || fileHash.SequenceEqual( hash ) );
                                            if( valid ) {
                                                size = (ulong)f.Length;
                                                hash = fileHash;
                                            }
                                        }
                                    }
                                } catch {
                                }

                            if( valid ) {
                                peerFileInfos.Add( new FileInfo {
                                    hash = hash,
                                    name = path,
                                    size = (long)size.Value
                                } );
                            }
                        }
                    }

                    if( peerFileInfos.Count > 0 ) {
                        if( packet.version >= 2 ) {
                            // Answers in the requester's version: version 2 sends the count, hash,
                            // name and size, version 1 only the names.
                            using( var replyPacket = new wPacket( httpShare.sign, 2, 2 ) ) {
                                replyPacket.writeInt( peerFileInfos.Count );
                                foreach( var peerFileInfo in peerFileInfos ) {
                                    replyPacket.writeBytesByteLength( peerFileInfo.hash );
                                    replyPacket.writeStringByteLength( peerFileInfo.name );
                                    replyPacket.writeLong( peerFileInfo.size.Value );
                                }

                                // Sent from the local endpoint the request came in on, back to the
                                // requester's endpoint.
                                sendTo( broadcastSocket.localIpEndPoint, udpContext.remoteIpEndPoint, replyPacket.getBytes() );
                            }
                        } else {
                            using( var replyPacket = new wPacket( httpShare.sign, 1, 2 ) ) {
                                replyPacket.writeStringsByteLength( peerFileInfos.Select( i => i.name ) );

                                sendTo( broadcastSocket.localIpEndPoint, udpContext.remoteIpEndPoint, replyPacket.getBytes() );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Server-side hash cache, keyed by full file path and compared case-insensitively.
        /// </summary>
        ConcurrentDictionary<string, FileInfo>  fileInfoMap;
        HttpListener                            httpListener;
        Action<string>                          logger;
        string                                  path;
        string                                  baseDirectory;
        byte[]                                  sign;
        SocketBroadcasterServer                 socketBroadcasterServer;

        public void start( int port, string path = "/", string baseDirectory = null, Action<string> logger = null ) {
            // Null means wCommon.baseDirectory; an empty string resolves paths against the current
            // directory.
            if( baseDirectory == null ) baseDirectory = wCommon.baseDirectory;
            this.baseDirectory = baseDirectory;

            this.fileInfoMap  = new ConcurrentDictionary<string, FileInfo>( StringComparer.InvariantCultureIgnoreCase );
            this.logger       = logger;
            this.path         = path;
            this.sign         = Encoding.UTF8.GetBytes( string.Format( "wHttpShare{0}", port ) );

            // Adds a firewall rule for the TCP port only, before listening starts.
            wFirewall.addLocalPorts( wCommon.assemblyName + " HTTP Share", NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, new int[] { port } );

            try {
                httpListener = new HttpListener();
                // HttpListener needs the prefix to end in a slash, so path must start and end with
                // "/"; the default "/" serves the port's root.
                httpListener.Prefixes.Add( string.Format( "http://*:{0}{1}", port, path ) );
                httpListener.Start();

                // A background thread, so the accept loop does not keep the process alive.
                new Thread( run ) { IsBackground = true, Name = "wHttpShare" }.Start();

                socketBroadcasterServer = new SocketBroadcasterServer {
                    httpShare = this
                };
                // Started only after the listener is up; a failure in any of these steps is logged
                // and swallowed, leaving the share partly started.
                socketBroadcasterServer.start( port, 4, 64 * 1024 );
            } catch( Exception e ) {
                logger?.Invoke( e.ToString() );
            }
        }

        bool isInsideBaseDirectory( string filePath ) {
            var basePath = Path.GetFullPath( string.IsNullOrEmpty( baseDirectory ) ? "." : baseDirectory );
            // The trailing separator keeps "C:\share" from matching "C:\share2\x"; the base
            // directory itself, having no separator at the end, does not pass.
            if( !basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) basePath += Path.DirectorySeparatorChar;

            return filePath.StartsWith( basePath, StringComparison.OrdinalIgnoreCase );
        }

        public void stop() {
            if( socketBroadcasterServer != null ) socketBroadcasterServer.stop();

            try {
                // Stopping the listener makes IsListening false and makes its pending GetContext
                // throw, which ends run.
                if( httpListener != null ) httpListener.Stop();
            } catch {
            }
        }

        void run() {
            // Each request is handled on the thread pool so that a slow transfer does not hold up
            // accepting. Errors, including the one that stop causes, are swallowed, and the loop
            // checks IsListening again.
            while( httpListener?.IsListening == true ) {
                try {
                    var context = httpListener.GetContext();

                    Task.Run( () => {
                        onAccepted( context );
                    } );
                } catch {
                }
            }
        }

        void onAccepted( HttpListenerContext context ) {
            try {
                logger?.Invoke( string.Format( "wHttpShare HTTP {0} {1}", context.Request.RemoteEndPoint, context.Request.Url ) );

                // Strips the listener prefix, turns URL slashes into Windows separators and
                // decodes escapes (a plus sign stays a plus), then drops leading separators so
                // Combine does not treat the path as rooted.
                var relativePath = Uri.UnescapeDataString( context.Request.Url.AbsolutePath.Substring( this.path.Length ).Replace( '/', '\\' ) );
                while( relativePath.StartsWith( "\\" ) ) relativePath = relativePath.Substring( 1 );

                var filePath = Path.GetFullPath( Path.Combine( baseDirectory, relativePath ) );
                // Paths that escape the base directory get the same 404 as missing files.
                if( !isInsideBaseDirectory( filePath ) ) {
                    context.Response.StatusCode = 404;
                    context.Response.Close();

                    return;
                }

                var fileInfo = new wFileInfo( filePath );
                if( !fileInfo.existsAndIsFile ) {
                    context.Response.StatusCode = 404;
                    context.Response.Close();

                    return;
                }

                switch( context.Request.HttpMethod ) {
                    case "GET":
                        // FileShare.ReadWrite lets the file be served while another process has it
                        // open for writing.
                        using( var f = new FileStream( filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) {
                            const int MAX_LENGTH = 4 * 1024 * 1024;

                            // Files over 4 MiB (4194304 bytes) are refused with 503 instead of
                            // being read into memory.
                            if( f.Length > MAX_LENGTH ) {
                                context.Response.StatusCode = 503;
                                context.Response.Close();

                                break;
                            }

                            var bytes   = new byte[ f.Length ];
                            // A single Read call; the number of bytes it returns sets the content
                            // length and how much is written.
                            var length  = f.Read( bytes, 0, bytes.Length );

                            context.Response.StatusCode        = 200;
                            context.Response.ContentLength64  = length;

                            context.Response.AddHeader( "Content-Type", "application/octet-stream" );

                            context.Response.OutputStream.Write( bytes, 0, length );
                            context.Response.Close();
                        }
            
                        break;

                    case "HEAD":
                        context.Response.StatusCode        = 200;
                        // Reports the length from wFileInfo without opening the file.
                        context.Response.ContentLength64  = fileInfo.length;

                        context.Response.AddHeader( "Accept-Ranges", "bytes" );
                        context.Response.AddHeader( "Content-Type", "application/octet-stream" );

                        context.Response.Close();
                        break;

                    default:
                        context.Response.StatusCode = 405;
                        context.Response.Close();
                        break;
                }
            } catch {
                // After any exception, sets 503 if the response can still be changed; a second
                // failure here is ignored.
                try {
                    context.Response.StatusCode = 503;
                    context.Response.Close();
                } catch { }
            }
        }
    }
}
