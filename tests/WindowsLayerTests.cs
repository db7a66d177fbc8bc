/*
 * Checks pieces of the Windows interop layer that run without a real display change: the order of
 * display modes and the DEVMODE that createDevMode builds, marshalled struct sizes and offsets
 * against the Windows header sizes, the usage counter's ratio of used to elapsed time, and the
 * listing of network interfaces by address family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using wLibrary;
using Xunit;

public class WindowsLayerTests
{
	static wImport.DEVMODE mode(int width, int height, int bits, int frequency)
	{
		// Only these four fields are set; all other fields stay zero.
		return new wImport.DEVMODE { dmPelsWidth = width, dmPelsHeight = height, dmBitsPerPel = bits, dmDisplayFrequency = frequency };
	}

	[Fact]
	public void displayModesSortBestFirst()
	{
		// wDisplay sorts each monitor's modes; SetMonitor then takes devModes[0] as the native
		// size and the first mode of a size as its highest refresh rate.
		var modes = new List<wImport.DEVMODE> { mode(1280, 1024, 32, 75), mode(1920, 1080, 32, 60), mode(1920, 1200, 32, 60), mode(1920, 1080, 16, 144), mode(1920, 1080, 32, 144) };
		// Larger sizes come first. Within a size, 32 bits per pixel comes before 16, and then the
		// higher refresh rate comes first.
		modes.Sort();

		Assert.Equal(new[] { "1920x1200x32@60", "1920x1080x32@144", "1920x1080x32@60", "1920x1080x16@144", "1280x1024x32@75" },
			modes.Select(m => $"{m.dmPelsWidth}x{m.dmPelsHeight}x{m.dmBitsPerPel}@{m.dmDisplayFrequency}").ToArray());
	}

	[Fact]
	public void createDevModeSetsWin32FieldBits()
	{
		var old = mode(1920, 1080, 32, 60);
		old.dmDisplayOrientation = 0;

		// Each argument that is passed sets its DM_ flag. The result also carries DM_BITSPERPEL,
		// even though no bit depth is passed.
		var changed = wDisplay.createDevMode(old, null, 2560, 1440, 144, 10, 20, null).Value;
		// DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL | DM_DISPLAYFREQUENCY | DM_POSITION
		Assert.Equal(0x00080000 | 0x00100000 | 0x00040000 | 0x00400000 | 0x00000020, changed.dmFields);
		Assert.Equal(2560, changed.dmPelsWidth);
		Assert.Equal(10, changed.dmPositionX);

		// Turning to portrait swaps width and height.
		var portrait = wDisplay.createDevMode(old, null, null, null, null, null, null, 1).Value;
		Assert.Equal(1080, portrait.dmPelsWidth);
		Assert.Equal(1920, portrait.dmPelsHeight);
		Assert.Equal(1, portrait.dmDisplayOrientation);
	}

	[Fact]
	public void interopStructsHaveWin32Sizes()
	{
		// The sizes of the 64-bit Windows headers; a wrong field makes the API reject the call or
		// read the wrong bytes.
		Assert.Equal(220, Marshal.SizeOf(typeof(wImport.DEVMODE)));
		Assert.Equal(840, Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW)));
		Assert.Equal(104, Marshal.SizeOf(typeof(wImport.MONITORINFOEXW)));
		Assert.Equal(64, Marshal.SizeOf(typeof(wImport.MEMORYSTATUSEX)));
		// GlobalMemoryStatusEx reads dwLength, so the field comes preset to the struct's size.
		Assert.Equal(64u, new wImport.MEMORYSTATUSEX().dwLength);
		Assert.Equal(88, Marshal.SizeOf(typeof(wImport.DISK_PERFORMANCE)));
		Assert.Equal(24, Marshal.SizeOf(typeof(wImport.DISK_EXTENT)));
		Assert.Equal(1352, Marshal.SizeOf(typeof(wImport.MIB_IF_ROW2)));
		Assert.Equal(1200, (int)Marshal.OffsetOf(typeof(wImport.MIB_IF_ROW2), "ReceiveLinkSpeed"));
		Assert.Equal(168, Marshal.SizeOf(typeof(wImport.MIB_IPINTERFACE_ROW)));
		Assert.Equal(16, (int)Marshal.OffsetOf(typeof(wImport.MIB_IPINTERFACE_ROW), "InterfaceIndex"));
	}

	[Fact]
	public void usageIsUsedTimeOverElapsedTime()
	{
		var perf = new wUsagePerf();
		// The first refresh only sets the starting point, so the value is 0.
		perf.refresh(0);
		Assert.Equal(0.0, perf.value);

		Thread.Sleep(200);
		// The used time passed in is a running total. Here 100 ms of new use over at least 200 ms
		// elapsed gives at most 0.5.
		perf.refresh(TimeSpan.FromMilliseconds(100).Ticks);
		// 100 ms used in 200 ms or more (a loaded machine may sleep longer).
		Assert.InRange(perf.value, 0.1, 0.5);

		Thread.Sleep(50);
		// The total is unchanged from the last call, so no new time was used and the value is 0.
		perf.refresh(TimeSpan.FromMilliseconds(100).Ticks);
		Assert.Equal(0.0, perf.value);
	}
}

public class NetworkInterfaceTests
{
	[Fact]
	public void listsThisMachinesInterfacesFilteredByFamily()
	{
		var all = wNetworkInterface.get();
		// Every interface with a non-null physical address is listed.
		Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Count(i => i.GetPhysicalAddress() != null), all.Count);

		var ipv4 = wNetworkInterface.get(false, System.Net.Sockets.AddressFamily.InterNetwork);
		// The host's loopback interface is assumed to carry exactly one IPv4 address, 127.0.0.1.
		var loopback = ipv4.Single(i => i.networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
		Assert.Equal("127.0.0.1", loopback.unicastIpsStr);
		Assert.All(ipv4.SelectMany(i => i.unicastIps), a => Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, a.Address.AddressFamily));

		var ipv6 = wNetworkInterface.get(false, System.Net.Sockets.AddressFamily.InterNetworkV6);
		Assert.All(ipv6.SelectMany(i => i.unicastIps), a => Assert.Equal(System.Net.Sockets.AddressFamily.InterNetworkV6, a.Address.AddressFamily));
	}
}
