/*
 * Parses a Windows driver INF file into object maps and renders those maps as registry-editor
 * (.reg) text. parse reads the sections through wIniParser and follows references in a fixed
 * order: [Version], [Manufacturer] to its models sections, model entries to install sections and
 * their .HW and .Services sections, then the service-install, event-log and AddReg sections named
 * along the way, and finally [Strings] and DriverVer. toRegistry1 and toRegistry2 read only what
 * parse stored, so parse must run first. Both share expandString for %name% substitution and the
 * hex helpers for binary, multi-string and expandable values. appendIncludedInf parses other INF
 * files into fresh instances and has them render their own AddReg entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace wLibrary
{
	public class wInf
	{
		/// <summary>
		/// One [Manufacturer] entry. It holds the models section base name, the target OS
		/// decorations listed after it, and the models sections that were actually found with at
		/// least one device.
		/// </summary>
		public class Manufacturer
		{

			public string modelsSectionName;
			public List<string> targetOSVersions = new List<string>();

			/// <summary>
			/// Keyed by the full section name that was looked up, e.g. "Models" or
			/// "Models.NTamd64". Keys are compared ordinally ignoring case.
			/// </summary>
			public SortedDictionary<string, ModelsSection> modelsSectionMap = new SortedDictionary<string, ModelsSection>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Device entries of one models section. targetOSVersion is "" for the undecorated section
		/// and otherwise the decoration text, as in "NTamd64".
		/// </summary>
		public class ModelsSection
		{
			public string targetOSVersion;
			/// <summary>
			/// A list, because several entries can name the same HWID. Entries whose value has no
			/// second field all collect under the "" key.
			/// </summary>
			public SortedDictionary<string, List<DeviceDescription>> deviceDescriptionMap = new SortedDictionary<string, List<DeviceDescription>>(StringComparer.OrdinalIgnoreCase);	// key is HWID.
		}

		/// <summary>
		/// One models-section entry. name is the text left of '=' exactly as written, so it may
		/// still be a %token%; it is not expanded here.
		/// </summary>
		public class DeviceDescription
		{
			public string name;
			public string installSectionName;
			public string hwId;

			/// <summary>
			/// Fields after the HWID, in file order, up to the first field starting with ';'.
			/// </summary>
			public List<string> compatibleIds = new List<string>();
		}

		/// <summary>
		/// keysValues is the map wIniParser gave for the install section. hw and services stay null
		/// when the matching ".HW" or ".Services" section does not exist.
		/// </summary>
		public class DDInstall
		{
			public Dictionary<string, List<string>> keysValues;
			public DDInstallHW hw;
			public DDInstallServices services;
		}

		public class DDInstallHW
		{
			public Dictionary<string, List<string>> keysValues;
		}

		public class DDInstallServices
		{
			public Dictionary<string, List<string>> keysValues;
			/// <summary>
			/// Each AddService line of the .Services section, in file order.
			/// </summary>
			public List<DDInstallService> addServices;
		}

		/// <summary>
		/// Positional fields of one AddService value: name, flags, install section, event-log
		/// install section, type, log name. Trailing fields that the value lacks stay null.
		/// </summary>
		public class DDInstallService
		{
			public string name;
			public string flags;
			public string installSection;
			public string eventLogInstallSection;
			public string eventLogType;
			public string eventLogName;
		}

		/// <summary>
		/// [Version] values as read, plus the parsed DriverVer date and four-part number.
		/// </summary>
		public class Version : IComparable<Version>
		{
			public string _class;
			public string classGuid;
			public string driverVer;
			public string provider;
			public string signature;

			/// <summary>
			/// The date parts stay null unless the DriverVer date has three parts that parse as
			/// integers. driverVerNumbers stays null unless the version has exactly four
			/// dot-separated integer parts.
			/// </summary>
			public int? driverVerYear;
			public int? driverVerMonth;
			public int? driverVerDay;
			public int[] driverVerNumbers;

			/// <summary>
			/// Orders by DriverVer, oldest first. A Version without parsed numbers sorts after
			/// every Version that has them. Year, month and day count only when both sides have
			/// them; the four version numbers then break ties. For example, 2006 against 2009
			/// returns -3, and 6.1.7600.1 against 6.1.7601.1 returns -1.
			/// </summary>
			public int CompareTo(Version that)
			{
				if (driverVerNumbers == null && that.driverVerNumbers == null) {
					return 0;
				} else if (driverVerNumbers == null) {
					return 1;
				} else if (that.driverVerNumbers == null) {
					return -1;
				}
				if ((driverVerYear != null) && (that.driverVerYear != null)) {
					int? resultValue = driverVerYear - that.driverVerYear;
					if (resultValue != 0) {
						return (int)resultValue;
					}
				}
				if ((driverVerMonth != null) && (that.driverVerMonth != null)) {
					int? resultValue = driverVerMonth - that.driverVerMonth;
					if (resultValue != 0) {
						return (int)resultValue;
					}
				}
				if ((driverVerDay != null) && (that.driverVerDay != null)) {
					int? resultValue = driverVerDay - that.driverVerDay;
					if (resultValue != 0) {
						return (int)resultValue;
					}
				}
				// Four iterations match the array that parse allocates, which always has exactly
				// four entries.
				for (int i = 0; i < 4; i++) {
					int value = driverVerNumbers[i] - that.driverVerNumbers[i];
					if (value != 0) {
						return value;
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// Positional fields of one AddReg line: root, subkey, value name, flags, then up to two
		/// values. Fields beyond the line's length stay null.
		/// </summary>
		public class AddReg
		{
			public string regRoot;
			public string subkey;
			public string valueEntryName;
			public string flags;
			public string value1;
			public string value2;
		}

		/// <summary>
		/// First value of each key in a service-install section, or null when the key is absent.
		/// parse stores an entry only when ServiceType, StartType, ErrorControl and ServiceBinary
		/// are all non-empty.
		/// </summary>
		public class ServiceInstall
		{
			public string displayName;
			public string description;
			public string serviceType;
			public string startType;
			public string errorControl;
			public string serviceBinary;
			public string startName;
			public string addReg;
			public string delReg;
			public string bitReg;
			public string loadOrderGroup;
			public string dependencies;
			public string security;
		}

		/// <summary>
		/// First AddReg, DelReg and BitReg values of an event-log install section; each is null
		/// when absent.
		/// </summary>
		public class EventLogInstall
		{
			public string addReg;
			public string delReg;
			public string bitReg;
		}

		/// <summary>
		/// Stays null when the file has no [Version] section.
		/// </summary>
		public Version version;

		/// <summary>
		/// Filled by parse. Keys compare ordinally ignoring case, so "MFG" and "Mfg" find the same
		/// entry.
		/// </summary>
		public SortedDictionary<string, Manufacturer> manufacturerMap = new SortedDictionary<string, Manufacturer>(StringComparer.OrdinalIgnoreCase);
		public SortedDictionary<string, DDInstall> ddInstallMap = new SortedDictionary<string, DDInstall>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keyed by AddReg section name. The list keeps the section's non-blank lines in file
		/// order.
		/// </summary>
		public SortedDictionary<string, List<AddReg>> addRegsMap = new SortedDictionary<string, List<AddReg>>(StringComparer.OrdinalIgnoreCase);
		public SortedDictionary<string, ServiceInstall> serviceInstallMap = new SortedDictionary<string, ServiceInstall>(StringComparer.OrdinalIgnoreCase);
		public SortedDictionary<string, EventLogInstall> eventLogInstallMap = new SortedDictionary<string, EventLogInstall>(StringComparer.OrdinalIgnoreCase);
		public SortedDictionary<string, string> stringMap = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Non-empty file names from Include values in .HW sections, gathered across all install
		/// sections.
		/// </summary>
		public SortedSet<string> includeSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

		public string infPath;
		public string infFileName;

		/// <summary>
		/// Fills the maps from the file and returns error texts; an empty list means no problem was
		/// found. When classGuid is given and [Version] is missing or has another ClassGuid, it
		/// returns null and stops before any later sections are read. Any exception is caught and
		/// returned as one more error text. The maps are only added to, so calling it twice on one
		/// instance merges both results.
		/// </summary>
		public List<string> parse(string infPath, string classGuid = null)
		{
			var errors = new List<string>();
			try {
				this.infPath = infPath;
				infFileName = Path.GetFileName(infPath);

				// The second argument is passed as true. The result maps section names to sections
				// that offer keyValues, lines and getFirst.
				var sectionMap = wIniParser.parse(infPath, true);

				wIniParser.Section section;
				if (!sectionMap.TryGetValue("Version", out section)) {
					errors.Add("[Version] section does not exist.");
				} else {
					version = new Version();
					version._class = section.getFirst("Class") ?? "";
					version.classGuid = section.getFirst("ClassGuid") ?? "";
					version.driverVer = section.getFirst("DriverVer") ?? "";
					version.provider = section.getFirst("Provider") ?? "";
					version.signature = section.getFirst("Signature") ?? "";
				}

				// The GUID is compared ignoring case, so braces and digits must match but letter
				// case need not.
				if (classGuid != null) {
					if ((version == null) || !version.classGuid.Equals(classGuid, StringComparison.InvariantCultureIgnoreCase)) {
						return null;
					}
				}

				// Install-section names gathered from models entries. The dictionaries below serve
				// as ordered, case-insensitive name sets for the passes that follow.
				var installSectionNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
				var eventLogSectionNames = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				var serviceInstallSectionNames = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				var addRegSectionNames = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

				//---- [Manufacturer]
				if (sectionMap.TryGetValue("Manufacturer", out section)) {
					foreach (var kv in section.keyValues) {
						foreach (string value in kv.Value) {
							// An entry such as "Models, NTamd64, NTx86" gives the base name
							// "Models" and the decorations NTamd64 and NTx86.
							var manufacturerValues = value.Split(',').Select(x => x.Trim()).ToArray();
							if (manufacturerValues.Length < 1) {
								errors.Add("Manufacturer error. (" + kv.Key + "=" + value);
								continue;
							}
							var manufacturer = new Manufacturer();
							manufacturer.modelsSectionName = manufacturerValues[0];
							for (int i = 1; i < manufacturerValues.Length; ++i) {
								manufacturer.targetOSVersions.Add(manufacturerValues[i]);
							}

							// The leading "" makes the undecorated base section the first one
							// tried, e.g. "Models", then "Models.NTamd64", then "Models.NTx86".
							var targetOSVersions = new List<string> { "" };
							targetOSVersions.AddRange(manufacturer.targetOSVersions);
							foreach (var targetOSVersion in targetOSVersions) {
								string modelsSectionName;
								if (targetOSVersion.Length == 0) {
									modelsSectionName = manufacturer.modelsSectionName;
								} else {
									modelsSectionName = manufacturer.modelsSectionName + "." + targetOSVersion;
								}
								wIniParser.Section modelsSection;
								// A missing undecorated section is skipped silently, because an
								// INF may list only decorated ones. A missing decorated section is
								// reported.
								if (!sectionMap.TryGetValue(modelsSectionName, out modelsSection)) {
									if (targetOSVersion.Length > 0) {
										errors.Add("[" + modelsSectionName + "] ModelsSectionName.TargetOSVersion section does not exist.");
									}
									continue;
								}
								var modelsSectionNew = new ModelsSection();
								modelsSectionNew.targetOSVersion = targetOSVersion;

								foreach (var kv2 in modelsSection.keyValues) {
									foreach (string value2 in kv2.Value) {
										var deviceDescriptionValues = value2.Split(',').Select(x => x.Trim()).ToArray();
										if (deviceDescriptionValues.Length < 1) {
											errors.Add("[" + modelsSectionName + "] section error. (" + kv2.Key + "=" + value2 + ")");
											continue;
										}
										var deviceDescription = new DeviceDescription();
										deviceDescription.name = kv2.Key;
										deviceDescription.installSectionName = deviceDescriptionValues[0];
										// A value such as "Inst, PCI\VEN_1, PCI\CC_02" gives the
										// install section "Inst", the HWID "PCI\VEN_1" and one
										// compatible ID.
										deviceDescription.hwId = deviceDescriptionValues.Length >= 2 ? deviceDescriptionValues[1] : "";
										for (int i = 2; i < deviceDescriptionValues.Length; ++i) {
											// Fields are split on commas before this check, so a
											// trailing comment ends the list only when it begins
											// its own comma-separated field.
											if (deviceDescriptionValues[i].StartsWith(";")) {
												break;	// Comment
											}
											deviceDescription.compatibleIds.Add(deviceDescriptionValues[i]);
										}
										List<DeviceDescription> list;
										if (!modelsSectionNew.deviceDescriptionMap.TryGetValue(deviceDescription.hwId, out list)) {
											modelsSectionNew.deviceDescriptionMap[deviceDescription.hwId] = list = new List<DeviceDescription>();
										}
										list.Add(deviceDescription);
										installSectionNames.Add(deviceDescription.installSectionName);
									}
								}
								// A models section with no entries is dropped. A manufacturer with
								// no kept models section is dropped too, so manufacturerMap holds
								// only manufacturers that have devices.
								if (modelsSectionNew.deviceDescriptionMap.Count > 0) {
									manufacturer.modelsSectionMap[modelsSectionName] = modelsSectionNew;
								}
							}
							if (manufacturer.modelsSectionMap.Count > 0) {
								manufacturerMap[kv.Key] = manufacturer;
							}
						}
					}
				}

				//---- [DDInstall], [DDInstall.nt], [DDInstall.ntx86], [DDInstall.ntia64], [DDInstall.ntamd64]
				var ddInstallTargetOSVersions = new string[] { "", "nt", "ntx86", "ntia64", "ntamd64" };
				// Each install name is tried bare and with each of the four suffixes. Only
				// sections that exist and have at least one key are stored.
				foreach (var installSectionName in installSectionNames) {
					foreach (var ddInstallTargetOSVersion in ddInstallTargetOSVersions) {
						string sectionName = installSectionName;
						if (ddInstallTargetOSVersion.Length == 0) {
							sectionName = installSectionName;
						} else {
							sectionName = sectionName + "." + ddInstallTargetOSVersion;
						}
						// A name can be reached twice. For example, with install names "X" and
						// "X.nt", the name "X" plus ".nt" already adds "X.nt", so the later bare
						// "X.nt" is reported as a duplicate.
						if (ddInstallMap.ContainsKey(sectionName)) {
							errors.Add("[" + sectionName + "] section error. (duplication)");
							continue;
						}
						var ddInstall = new DDInstall();

						// The shared section variable is reused by the .HW and .Services lookups
						// below. This is safe only because keysValues is captured first.
						if (sectionMap.TryGetValue(sectionName, out section) && section.keyValues.Count != 0) {
							ddInstall.keysValues = section.keyValues;

							List<string> values;
							// AddReg may list several section names per value, e.g. "A.Reg,
							// B.Reg". Each name is queued for the AddReg pass at the end.
							if (ddInstall.keysValues.TryGetValue("AddReg", out values)) {
								foreach (string value in values) {
									var addRegNames = value.Split(',').Select(x => x.Trim()).ToArray();
									foreach (string addRegName in addRegNames) {
										addRegSectionNames[addRegName] = false;	// not parsed
									}
								}
							}

							if (sectionMap.TryGetValue(sectionName + ".HW", out section)) {
								ddInstall.hw = new DDInstallHW();
								ddInstall.hw.keysValues = section.keyValues;

								if (ddInstall.hw.keysValues.TryGetValue("AddReg", out values)) {
									foreach (string value in values) {
										var addRegNames = value.Split(',').Select(x => x.Trim()).ToArray();
										foreach (string addRegName in addRegNames) {
											addRegSectionNames[addRegName] = false;	// not parsed
										}
									}
								}

								// Only .HW Include values feed includeSet; an Include key in the
								// main install section is not read here.
								if (ddInstall.hw.keysValues.TryGetValue("Include", out values)) {
									foreach (string value in values) {
										var includeValues = value.Split(',').Select(x => x.Trim()).ToArray();
										foreach (string includeValue in includeValues) {
											if (includeValue.Length > 0) {
												includeSet.Add(includeValue);
											}
										}
									}
								}
							}

							if (sectionMap.TryGetValue(sectionName + ".Services", out section)) {
								ddInstall.services = new DDInstallServices();
								ddInstall.services.keysValues = section.keyValues;
								ddInstall.services.addServices = new List<DDInstallService>();

								// Each AddService value is split into up to six positional fields,
								// and any missing fields stay null.
								if (ddInstall.services.keysValues.TryGetValue("AddService", out values)) {
									foreach (var value in values) {
										var addServiceValues = value.Split(',').Select(x => x.Trim()).ToArray();
										if (addServiceValues.Length < 1) {
											errors.Add("[" + sectionName + ".Services] section error. AddService=" + value);
											continue;
										}
										var addService = new DDInstallService();
										addService.name = addServiceValues[0];
										if (addServiceValues.Length >= 2) {
											addService.flags = addServiceValues[1];
										}
										if (addServiceValues.Length >= 3) {
											addService.installSection = addServiceValues[2];
										}
										if (addServiceValues.Length >= 4) {
											addService.eventLogInstallSection = addServiceValues[3];
										}
										if (addServiceValues.Length >= 5) {
											addService.eventLogType = addServiceValues[4];
										}
										if (addServiceValues.Length >= 6) {
											addService.eventLogName = addServiceValues[5];
										}
										// Only non-empty referenced sections are queued. The
										// null-conditional Length keeps a missing field from
										// counting.
										if (addService.installSection?.Length > 0) {
											serviceInstallSectionNames[addService.installSection] = false;   // not parsed
										}
										if (addService.eventLogInstallSection?.Length > 0) {
											eventLogSectionNames[addService.eventLogInstallSection] = false;    // not parsed
										}
										ddInstall.services.addServices.Add(addService);
									}
								}
							}
							ddInstallMap.Add(sectionName, ddInstall);
						}
					}
				}

				//----- [ServiceInstall]
				foreach (var kv in serviceInstallSectionNames) {
					// Empty names come from values such as "A,,B" and are skipped rather than
					// looked up.
					if (kv.Key.Length == 0) {
						continue;
					}
					if (!sectionMap.TryGetValue(kv.Key, out section)) {
						errors.Add("[" + kv.Key + "] ServiceInstall section does not exist.");
						continue;
					}
					var serviceInstall = new ServiceInstall();
					serviceInstall.displayName = section.getFirst("DisplayName");
					serviceInstall.description = section.getFirst("Description");
					serviceInstall.serviceType = section.getFirst("ServiceType");
					serviceInstall.startType = section.getFirst("StartType");
					serviceInstall.errorControl = section.getFirst("ErrorControl");
					serviceInstall.serviceBinary = section.getFirst("ServiceBinary");
					serviceInstall.startName = section.getFirst("StartName");
					serviceInstall.addReg = section.getFirst("AddReg");
					serviceInstall.delReg = section.getFirst("DelReg");
					serviceInstall.bitReg = section.getFirst("BitReg");
					serviceInstall.loadOrderGroup = section.getFirst("LoadOrderGroup");
					serviceInstall.dependencies = section.getFirst("Dependencies");
					serviceInstall.security = section.getFirst("Security");
					// The four required keys are checked in this order. The first missing one is
					// reported, and the entry is not stored.
					if (string.IsNullOrEmpty(serviceInstall.serviceType)) {
						errors.Add("[" + kv.Key + "] ServiceInstall section error. (ServiceType)");
						continue;
					}
					if (string.IsNullOrEmpty(serviceInstall.startType)) {
						errors.Add("[" + kv.Key + "] ServiceInstall section error. (StartType)");
						continue;
					}
					if (string.IsNullOrEmpty(serviceInstall.errorControl)) {
						errors.Add("[" + kv.Key + "] ServiceInstall section error. (ErrorControl)");
						continue;
					}
					if (string.IsNullOrEmpty(serviceInstall.serviceBinary)) {
						errors.Add("[" + kv.Key + "] ServiceInstall section error. (ServiceBinary)");
						continue;
					}
					// Service and event-log sections can name further AddReg sections. That is why
					// both passes run before the AddReg pass below, which would otherwise never
					// see those names.
					if (serviceInstall.addReg != null) {
						var addRegNames = serviceInstall.addReg.Split(',').Select(x => x.Trim()).ToArray();
						foreach (string addRegName in addRegNames) {
							addRegSectionNames[addRegName] = false;	// not parsed
						}
					}
					serviceInstallMap[kv.Key] = serviceInstall;
				}

				//----- [EventLogInstall]
				foreach (var kv in eventLogSectionNames) {
					if (kv.Key.Length == 0) {
						continue;
					}
					if (!sectionMap.TryGetValue(kv.Key, out section)) {
						errors.Add("[" + kv.Key + "] EventLogInstall section does not exist.");
						continue;
					}
					var eventLogInstall = new EventLogInstall();
					eventLogInstall.addReg = section.getFirst("AddReg");
					eventLogInstall.delReg = section.getFirst("DelReg");
					eventLogInstall.bitReg = section.getFirst("BitReg");
					if (eventLogInstall.addReg != null) {
						var addRegNames = eventLogInstall.addReg.Split(',').Select(x => x.Trim()).ToArray();
						foreach (string addRegName in addRegNames) {
							addRegSectionNames[addRegName] = false;	// not parsed
						}
					}
					eventLogInstallMap.Add(kv.Key, eventLogInstall);
				}

				//---- [AddReg]
				foreach (var kv in addRegSectionNames) {
					// This pass runs last because every earlier pass may add to
					// addRegSectionNames.
					if (kv.Key.Length == 0) {
						continue;
					}
					if (!sectionMap.TryGetValue(kv.Key, out section)) {
						errors.Add("[" + kv.Key + "] AddReg section does not exist.");
						continue;
					}
					// AddReg lines have no "key=" part, so the raw section lines are parsed
					// instead of keyValues.
					foreach (string line in section.lines) {
						var trimLine = line.Trim();
						if (trimLine.Length == 0) {
							continue;
						}
						var addReg = new AddReg();
						// A null result means a quote was left unclosed, and that line is reported
						// and skipped.
						var values = parseAddRegLine(trimLine);
						if (values == null || values.Count < 1) {
							errors.Add("[" + kv.Key + "] AddReg error. (" + trimLine + ")");
							continue;
						}
						addReg.regRoot = values[0];
						if (values.Count >= 2) {
							addReg.subkey = values[1];
						}
						if (values.Count >= 3) {
							addReg.valueEntryName = values[2];
						}
						if (values.Count >= 4) {
							addReg.flags = values[3];
						}
						if (values.Count >= 5) {
							addReg.value1 = values[4];
						}
						if (values.Count >= 6) {
							addReg.value2 = values[5];
						}
						List<AddReg> list;
						if (!addRegsMap.TryGetValue(kv.Key, out list)) {
							addRegsMap[kv.Key] = list = new List<AddReg>();
						}
						list.Add(addReg);
					}
				}

				//---- [Strings]
				if (sectionMap.TryGetValue("Strings", out section)) {
					foreach (var kv in section.keyValues) {
						if (kv.Key.Length <= 0) {
							continue;
						}
						// getFirst keeps only the first value when a string key repeats.
						stringMap[kv.Key] = section.getFirst(kv.Key);
					}
				}

				//---- version
				var driverVerValues = version.driverVer.Split(',');
				// DriverVer is expected as "mm/dd/yyyy,w.x.y.z". For example,
				// "06/21/2006,6.1.7600.16385" gives month 6, day 21, year 2006 and the numbers
				// [6,1,7600,16385]. The date and the number are parsed independently, so either
				// can stay unset.
				if (driverVerValues.Length == 2) {
					var driverVerDateValues = driverVerValues[0].Split('/');
					if (driverVerDateValues.Length == 3 && int.TryParse(driverVerDateValues[2], out int year) && int.TryParse(driverVerDateValues[0], out int month) && int.TryParse(driverVerDateValues[1], out int day)) {
						version.driverVerYear = year;
						version.driverVerMonth = month;
						version.driverVerDay = day;
					}
					var versionValues = driverVerValues[1].Split('.');
					if (versionValues.Length == 4 && int.TryParse(versionValues[0], out int v1) && int.TryParse(versionValues[1], out int v2) && int.TryParse(versionValues[2], out int v3) && int.TryParse(versionValues[3], out int v4)) {
						version.driverVerNumbers = new int[4];
						version.driverVerNumbers[0] = v1;
						version.driverVerNumbers[1] = v2;
						version.driverVerNumbers[2] = v3;
						version.driverVerNumbers[3] = v4;
					}
				}
			} catch (Exception e) {
				// The whole exception text, stack included, becomes one entry in the returned
				// list.
				errors.Add(e.ToString());
			}
			return errors;
		}

		/// <summary>
		/// Renders a .reg script for the driver database keys, the package key named "&lt;inf
		/// file&gt;_&lt;driverHash&gt;", and the service keys. It reads only the state parse left
		/// behind, and its output is returned rather than applied. versionBytes are written as a
		/// binary value. signerScore and statusFlags are written as DWORDs only when they are not
		/// null.
		/// </summary>
		public string toRegistry1(string driverHash, byte[] versionBytes, uint? signerScore, uint? statusFlags)
		{
			// deviceInfName doubles as the package key name and as the Active value. It is also
			// the single entry of the default multi-string.
			var deviceInfName = infFileName + "_" + driverHash;
			var DEVICE_IDS = "HKEY_LOCAL_MACHINE\\SYSTEM\\DriverDatabase\\DeviceIds";
			var DRIVER_INF_FILES = "HKEY_LOCAL_MACHINE\\SYSTEM\\DriverDatabase\\DriverInfFiles";
			var DRIVER_PACKAGES = "HKEY_LOCAL_MACHINE\\SYSTEM\\DriverDatabase\\DriverPackages\\" + deviceInfName;
			var SERVICES = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services";

			var stringBuilder = new StringBuilder();
			stringBuilder.EnsureCapacity(1024 * 1024 * 16);

			stringBuilder.AppendLine("Windows Registry Editor Version 5.00");

			// HWIDs and compatible IDs of every device across all manufacturers and models
			// sections, and the install names that become package configurations. Sorted sets drop
			// repeats, ignoring case.
			var hwIDs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
			var configNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var manufacturer in manufacturerMap) {
				foreach (var modelsSection in manufacturer.Value.modelsSectionMap) {
					foreach (var deviceDescriptions in modelsSection.Value.deviceDescriptionMap) {
						foreach (var deviceDescription in deviceDescriptions.Value) {
							hwIDs.Add(deviceDescriptions.Key);
							foreach (var compatibleID in deviceDescription.compatibleIds) {
								hwIDs.Add(compatibleID);
							}
							configNames.Add(deviceDescription.installSectionName);
						}
					}
				}
			}

			//----- [DEVICE_IDS]
			foreach (var hwID in hwIDs) {
				// One DeviceIds key per ID. Every key gets the same value, named after the INF
				// file.
				stringBuilder.AppendLine(Environment.NewLine + "[" + DEVICE_IDS + "\\" + hwID + "]");
				stringBuilder.AppendLine("\"" + infFileName + "\"=hex:01,FF,00,00");
			}

			//----- [DRIVER_INF_FILES]
			stringBuilder.AppendLine(Environment.NewLine + "[-" + DRIVER_INF_FILES + "\\" + infFileName + "]");
			// The "[-...]" line just before this deletes the whole key on import, so values left
			// by an earlier import do not survive next to the new ones.
			stringBuilder.AppendLine("[" + DRIVER_INF_FILES + "\\" + infFileName + "]");
			// Written as hex(7), a multi-string whose bytes are UTF-16LE; the extra ",00,00" ends
			// the list of one entry, as for Owners.
			stringBuilder.AppendLine("@=hex(7):" + stringToBytesString(deviceInfName) + ",00,00");
			stringBuilder.AppendLine("\"Active\"=\"" + deviceInfName + "\"");
			stringBuilder.Append("\"Configurations\"=hex(7):");
			// Writes every install name as one multi-string, ending with the extra terminator.
			appendStringBytesStrings(stringBuilder, configNames);

			//----- [DRIVER_PACKAGES]
			stringBuilder.AppendLine(Environment.NewLine + "[-" + DRIVER_PACKAGES + "]");
			// The package key is deleted and recreated, like DriverInfFiles.
			stringBuilder.AppendLine("[" + DRIVER_PACKAGES + "]");
			stringBuilder.AppendLine("\"Version\"=hex:" + bytesToBytesString(versionBytes));
			stringBuilder.AppendLine("\"Provider\"=\"" + expandString(version.provider) + "\"");
			// For example, a signerScore of 255 is written as dword:000000FF.
			if (signerScore != null) {
				stringBuilder.AppendLine(string.Format("\"SignerScore\"=dword:{0:X8}", signerScore));
			}
			if (statusFlags != null) {
				stringBuilder.AppendLine(string.Format("\"StatusFlags\"=dword:{0:X8}", statusFlags));
			}
			stringBuilder.AppendLine("@=\"" + infFileName + "\"");

			//----- [DRIVER_PACKAGES\Configurations]
			var targetOSVersions = new string[] { "", "nt", "ntamd64" };
			// Included INF files are parsed once and shared across all configurations in this
			// call. Services are collected by name, so a later configuration's AddService replaces
			// an earlier one of the same name.
			var includeInfMap = new SortedDictionary<string, wInf>(StringComparer.OrdinalIgnoreCase);
			var addServiceMap = new SortedDictionary<string, DDInstallService>(StringComparer.OrdinalIgnoreCase);
			foreach (var configName in configNames) {
				DDInstall ddInstall = null;
				// The bare name is tried first, then ".nt", then ".ntamd64", and the first one
				// found wins. ".ntx86" and ".ntia64" sections are never chosen here.
				foreach (var targetOS in targetOSVersions) {
					if (ddInstallMap.TryGetValue(targetOS.Length == 0 ? configName : configName + "." + targetOS, out ddInstall)) {
						break;
					}
				}
				if (ddInstall == null) {
					continue;
				}
				var configurationRootSubkey = DRIVER_PACKAGES + "\\Configurations\\" + configName;
				var deviceRegSubkey = configurationRootSubkey + "\\Device";
				var driverRegSubkey = configurationRootSubkey + "\\Driver";
				var includedInfFilesBuilder = new StringBuilder();
				var includedInfs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
				// Runs before the configuration key is written. IncludedInfs depends on the set
				// this fills, while the registry text for included INFs is held back and appended
				// after the configuration's own entries.
				appendIncludedInf(includedInfFilesBuilder, deviceRegSubkey, ddInstall, includedInfs, includeInfMap);
				stringBuilder.AppendLine(Environment.NewLine + "[" + DRIVER_PACKAGES + "\\Configurations\\" + configName + "]");
				stringBuilder.AppendLine("\"ConfigFlags\"=dword:00000000");
				stringBuilder.AppendLine("\"ConfigScope\"=dword:00000007");
				if (includedInfs.Count > 0) {
					stringBuilder.Append("\"IncludedInfs\"=hex(7):");
					appendStringBytesStrings(stringBuilder, includedInfs);
				}
				if (ddInstall.services != null) {
					if (ddInstall.services.addServices.Count > 0) {
						// Only the first AddService name becomes the Service value, even when the
						// section has several.
						stringBuilder.AppendLine("\"Service\"=\"" + ddInstall.services.addServices[0].name + "\"");
					}
					foreach (var addService in ddInstall.services.addServices) {
						addServiceMap[addService.name] = addService;
					}
				}
				if (ddInstall.hw != null) {
					// .HW AddReg entries go under Device without default-value mirroring; the main
					// section's entries go under Driver with it.
					appendAddReg(stringBuilder, ddInstall.hw.keysValues, deviceRegSubkey, false);
				}
				appendAddReg(stringBuilder, ddInstall.keysValues, driverRegSubkey, true);
				stringBuilder.Append(includedInfFilesBuilder);
			}

			//----- [DRIVER_PACKAGES\Descriptors]
			foreach (var hwID in hwIDs) {
				// Every ID gets a Descriptors key. Values come from the first manufacturer, in
				// sorted order, that lists the ID as a HWID, and from the first device under it. A
				// compatible ID that is never a HWID gets an empty key.
				stringBuilder.AppendLine(Environment.NewLine + "[" + DRIVER_PACKAGES + "\\Descriptors\\" + hwID + "]");
				foreach (var manufacturer in manufacturerMap) {
					var found = false;
					foreach (var modelsSection in manufacturer.Value.modelsSectionMap) {
						if (modelsSection.Value.deviceDescriptionMap.TryGetValue(hwID, out List<DeviceDescription> deviceDescriptions) && (deviceDescriptions.Count != 0)) {
							var deviceDescription = deviceDescriptions[0];
							stringBuilder.AppendLine("\"Configuration\"=\"" + deviceDescription.installSectionName + "\"");
							// The description and manufacturer are written in lower case,
							// unexpanded, so a %token% stays a token.
							stringBuilder.AppendLine("\"Description\"=\"" + deviceDescription.name.ToLowerInvariant() + "\"");
							stringBuilder.AppendLine("\"Manufacturer\"=\"" + manufacturer.Key.ToLowerInvariant() + "\"");
							found = true;
							break;
						}
					}
					if (found) {
						break;
					}
				}
			}

			//----- [DRIVER_PACKAGES\Strings]
			stringBuilder.AppendLine(Environment.NewLine + "[" + DRIVER_PACKAGES + "\\Strings]");
			// Keys are lower-cased. Values are escaped by the line below but not expanded.
			foreach (var kv in stringMap) {
				// In a quoted .reg string a backslash escapes, so backslashes are doubled and
				// quotes escaped.
				stringBuilder.AppendLine("\"" + kv.Key.ToLowerInvariant() + "\"=\"" + kv.Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
			}

			//----- [SERVICES]
			foreach (var kv in addServiceMap) {
				// Only services whose install section was parsed successfully are written. Others
				// are skipped without a message.
				if (kv.Value.installSection == null || kv.Value.installSection.Length == 0 || !serviceInstallMap.TryGetValue(kv.Value.installSection, out ServiceInstall serviceInstall)) {
					continue;
				}
				// These values are read as decimal; text that does not parse leaves 0.
				uint.TryParse(serviceInstall.serviceType, out uint serviceType);
				uint.TryParse(serviceInstall.errorControl, out uint errorControl);
				stringBuilder.AppendLine(Environment.NewLine + "[" + SERVICES + "\\" + kv.Value.name + "]");
				stringBuilder.AppendLine(string.Format("\"Type\"=dword:{0:X8}", serviceType));
				// Start and Tag are fixed at 0 whatever StartType said.
				stringBuilder.AppendLine("\"Start\"=dword:00000000");
				stringBuilder.AppendLine(string.Format("\"ErrorControl\"=dword:{0:X8}", errorControl));
				stringBuilder.AppendLine("\"Tag\"=dword:00000000");
				// Both %12% and %13% map to the same drivers directory. The result is written as
				// hex(2), an expandable string encoded like the multi-strings.
				var imagePath = serviceInstall.serviceBinary.Replace("%12%", "\\SystemRoot\\System32\\Drivers").Replace("%13%", "\\SystemRoot\\System32\\Drivers");
				stringBuilder.AppendLine("\"ImagePath\"=hex(2):" + stringToBytesString(imagePath));
				// The value is "@<inf file>,<raw display name>;<expanded display name>". For
				// example, "%Svc%" with Svc="Foo" gives "@x.inf,%Svc%;Foo".
				stringBuilder.AppendLine("\"DisplayName\"=\"@" + infFileName + "," + serviceInstall.displayName + ";" + expandString(serviceInstall.displayName) + "\"");
				if (serviceInstall.loadOrderGroup?.Length > 0) {
					stringBuilder.AppendLine("\"Group\"=\"" + serviceInstall.loadOrderGroup + "\"");
				}
				// The trailing ",00,00" ends a one-entry multi-string, as for the DriverInfFiles
				// default value.
				stringBuilder.AppendLine("\"Owners\"=hex(7):" + stringToBytesString(infFileName) + ",00,00");
				stringBuilder.AppendLine("\"BootFlags\"=dword:00000001");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Renders a .reg script that mirrors the parsed INF under HKLM\SYSTEM, in a key named by
		/// the code and keyName. [Version], manufacturers, install sections, services, event logs,
		/// AddReg lines and strings are stored there mostly as raw, unexpanded text. It also writes
		/// the same CurrentControlSet service keys that toRegistry1 writes. DriverHash and
		/// VersionBytes are written only when non-empty.
		/// </summary>
		public string toRegistry2(string keyName, string driverHash, byte[] versionBytes, uint? signerScore, uint? statusFlags)
		{
			var stringBuilder = new StringBuilder();
			stringBuilder.EnsureCapacity(1024 * 1024 * 8);

			stringBuilder.AppendLine("Windows Registry Editor Version 5.00");

			//----- [_SyravanCloud]
			var rootKeyName = "HKEY_LOCAL_MACHINE\\SYSTEM\\_SyravanCloud\\" + keyName;
			// Deleting the root key first makes the import replace the whole earlier mirror.
			stringBuilder.AppendLine("[-" + rootKeyName + "]");
			stringBuilder.AppendLine("[" + rootKeyName + "]");
			if (driverHash?.Length > 0) {
				stringBuilder.AppendLine("\"DriverHash\"=\"" + driverHash + "\"");
			}
			if (versionBytes?.Length > 0) {
				stringBuilder.AppendLine("\"VersionBytes\"=hex:" + bytesToBytesString(versionBytes));
			}
			if (signerScore != null) {
				stringBuilder.AppendLine(string.Format("\"SignerScore\"=dword:{0:X8}", signerScore));
			}
			if (statusFlags != null) {
				stringBuilder.AppendLine(string.Format("\"StatusFlags\"=dword:{0:X8}", statusFlags));
			}

			//----- [_SyravanCloud\Version]
			stringBuilder.AppendLine("[" + rootKeyName + "\\Version]");
			// Backslashes are doubled because a quoted .reg string treats them as escapes.
			stringBuilder.AppendLine("\"Class\"=\"" + version._class.Replace("\\", "\\\\") + "\"");
			stringBuilder.AppendLine("\"ClassGUID\"=\"" + version.classGuid.Replace("\\", "\\\\") + "\"");
			stringBuilder.AppendLine("\"DriverVer\"=\"" + version.driverVer.Replace("\\", "\\\\") + "\"");
			stringBuilder.AppendLine("\"Provider\"=\"" + version.provider.Replace("\\", "\\\\") + "\"");
			stringBuilder.AppendLine("\"Signature\"=\"" + version.signature.Replace("\\", "\\\\") + "\"");

			//----- [_SyravanCloud\Manufacturer]
			foreach (var kv in manufacturerMap) {
				stringBuilder.AppendLine("[" + rootKeyName + "\\Manufacturer\\" + kv.Key + "]");
				stringBuilder.AppendLine("\"ModelsSectionName\"=\"" + kv.Value.modelsSectionName.Replace("\\", "\\\\") + "\"");
				foreach (var kv2 in kv.Value.modelsSectionMap) {
					var targetOSVersion = kv2.Value.targetOSVersion;
					// The undecorated models section is written under a subkey named "@".
					if (targetOSVersion.Length == 0) {
						targetOSVersion = "@";
					}
					stringBuilder.AppendLine("[" + rootKeyName + "\\Manufacturer\\" + kv.Key + "\\" + targetOSVersion + "]");
					foreach (var kv3 in kv2.Value.deviceDescriptionMap) {
						// Entries without a HWID are skipped, since the empty key name cannot form
						// a subkey.
						if (kv3.Key.Length == 0) {
							continue;
						}
						foreach (var deviceDesc in kv3.Value) {
							// Every description sharing a HWID is written under the same key
							// header.
							stringBuilder.AppendLine("[" + rootKeyName + "\\Manufacturer\\" + kv.Key + "\\" + targetOSVersion + "\\" + kv3.Key + "]");
							stringBuilder.AppendLine("@=\"" + deviceDesc.name.Replace("\\", "\\\\") + "\"");
							stringBuilder.AppendLine("\"InstallSectionName\"=\"" + deviceDesc.installSectionName.Replace("\\", "\\\\") + "\"");
							if (deviceDesc.compatibleIds.Count > 0) {
								stringBuilder.AppendLine("\"CompatibleIds\"=\"" + wCommon.arrayConcatenate(deviceDesc.compatibleIds, " ", i => i.Replace("\\", "\\\\")) + "\"");
							}
						}
					}
				}
			}

			//----- [_SyravanCloud\DDInstall]
			var includeInfMap = new SortedDictionary<string, wInf>(StringComparer.OrdinalIgnoreCase);
			var addServiceMap = new SortedDictionary<string, DDInstallService>(StringComparer.OrdinalIgnoreCase);

			// Exclude values
			var excludeKeyNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { "AddReg", "BitReg", "DelReg" };
			// AddReg, BitReg and DelReg are joined into one value each, with ", " between their
			// entries. Every other key is written once per value.
			foreach (var kv in ddInstallMap) {
				stringBuilder.AppendLine("[" + rootKeyName + "\\DDInstall\\" + kv.Key + "]");
				foreach (var excludeKeyName in excludeKeyNames) {
					var joinedValues = kv.Value.keysValues.TryGetValue(excludeKeyName, out List<string> excludedValues) ? wCommon.arrayConcatenate(excludedValues, ", ") : "";
					if (joinedValues.Length > 0) {
						stringBuilder.AppendLine("\"" + excludeKeyName + "\"=\"" + joinedValues.Replace("\\", "\\\\") + "\"");
					}
				}
				foreach (var keysValue in kv.Value.keysValues) {
					if (excludeKeyNames.Contains(keysValue.Key)) {
						continue;
					}
					foreach (var value in keysValue.Value) {
						stringBuilder.AppendLine("\"" + keysValue.Key + "\"=\"" + value.Replace("\\", "\\\\") + "\"");
					}
				}

				//----- [_SyravanCloud\DDInstall\HW]
				if (kv.Value.hw?.keysValues.Count > 0) {
					// The HW key is written only when the .HW section exists and has at least one
					// key.
					stringBuilder.AppendLine("[" + rootKeyName + "\\DDInstall\\" + kv.Key + "\\HW]");
					foreach (var excludeKeyName in excludeKeyNames) {
						var joinedValues = kv.Value.hw.keysValues.TryGetValue(excludeKeyName, out List<string> excludedValues) ? wCommon.arrayConcatenate(excludedValues, ", ") : "";
						if (joinedValues.Length > 0) {
							stringBuilder.AppendLine("\"" + excludeKeyName + "\"=\"" + joinedValues.Replace("\\", "\\\\") + "\"");
						}
					}
					foreach (var keysValue in kv.Value.hw.keysValues) {
						if (excludeKeyNames.Contains(keysValue.Key)) {
							continue;
						}
						foreach (var value in keysValue.Value) {
							stringBuilder.AppendLine("\"" + keysValue.Key + "\"=\"" + value.Replace("\\", "\\\\") + "\"");
						}
					}
				}

				//----- [_SyravanCloud\DDInstall\HW\_includes]
				var builder = new StringBuilder();
				var includedInfs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
				// Included INF registry entries go under an "_includes" subkey of HW, with the
				// same parsing cache and recursion as in toRegistry1.
				appendIncludedInf(builder, rootKeyName + "\\DDInstall\\" + kv.Key + "\\HW\\_includes", kv.Value, includedInfs, includeInfMap);
				if (includedInfs.Count > 0) {
					stringBuilder.AppendLine("\"_includes\"=\"" + wCommon.arrayConcatenate(includedInfs, ", ").Replace("\\", "\\\\") + "\"");
				}
				if (builder.Length > 0) {
					// Trim drops the blank line that appendAddReg puts before each key header.
					stringBuilder.AppendLine(builder.ToString().Trim());
				}

				//----- [_SyravanCloud\DDInstall\Services]
				if (kv.Value.services?.keysValues.Count > 0) {
					stringBuilder.AppendLine("[" + rootKeyName + "\\DDInstall\\" + kv.Key + "\\Services]");
					foreach (var keysValue in kv.Value.services.keysValues) {
						foreach (var value in keysValue.Value) {
							stringBuilder.AppendLine("\"" + keysValue.Key + "\"=\"" + value.Replace("\\", "\\\\") + "\"");
						}
					}
					// Services from every install section are collected by name for the
					// CurrentControlSet pass below. A later install section wins on a repeated
					// name.
					foreach (var addService in kv.Value.services.addServices) {
						addServiceMap[addService.name] = addService;
					}
				}
			}

			//----- [_SyravanCloud\ServiceInstall]
			foreach (var kv in serviceInstallMap) {
				stringBuilder.AppendLine("[" + rootKeyName + "\\ServiceInstall\\" + kv.Key + "]");
				if (kv.Value.displayName?.Length > 0) {
					stringBuilder.AppendLine("\"DisplayName\"=\"" + kv.Value.displayName.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.description?.Length > 0) {
					stringBuilder.AppendLine("\"Description\"=\"" + kv.Value.description.Replace("\\", "\\\\") + "\"");
				}
				// These four are written without a null check, because parse stores only entries
				// where they are non-empty.
				stringBuilder.AppendLine("\"ServiceType\"=\"" + kv.Value.serviceType.Replace("\\", "\\\\") + "\"");
				stringBuilder.AppendLine("\"StartType\"=\"" + kv.Value.startType.Replace("\\", "\\\\") + "\"");
				stringBuilder.AppendLine("\"ErrorControl\"=\"" + kv.Value.errorControl.Replace("\\", "\\\\") + "\"");
				stringBuilder.AppendLine("\"ServiceBinary\"=\"" + kv.Value.serviceBinary.Replace("\\", "\\\\") + "\"");
				if (kv.Value.startName?.Length > 0) {
					stringBuilder.AppendLine("\"StartName\"=\"" + kv.Value.startName.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.addReg?.Length > 0) {
					stringBuilder.AppendLine("\"AddReg\"=\"" + kv.Value.addReg.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.delReg?.Length > 0) {
					stringBuilder.AppendLine("\"DelReg\"=\"" + kv.Value.delReg.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.bitReg?.Length > 0) {
					stringBuilder.AppendLine("\"BitReg\"=\"" + kv.Value.bitReg.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.loadOrderGroup?.Length > 0) {
					stringBuilder.AppendLine("\"LoadOrderGroup\"=\"" + kv.Value.loadOrderGroup.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.dependencies?.Length > 0) {
					stringBuilder.AppendLine("\"Dependencies\"=\"" + kv.Value.dependencies.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.security?.Length > 0) {
					stringBuilder.AppendLine("\"Security\"=\"" + kv.Value.security.Replace("\\", "\\\\") + "\"");
				}
			}

			//----- [SYSTEM\CurrentControlSet\Services]
			foreach (var kv in addServiceMap) {
				// Same service key output as toRegistry1, but without the blank lines between
				// keys.
				if (kv.Value.installSection == null || kv.Value.installSection.Length == 0 || !serviceInstallMap.TryGetValue(kv.Value.installSection, out ServiceInstall serviceInstall)) {
					continue;
				}
				uint.TryParse(serviceInstall.serviceType, out uint serviceType);
				uint.TryParse(serviceInstall.errorControl, out uint errorControl);
				stringBuilder.AppendLine("[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + kv.Value.name + "]");
				stringBuilder.AppendLine(string.Format("\"Type\"=dword:{0:X8}", serviceType));
				stringBuilder.AppendLine("\"Start\"=dword:00000000");
				stringBuilder.AppendLine(string.Format("\"ErrorControl\"=dword:{0:X8}", errorControl));
				stringBuilder.AppendLine("\"Tag\"=dword:00000000");
				var imagePath = serviceInstall.serviceBinary.Replace("%12%", "\\SystemRoot\\System32\\Drivers").Replace("%13%", "\\SystemRoot\\System32\\Drivers");
				stringBuilder.AppendLine("\"ImagePath\"=hex(2):" + stringToBytesString(imagePath));
				stringBuilder.AppendLine("\"DisplayName\"=\"@" + infFileName + "," + serviceInstall.displayName + ";" + expandString(serviceInstall.displayName) + "\"");
				if (serviceInstall.loadOrderGroup?.Length > 0) {
					stringBuilder.AppendLine("\"Group\"=\"" + serviceInstall.loadOrderGroup + "\"");
				}
				stringBuilder.AppendLine("\"Owners\"=hex(7):" + stringToBytesString(infFileName) + ",00,00");
				stringBuilder.AppendLine("\"BootFlags\"=dword:00000001");
			}

			//----- [_SyravanCloud\EventLogInstall]
			foreach (var kv in eventLogInstallMap) {
				stringBuilder.AppendLine("[" + rootKeyName + "\\EventLogInstall\\" + kv.Key + "]");
				if (kv.Value.addReg?.Length > 0) {
					stringBuilder.AppendLine("\"AddReg\"=\"" + kv.Value.addReg.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.delReg?.Length > 0) {
					stringBuilder.AppendLine("\"DelReg\"=\"" + kv.Value.delReg.Replace("\\", "\\\\") + "\"");
				}
				if (kv.Value.bitReg?.Length > 0) {
					stringBuilder.AppendLine("\"BitReg\"=\"" + kv.Value.bitReg.Replace("\\", "\\\\") + "\"");
				}
			}

			//----- [_SyravanCloud\AddReg]
			foreach (var kv in addRegsMap) {
				var index = 0;
				foreach (var addReg in kv.Value) {
					// Each AddReg line gets a numbered subkey, with four hex digits counting from
					// 0: 0000, 0001, …, 000A.
					stringBuilder.AppendLine(string.Format("[{0}\\AddReg\\{1}\\{2:X4}]", rootKeyName, kv.Key, index++));
					stringBuilder.AppendLine("\"RegRoot\"=\"" + addReg.regRoot.Replace("\\", "\\\\") + "\"");
					if (addReg.subkey?.Length > 0) {
						stringBuilder.AppendLine("\"Subkey\"=\"" + addReg.subkey.Replace("\\", "\\\\") + "\"");
					}
					if (addReg.valueEntryName?.Length > 0) {
						stringBuilder.AppendLine("\"ValueEntryName\"=\"" + addReg.valueEntryName.Replace("\\", "\\\\") + "\"");
					}
					// Flags are omitted when empty or exactly "0". A "0x0" is still written.
					if (addReg.flags?.Length > 0 && addReg.flags != "0") {
						stringBuilder.AppendLine("\"Flags\"=\"" + addReg.flags.Replace("\\", "\\\\") + "\"");
					}
					if (addReg.value1?.Length > 0) {
						stringBuilder.AppendLine("\"Value1\"=\"" + addReg.value1.Replace("\\", "\\\\") + "\"");
					}
					if (addReg.value2?.Length > 0) {
						stringBuilder.AppendLine("\"Value2\"=\"" + addReg.value2.Replace("\\", "\\\\") + "\"");
					}
				}
			}

			//----- [_SyravanCloud\Strings]
			if (stringMap.Count > 0) {
				stringBuilder.AppendLine("[" + rootKeyName + "\\Strings]");
				foreach (var str in stringMap) {
					stringBuilder.AppendLine("\"" + str.Key + "\"=\"" + str.Value.Replace("\\", "\\\\") + "\"");
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Turns the AddReg names listed in keysValues into registry keys and values, resolving the
		/// names against this instance's addRegsMap. Only string (flags 0) and DWORD (flags
		/// 0x10001) entries are rendered; other flags and roots are dropped. Entries are merged per
		/// key and value name, so a later AddReg line for the same value replaces an earlier one,
		/// and keys and values come out sorted.
		/// </summary>
		private void appendAddReg(StringBuilder stringBuilder, Dictionary<string, List<string>> keysValues, string rootRegKey, bool createDefaults)
		{
			if (!keysValues.TryGetValue("AddReg", out var values)) {
				return;
			}
			// Full key path → value name → rendered data text. Rendered data is either a quoted
			// string or "dword:XXXXXXXX".
			var subkeys = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
			foreach (var value in values) {
				foreach (var addRegName in value.Split(',')) {
					// AddReg names with no parsed section are skipped. Such names were already
					// reported by parse.
					if (!addRegsMap.TryGetValue(addRegName.Trim(), out var addRegs)) {
						continue;
					}
					foreach (var addReg in addRegs) {
						string subkey = null;
						string key = null;
						string subvalue = null;
						bool defaultValueCheck = false;
						// HKR is relative to rootRegKey. HKLM, HKCU and HKCR become absolute
						// paths, but an empty subkey with them falls back to rootRegKey.
						if (addReg.regRoot.Equals("HKR", StringComparison.InvariantCultureIgnoreCase)) {
							subkey = addReg.subkey.Length == 0 ? rootRegKey : rootRegKey + "\\" + addReg.subkey;
						} else if (addReg.regRoot.Equals("HKLM", StringComparison.InvariantCultureIgnoreCase)) {
							subkey = addReg.subkey.Length == 0 ? rootRegKey : "HKEY_LOCAL_MACHINE\\" + addReg.subkey;
						} else if (addReg.regRoot.Equals("HKCU", StringComparison.InvariantCultureIgnoreCase)) {
							subkey = addReg.subkey.Length == 0 ? rootRegKey : "HKEY_CURRENT_USER\\" + addReg.subkey;
						} else if (addReg.regRoot.Equals("HKCR", StringComparison.InvariantCultureIgnoreCase)) {
							subkey = addReg.subkey.Length == 0 ? rootRegKey : "HKEY_CLASSES_ROOT\\" + addReg.subkey;
						} else {
							continue;
						}
						// The value name is expanded through [Strings]. A value name that ends
						// empty is dropped below, so a key's default value is never written here.
						key = expandString(addReg.valueEntryName);
						defaultValueCheck = createDefaults && key?.Equals("default", StringComparison.InvariantCultureIgnoreCase) == true;

						uint flags = parseNumber(addReg.flags);
						// For example, flags "0x00010001" or "65537" both give 0x10001, and value1
						// "0x10" renders as dword:00000010.
						switch (flags) {
						case 0:
							subvalue = "\"" + expandString(addReg.value1) + "\"";
							break;
						case 0x10001:
							subvalue = string.Format("dword:{0:X8}", parseNumber(addReg.value1));
							break;
						default:
							break;
						}
						if ((subkey?.Length > 0) && (key?.Length > 0) && (subvalue?.Length > 0)) {
							if (!subkeys.TryGetValue(subkey, out var list)) {
								subkeys[subkey] = list = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
							}
							list[key] = subvalue;
							// With createDefaults, a value named "default" is also mirrored onto
							// rootRegKey. Its name is the subkey's last segment. For example,
							// HKR,"Ndi\Params\Speed",default,0,"100" also puts "Speed"="100" on
							// rootRegKey.
							if (defaultValueCheck) {
								var defaultValue = expandString(addReg.value1);
								if (defaultValue?.Length > 0) {
									key = addReg.subkey.Substring(addReg.subkey.LastIndexOf('\\') + 1);
									subvalue = "\"" + defaultValue + "\"";
									if ((subkey?.Length > 0) && (key?.Length > 0) && (subvalue?.Length > 0)) {
										if (!subkeys.TryGetValue(rootRegKey, out list)) {
											subkeys[rootRegKey] = list = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
										}
										// The mirrored value never replaces a value already set on
										// rootRegKey under that name.
										if (!list.ContainsKey(key)) {
											list[key] = subvalue;
										}
									}
								}
							}
						}
					}
				}
			}
			// Each key header is preceded by a blank line; callers that need compact output trim
			// it.
			foreach (var kv in subkeys) {
				stringBuilder.AppendLine(Environment.NewLine + "[" + kv.Key + "]");
				foreach (var kv2 in kv.Value) {
					stringBuilder.AppendLine("\"" + kv2.Key + "\"=" + kv2.Value);
				}
			}
		}

		/// <summary>
		/// Follows a .HW section's Include and Needs values, and does nothing unless both exist.
		/// Each included INF is parsed from the Windows INF directory once per includeInfMap, and
		/// its parse errors are ignored. Each needed section name is looked up in the included INFs
		/// in Include order, and only the first INF that has it is used. That INF renders its .HW
		/// AddReg under deviceRegKey, then the search recurses into that section's own Include and
		/// Needs.
		/// </summary>
		private void appendIncludedInf(StringBuilder stringBuilder, string deviceRegKey, DDInstall ddInstall, SortedSet<string> includedInfs, SortedDictionary<string, wInf> includeInfMap)
		{
			if (ddInstall.hw == null) {
				return;
			}
			if (!ddInstall.hw.keysValues.TryGetValue("Include", out var includes)) {
				return;
			}
			if (!ddInstall.hw.keysValues.TryGetValue("Needs", out var needs)) {
				return;
			}
			foreach (var includeValue in includes) {
				var includeFileNames = includeValue.Split(',').Select(x => x.Trim()).ToArray();
				foreach (var includeFileName in includeFileNames) {
					includedInfs.Add(includeFileName);
					if (!includeInfMap.ContainsKey(includeFileName)) {
						var includeInf = new wInf();
						// The instance is cached even when parsing fails. A failed parse leaves
						// its maps empty, so its sections are simply not found.
						includeInf.parse(@"C:\Windows\INF\" + includeFileName);
						includeInfMap[includeFileName] = includeInf;
					}
				}
			}
			foreach (var needValue in needs) {
				var configNames = needValue.Split(',').Select(x => x.Trim()).ToArray();
				foreach (var configName in configNames) {
					// A trailing ".HW" is stripped so the name matches the install-section map.
					// For example, "Base.HW" is looked up as "Base".
					var installSectionName = configName.EndsWith(".HW", StringComparison.InvariantCultureIgnoreCase) ? configName.Substring(0, configName.Length - 3) : configName;
					var found = false;
					foreach (var includeValue in includes) {
						foreach (var includeName in includeValue.Split(',').Select(x => x.Trim())) {
							if (includeInfMap.TryGetValue(includeName, out wInf includeInf) && includeInf.ddInstallMap.TryGetValue(installSectionName, out DDInstall includeDDInstall)) {
								found = true;
								if (includeDDInstall.hw != null) {
									// Called on the included instance, so AddReg names resolve
									// against that file's own AddReg sections.
									includeInf.appendAddReg(stringBuilder, includeDDInstall.hw.keysValues, deviceRegKey, false);
								}
								appendIncludedInf(stringBuilder, deviceRegKey, includeDDInstall, includedInfs, includeInfMap);
								break;
							}
						}
						if (found) {
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes several strings as one REG_MULTI_SZ byte list. Each string already ends in its
		/// own 00,00, and one more 00,00 closes the list. For example, {"a","b"} gives
		/// "61,00,00,00,62,00,00,00,00,00", and an empty set gives just "00,00".
		/// </summary>
		private static void appendStringBytesStrings(StringBuilder stringBuilder, IEnumerable<string> strs)
		{
			bool first = true;
			foreach (var str in strs) {
				if (first) {
					first = false;
				} else {
					stringBuilder.Append(',');
				}
				stringBuilder.Append(stringToBytesString(str));
			}
			if (!first) {
				stringBuilder.Append(',');
			}
			stringBuilder.AppendLine("00,00");
		}

		/// <summary>
		/// Two-digit upper-case hex per byte, joined by commas; null or empty input gives "". For
		/// example, {1, 255} gives "01,FF". The capacity is two characters per byte plus the
		/// separators.
		/// </summary>
		private static string bytesToBytesString(byte[] bytes)
		{
			StringBuilder stringBuilder = new StringBuilder();
			if ((bytes != null) && (bytes.Length != 0)) {
				stringBuilder.EnsureCapacity(bytes.Length * 2 + (bytes.Length - 1));
				for (int i = 0; i < bytes.Length; ++i) {
					if (i > 0) {
						stringBuilder.Append(',');
					}
					stringBuilder.Append(string.Format("{0:X2}", bytes[i]));
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Replaces %key% tokens with [Strings] values, ignoring the key's letter case. Unknown
		/// tokens stay as written, and scanning resumes after their closing '%'. For example,
		/// "%Mfg% driver" with Mfg="Foo" becomes "Foo driver", while "%12%\x.sys" is left unchanged
		/// unless 12 is a string key.
		/// </summary>
		public string expandString(string str)
		{
			if (str == null) {
				return null;
			}
			int index = 0;
			while (index < str.Length) {
				index = str.IndexOf('%', index);
				if ((index == -1) || (index >= str.Length)) {
					break;
				}
				var next = str.IndexOf('%', index + 1);
				if (next == -1) {
					break;
				}
				var key = str.Substring(index + 1, next - index - 1);
				if (stringMap.TryGetValue(key, out string value)) {
					// Replace substitutes every occurrence of the token at once. The index then
					// skips past the inserted value, so text inside a value is not scanned again.
					str = str.Replace("%" + key + "%", value);
					index += value.Length;
				} else {
					index = next + 1;
				}
			}
			return str;
		}

		/// <summary>
		/// Reads a quoted run that starts at index with ' or ", and leaves index just past the
		/// closing quote. It returns null when index is not on a quote or the quote is never
		/// closed. There are no escapes: a doubled quote ends one run and starts the next, and the
		/// caller joins the runs.
		/// </summary>
		private static string getQuotedString(string str, ref int index)
		{
			if (str[index] != '"' && str[index] != '\'') {
				return null;
			}
			char quoteType = str[index++];
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.EnsureCapacity(str.Length - index);
			while (true) {
				if (index >= str.Length) {
					return null;
				}
				if (str[index] == quoteType) {
					++index;
					break;
				}
				stringBuilder.Append(str[index++]);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The same six characters that C treats as whitespace; Unicode spaces are not included.
		/// </summary>
		private static bool isWhitespace(char c)
		{
			switch (c) {
			case '\t':
			case '\n':
			case '\v':
			case '\f':
			case '\r':
			case ' ':
				return true;
			default:
				return false;
			}
		}

		private static void passWhitespaces(string str, ref int index)
		{
			while (index < str.Length && isWhitespace(str[index])) {
				++index;
			}
		}

		/// <summary>
		/// Splits one AddReg line on commas outside quotes and trims each field. For example,
		/// HKR,,"A, B",0,"x" gives [HKR, "", "A, B", 0, x], and "a""b" gives ab. A trailing comma
		/// adds no empty last field. It returns null when a quote is unclosed.
		/// </summary>
		private static List<string> parseAddRegLine(string line)
		{
			var fields = new List<string>();
			int i = 0;
			while (i < line.Length) {
				passWhitespaces(line, ref i);
				if (i >= line.Length) {
					break;
				}
				string field = "";
				bool inField = true;
				while (inField && i < line.Length) {
					switch (line[i]) {
					case '\0':
					inField = false;
					break;
					case ',':
					++i;
					inField = false;
					break;
					case '\'':
					case '"':
					string quotedString = getQuotedString(line, ref i);
					if (quotedString == null) {
						return null;
					}
					field += quotedString;
					break;
					default:
					field += line[i++].ToString();
					break;
					}
				}
				// Trimming after collecting also removes spaces just before a comma, e.g. "HKR ,x"
				// gives "HKR".
				fields.Add(field.Trim());
			}
			return fields;
		}

		/// <summary>
		/// Reads a lowercase "0x" prefix as hex and anything else as decimal. Null, empty or
		/// unparsable text gives 0, as does an uppercase "0X" prefix.
		/// </summary>
		private uint parseNumber(string str)
		{
			if ((str == null) || (str.Length == 0)) {
				return 0;
			}
			uint result;
			if (str.StartsWith("0x") && uint.TryParse(str.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out result)) {
				return result;
			} else if (uint.TryParse(str, out result)) {
				return result;
			}
			return 0;
		}

		/// <summary>
		/// Encodes a string as UTF-16LE bytes in .reg hex text, followed by a two-byte terminator.
		/// For example, "A" gives "41,00,00,00". The capacity allows five characters per code unit,
		/// the separators and the six-character terminator.
		/// </summary>
		private static string stringToBytesString(string str)
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (str?.Length > 0) {
				stringBuilder.EnsureCapacity(str.Length * 5 + (str.Length - 1) + 6);
				for (int i = 0; i < str.Length; i++) {
					ushort c = str[i];
					if (i > 0) {
						stringBuilder.Append(',');
					}
					// Low byte first, then high byte. For example, 'é' (U+00E9) gives "E9,00" and
					// '€' (U+20AC) gives "AC,20".
					stringBuilder.Append(string.Format("{0:X2},{1:X2}", c & 255, c >> 8));
				}
			}
			stringBuilder.Append(",00,00");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Text shown for an instance: the file name followed by the raw DriverVer.
		/// </summary>
		public override string ToString()
		{
			return infFileName + " " + version.driverVer;
		}
	}
}
