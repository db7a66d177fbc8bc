using System;
using System.Management;

// https://docs.microsoft.com/en-us/previous-versions/windows/desktop/bcd/bcdobject

namespace wLibrary
{

	/// <summary>
	/// The WMI class BcdObject (root\WMI): one object of a boot configuration store, whose
	/// elements are read and written by element type. Each method returns the ReturnValue of the
	/// WMI method, false when it failed.
	/// </summary>
	public class wBcdObject
	{

		private readonly ManagementBaseObject managementObject;

		/// <summary>
		/// Wraps an object that a store method returned, e.g. from createObject. Such an embedded
		/// object only gives its properties: its methods return false, so reopen it by id to
		/// change it.
		/// </summary>
		public wBcdObject(ManagementBaseObject managementObject)
		{
			if (!wBcdCommon.checkIfProperClass(managementObject, "BcdObject")) { throw new ArgumentException("Class name does not match."); }
			this.managementObject = managementObject;
		}

		/// <summary>
		/// Opens the object now, so an id that the store does not hold throws here. A well-known
		/// id such as {current} opens the object it stands for, whose own id then is in id.
		/// </summary>
		public wBcdObject(ManagementScope scope, String id, String storeFilePath)
		{
			var bcdObject = new ManagementObject(scope, new ManagementPath("BcdObject.Id=" + quote(id) + ",StoreFilePath=" + quote(storeFilePath)), null);
			bcdObject.Get();
			managementObject = bcdObject;
		}

		public String id => managementObject["Id"] as String;

		/// <summary>
		/// A string literal of a WMI object path.
		/// </summary>
		internal static String quote(String value) => "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

		/// <summary>
		/// Out parameters come back in args, in the order of the method's parameters.
		/// </summary>
		internal static bool invoke(ManagementBaseObject managementObject, String methodName, object[] args)
		{
			var bcdObject = managementObject as ManagementObject;
			if (bcdObject == null) { return false; }
			return bcdObject.InvokeMethod(methodName, args) as bool? == true;
		}

		public bool enumerateElements(out ManagementBaseObject[] elements)
		{
			var args = new object[] { null };
			var ok = invoke(managementObject, "EnumerateElements", args);
			elements = args[0] as ManagementBaseObject[];
			return ok;
		}

		/// <summary>
		/// False when the object has no element of that type.
		/// </summary>
		public bool getElement(uint type, out ManagementBaseObject element)
		{
			var args = new object[] { type, null };
			var ok = invoke(managementObject, "GetElement", args);
			element = args[1] as ManagementBaseObject;
			return ok;
		}

		public bool deleteElement(uint type) => invoke(managementObject, "DeleteElement", new object[] { type });

		public bool setBooleanElement(uint type, bool value) => invoke(managementObject, "SetBooleanElement", new object[] { type, value });

		public bool setIntegerElement(uint type, ulong value) => invoke(managementObject, "SetIntegerElement", new object[] { type, value });

		public bool setStringElement(uint type, String value) => invoke(managementObject, "SetStringElement", new object[] { type, value });

		public bool setObjectElement(uint type, String id) => invoke(managementObject, "SetObjectElement", new object[] { type, id });

		public bool setObjectListElement(uint type, String[] ids) => invoke(managementObject, "SetObjectListElement", new object[] { type, ids });

		public bool setPartitionDeviceElement(uint type, int deviceType, String additionalOptions, String path) =>
			invoke(managementObject, "SetPartitionDeviceElement", new object[] { type, (uint)deviceType, additionalOptions, path });

		public bool setFileDeviceElement(uint type, int deviceType, String additionalOptions, String path, int parentDeviceType, String parentAdditionalOptions, String parentPath) =>
			invoke(managementObject, "SetFileDeviceElement", new object[] { type, (uint)deviceType, additionalOptions, path, (uint)parentDeviceType, parentAdditionalOptions, parentPath });

		public bool setVhdDeviceElement(uint type, String path, int parentDeviceType, String parentAdditionalOptions, String parentPath, int customLocate) =>
			invoke(managementObject, "SetVhdDeviceElement", new object[] { type, path, (uint)parentDeviceType, parentAdditionalOptions, parentPath, (uint)customLocate });

	}

}
