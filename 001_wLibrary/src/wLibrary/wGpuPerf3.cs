/*
 * Samples GPU core temperature and load through LibreHardwareMonitor. The constructor opens a
 * Computer with GPU sensors enabled and keeps its AMD, Intel and Nvidia devices. refresh updates
 * those devices and swaps in a new Info array, which the other readers use as the last snapshot
 * without taking refresh's lock. Dispose closes the Computer and empties the snapshot, after which
 * refresh returns at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using LibreHardwareMonitor.Hardware;

namespace wLibrary {
    public class wGpuPerf3 : IDisposable {
        Computer computer;
        List<IHardware> gpuHardwares;
        Info[]          lastValues = new Info[ 0 ];

        public wGpuPerf3() {
            computer = new Computer {
                IsGpuEnabled = true
            };

            computer.Open();

            gpuHardwares = new List<IHardware>();

            foreach( var h in computer.Hardware ) {
                switch( h.HardwareType ) {
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                    case HardwareType.GpuNvidia:
                        gpuHardwares.Add( h );
                        break;
                }
            }
        }

        /// <summary>
        /// Works on the last snapshot, so refresh must have run first; before that the result is an
        /// empty array.
        /// </summary>
        public int[] getModelNumbers( string prefix ) {
            var numberSet = new HashSet<int>();

            foreach( var info in lastValues ) {
                var n = info.nameLower;
                var i = n.IndexOf( prefix );

                if( i != -1 ) {
                    // Skips a fixed three characters from the match: "geforce gtx 1080" gives
                    // "1080", and "radeon rx 580" skips "rx " to give "580". The first
                    // space-separated word must parse as an int.
                    var a = n.Substring( i + 3 ).Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
                    if( a.Length > 0 ) {
                        int v;
                        if( int.TryParse( a[ 0 ], out v ) ) {
                            numberSet.Add( v );
                        }
                    }
                }
            }

            var numbers = numberSet.ToList();

            // Sorts ascending; the set has already dropped repeats, so 1080, 1070, 1080 give
            // [1070, 1080].
            numbers.Sort( ( x, y ) => x - y );

            return numbers.ToArray();
        }

        public int[] getModelNumbersGTX() { return getModelNumbers( "gtx" ); }
        public int[] getModelNumbersRX() { return getModelNumbers( "rx" ); }

        public Info[] getValues( bool doRefresh ) {
            if( doRefresh ) refresh();

            return lastValues;
        }

        public bool isGTXTi() {
            // True if any GPU name ends in "ti" after lowercasing, whatever its model.
            return lastValues.Any( i => i.nameLower.EndsWith( "ti" ) );
        }

        public void refresh() {
            lock( this ) {
                if( gpuHardwares == null ) return;

                var infos = new Info[ gpuHardwares.Count ];
                var ii = 0;

                foreach( var h in gpuHardwares ) {
                    var temperature = 0f;
                    var usage = 0f;

                    try {
                        // A failed update is ignored, and the sensors keep whatever values they
                        // had.
                        h.Update();
                    } catch { }

                    // Only sensors named "GPU Core" count; a device without them reports 0 for
                    // that value.
                    foreach( var s in h.Sensors ) {
                        switch( s.SensorType ) {
                            case SensorType.Temperature:
                                if( s.Name == "GPU Core" ) temperature = s.Value ?? 0;
                                break;

                            case SensorType.Load:
                                if( s.Name == "GPU Core" ) usage = s.Value ?? 0;
                                break;
                        }
                    }

                    var deviceId = ( h as LibreHardwareMonitor.Hardware.Gpu.GenericGpu )?.DeviceId;

                    var hardwareId = deviceId;
                    // Keeps the second backslash-separated part of the device id, so "A\B\C" gives
                    // "B"; a device that is not a GenericGpu gets null for both ids.
                    var a = deviceId?.Split( '\\' );
                    if( a != null && a.Length >= 2 ) hardwareId = a[ 1 ];

                    infos[ ii++ ] = new Info {
                        hardwareId   = hardwareId,
                        name         = h.Name,
                        pnpDeviceId  = deviceId,
                        temperature  = temperature,
                        usage        = usage
                    };
                }

                // The array is replaced as a whole, so a reader holding the old one never sees a
                // half-filled array.
                lastValues = infos;
            }
        }

        public void Dispose() {
            lock( this ) {
                if( computer != null ) {
                    computer.Close();
                    computer = null;
                }
                gpuHardwares = null;

                lastValues = new Info[ 0 ];
            }
        }

        public override string ToString() {
            var sb = new StringBuilder( 256 );
            // A local copy, so a refresh during the loop cannot swap the array between the length
            // check and the reads.
            var values = lastValues;

            for( var ii = 0; ii < values.Length; ii++ ) {
                sb.Append( string.Format( "{0} ({1:0.0}% {2:0}°c) ", values[ ii ].name, values[ ii ].usage, values[ ii ].temperature ) );
            }

            return sb.ToString().Trim();
        }

        public class Info {
            public string hardwareId;
            public string name;
            public string pnpDeviceId;
            public float  temperature;
            public float  usage;

            /// <summary>
            /// Lowercased again on each access; this throws if name is null.
            /// </summary>
            public string nameLower   { get { return name.ToLowerInvariant(); } }

            public override string ToString() { return name; }
        }
    }
}
