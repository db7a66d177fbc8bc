/*
 * Tests whether a WMI object belongs to a named class, counting inheritance, and wraps an object's
 * system properties for display. The path overload first compares the class name carried in the
 * path. Only on a miss does it bind a ManagementObject and hand it to the object overload, which
 * checks __CLASS and then each entry of __DERIVATION. Every name comparison ignores case under the
 * invariant culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Management;

namespace wLibrary {
	public class wBcdCommon {
		public static bool checkIfProperClass(ManagementScope mgmtScope, ManagementPath path, ObjectGetOptions OptionsParam, string managementClassName) {
			// A path naming another class falls through to binding the object, so a class found
			// only among the object's ancestors still matches.
			if (path != null && string.Compare(path.ClassName, managementClassName, true, CultureInfo.InvariantCulture) == 0) {
				return true;
			} else {
				return checkIfProperClass(new ManagementObject(mgmtScope, path, OptionsParam), managementClassName);
			}
		}

		public static bool checkIfProperClass(ManagementBaseObject theObj, string managementClassName) {
			if (theObj != null && string.Compare((string)theObj["__CLASS"], managementClassName, true, CultureInfo.InvariantCulture) == 0) {
				return true;
			} else {
				// __DERIVATION holds the ancestor class names, so asking for a base class of the
				// object's class matches in this loop; a missing array yields false.
				Array parentClasses = (Array)theObj["__DERIVATION"];

				if (parentClasses != null) {
					for (int i = 0; i < parentClasses.Length; i++) {
						if (string.Compare((string)parentClasses.GetValue(i), managementClassName, true, CultureInfo.InvariantCulture) == 0) {
							return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Exposes the wrapped object's double-underscore system properties as read-only values,
		/// and ExpandableObjectConverter lets a property grid show them as an expandable node. Each
		/// getter reads the live object on every access and casts, so the stored value's type must
		/// fit the cast.
		/// </summary>
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public class ManagementSystemProperties {
			private ManagementBaseObject privateLateBoundObject;

			public ManagementSystemProperties(ManagementBaseObject ManagedObject) {
				this.privateLateBoundObject = ManagedObject;
			}

			[Browsable(true)]
			public string CLASS => (string)this.privateLateBoundObject["__CLASS"];

			[Browsable(true)]
			public string[] DERIVATION => (string[])this.privateLateBoundObject["__DERIVATION"];

			[Browsable(true)]
			public string DYNASTY => (string)this.privateLateBoundObject["__DYNASTY"];

			[Browsable(true)]
			public int GENUS => (int)this.privateLateBoundObject["__GENUS"];

			[Browsable(true)]
			public string NAMESPACE => (string)this.privateLateBoundObject["__NAMESPACE"];

			[Browsable(true)]
			public string PATH => (string)this.privateLateBoundObject["__PATH"];

			[Browsable(true)]
			public int PROPERTY_COUNT => (int)this.privateLateBoundObject["__PROPERTY_COUNT"];

			[Browsable(true)]
			public string RELPATH => (string)this.privateLateBoundObject["__RELPATH"];

			[Browsable(true)]
			public string SERVER => (string)this.privateLateBoundObject["__SERVER"];

			[Browsable(true)]
			public string SUPERCLASS => (string)this.privateLateBoundObject["__SUPERCLASS"];
		}
	}
}
