// Stand-in for the NuGet package LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware),
// which the package registry reachable here does not serve. It holds only the types and members
// that wLibrary/wGpuPerf3.cs calls, and it stands in for sensor hardware by finding none: after
// Open, Computer.Hardware is empty. Replace this file with the real package when it can be had.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
	public enum HardwareType
	{
		GpuNvidia,
		GpuAmd,
		GpuIntel
	}

	public enum SensorType
	{
		Load,
		Temperature
	}

	public interface ISensor
	{
		SensorType SensorType { get; }
		string Name { get; }
		float? Value { get; }
	}

	public interface IHardware
	{
		HardwareType HardwareType { get; }
		string Name { get; }
		ISensor[] Sensors { get; }
		void Update();
	}

	public class Computer
	{
		readonly List<IHardware> hardware = new List<IHardware>();

		public bool IsGpuEnabled { get; set; }

		public IList<IHardware> Hardware => hardware;

		/// <summary>
		/// Scans for hardware; without sensor drivers there is none to find.
		/// </summary>
		public void Open()
		{
			hardware.Clear();
		}

		public void Close()
		{
			hardware.Clear();
		}
	}
}

namespace LibreHardwareMonitor.Hardware.Gpu
{
	public abstract class GenericGpu : IHardware
	{
		public string DeviceId { get; protected set; }

		public abstract HardwareType HardwareType { get; }
		public abstract string Name { get; }
		public abstract ISensor[] Sensors { get; }
		public abstract void Update();
	}
}
