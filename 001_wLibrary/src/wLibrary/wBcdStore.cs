using System;
using System.Management;

// https://docs.microsoft.com/en-us/previous-versions/windows/desktop/bcd/bcdstore

namespace wLibrary
{

	/// <summary>
	/// The WMI class BcdStore (root\WMI): one boot configuration store, "" being the system store.
	/// Each method returns the ReturnValue of the WMI method, false when it failed.
	/// </summary>
	public class wBcdStore
	{

		private readonly ManagementObject managementObject;

		public wBcdStore(ManagementScope scope, String storeFilePath)
		{
			managementObject = new ManagementObject(scope, new ManagementPath("BcdStore.FilePath=" + wBcdObject.quote(storeFilePath)), null);
		}

		public bool copyObject(String sourceStoreFile, String sourceId, uint flags, out ManagementBaseObject newObject)
		{
			var args = new object[] { sourceStoreFile, sourceId, flags, null };
			var ok = wBcdObject.invoke(managementObject, "CopyObject", args);
			newObject = args[3] as ManagementBaseObject;
			return ok;
		}

		/// <summary>
		/// A null id lets the store choose a new GUID.
		/// </summary>
		public bool createObject(String id, uint type, out ManagementBaseObject newObject)
		{
			var args = new object[] { id, type, null };
			var ok = wBcdObject.invoke(managementObject, "CreateObject", args);
			newObject = args[2] as ManagementBaseObject;
			return ok;
		}

		public bool deleteObject(String id) => wBcdObject.invoke(managementObject, "DeleteObject", new object[] { id });

		/// <summary>
		/// The device path of the disk that holds the system partition.
		/// </summary>
		public bool getSystemDisk(out String disk)
		{
			var args = new object[] { null };
			var ok = wBcdObject.invoke(managementObject, "GetSystemDisk", args);
			disk = args[0] as String;
			return ok;
		}

		public bool getSystemPartition(out String partition)
		{
			var args = new object[] { null };
			var ok = wBcdObject.invoke(managementObject, "GetSystemPartition", args);
			partition = args[0] as String;
			return ok;
		}

	}

}
