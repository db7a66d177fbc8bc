/*
 * Holds manager accounts in a static id-keyed map that callers replace through setMap, and serves
 * lookup, keyword search and display from it. Each Manager is also a tree node through
 * wParentChildren, linked to its boss by _bossId. It derives display strings from dates stored as
 * UTC ticks and from Store counts read on every access, and refreshByStore raises change events so
 * bound views read those counts again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using wLibrary;
using LiteDB;

namespace ObvaZa
{
	public class Manager : IComparable, INotifyPropertyChanged, wParentChildren
	{
		// MARK: Data
		[BsonIgnore]
		public List<wParentChildren> children;
		[BsonIgnore]
		public wParentChildren parent;

		// MARK: Static
		static public IEnumerable<Manager> getListAsIEnumerable()
		{
			return map.Values;
		}

		/// <summary>
		/// Lowercases keyword, splits it on spaces and drops empty pieces. A manager matches only
		/// if every piece occurs in at least one of _id, lastLoginDateStr, nameTrimmed,
		/// registerDateStr or tel, e.g. "kim 010" needs "kim" in some field and "010" in some
		/// field. _id and tel are not lowercased, so their uppercase letters never match. Matches
		/// come back as a flat list sorted by name then _id, after wParentChildrenStatic.reset runs
		/// over all managers. A null, empty or all-space keyword returns the
		/// wParentChildrenStatic.calc result instead.
		/// </summary>
		static public ObservableCollection<Manager> getListAsObservable(string keyword)
		{
			string[] keywords = keyword?.ToLowerInvariant().Split(new char[] { ' ' }).Where(i => i.Length > 0).ToArray();
			if (keywords?.Length > 0)
			{
				wParentChildrenStatic.reset(map.Values);

				return new ObservableCollection<Manager>(map.Values
				.Where(i => keywords.All(j => ((i._id.Contains(j)) || (i.lastLoginDateStr.Contains(j)) || ((i.nameTrimmed?.Contains(j)) ?? false) || (i.registerDateStr.Contains(j)) || ((i.tel?.Contains(j)) ?? false))))
				.OrderBy(i => i.name).ThenBy(i => i._id));
			}

			return new ObservableCollection<Manager>(wParentChildrenStatic.calc(map.Values, true));
		}

		static public Manager getOne(string _id)
		{
			// A null id returns null here instead of reaching TryGetValue, which does not accept a
			// null key.
			if (_id == null || !map.TryGetValue(_id, out Manager manager))
				return null;
			return manager;
		}

		// MARK: Method
		static public void refreshByStore()
		{
			// The count strings read Store on each access, so these notifications make bound views
			// fetch fresh counts.
			foreach (Manager item in map.Values)
			{
				item.changed("storeCountStr");
				item.changed("serverCountStr");
				item.changed("clientCountStr");
				item.changed("clientLicenseCountStr");
			}
		}

		static public void setMap(Dictionary<string, Manager> map)
		{
			// Replaces the map reference itself; the passed dictionary is held, not copied, and is
			// only read through IReadOnlyDictionary here.
			Manager.map = map;
		}

		// MARK: Static Value
		static IReadOnlyDictionary<string, Manager> map = new Dictionary<string, Manager>();

		// MARK: Value
		public string _bossId { get; set; } //	보스 ID (보스를 직접 입력할 경우는 '_bossName', 보스를 매니저로 연결하는 경우는 '_bossId' 사용 - 웹)
		public string bossName { get; set; } //	보스 ID (보스를 매니저로 연결하는 경우는 '_bossId', 보스를 직접 입력할 경우는 '_bossName' 사용 - 웹)
		public long deletedDate { get; set; } //	계정 삭제 일시 ('0' 이면 삭제되지 않음)
		public string _id { get; set; } //	ID
		public long lastLoginDate { get; set; } //	최근 로그인 일시
		public string name { get; set; } //	이름
		public List<string> syravanIds { get; set; } //	솔루션 ID 목록
		public string pw { get; set; } //	비밀번호
		public long registerDate { get; set; } //	가입 일시
        public string tel { get; set; } //	전화번호
        public ManagerType type { get; set; } //	계정 종류
		public Dictionary<string, int> unitCostMap { get; set; } //	제품별 비용 - Key: 제품명, Value: 비용

		public string bossNameTrimmed => bossName?.Replace(" ", "").ToLowerInvariant();
		/// <summary>
		/// Walks up the _bossId chain through getOne, appending each boss's nameTrimmed and a
		/// space, and stops at a null id or an id missing from the map; a manager under boss "B"
		/// who is under boss "C" yields "b c " with a trailing space.
		/// </summary>
		public string bossNamesTrimmed
		{
			get
			{
				var stringBuilder = new System.Text.StringBuilder();

				string bossId = this._bossId;
				while (bossId != null)
				{
					Manager boss = getOne(bossId);
					if (boss == null)
						break;

					stringBuilder.Append(boss.nameTrimmed);
					stringBuilder.Append(' ');

					bossId = boss._bossId;
				}

				return stringBuilder.ToString();
			}
		}
		/// <summary>
		/// Each count is asked of Store on every read; nothing is cached.
		/// </summary>
		public int clientCount => Store.getClientCountByManagerId(_id);
		public int clientLicenseCount => Store.getClientLicenseCountByManagerId(_id);
		public string clientCountStr => clientCount.ToString();
		public string clientLicenseCountStr => clientLicenseCount.ToString();
		/// <summary>
		/// Dates are UTC ticks shown in local time; 0 means unset and shows "-".
		/// </summary>
		public string deletedDateStr => (deletedDate == 0) ? "-" : new DateTime(deletedDate, DateTimeKind.Utc).ToLocalTime().dateTimeToDateString();
		public bool isDeleted => deletedDate != 0;
		public string lastLoginDateStr => (lastLoginDate == 0) ? "-" : new DateTime(lastLoginDate, DateTimeKind.Utc).ToLocalTime().dateTimeToString(false);
		public string nameIdStr => name + " (" + _id + ")";
		public string nameTrimmed => name?.Replace(" ", "").ToLowerInvariant();
		public string syravanIdsStr => wCommon.arrayConcatenate<string>(syravanIds, ", ", null);
		public string registerDateStr => (registerDate == 0) ? "-" : new DateTime(registerDate, DateTimeKind.Utc).ToLocalTime().dateTimeToDateString();
		public int serverCount => Store.getServerCountByManagerId(_id);
		public string serverCountStr => serverCount.ToString();
		public int storeCount => Store.getCountByManagerId(_id);
		public string storeCountStr => storeCount.ToString();
		public string typeStr => type switch
		{
			ManagerType.None => "업체",
			ManagerType.Monitor => "사장",
			_ => "?",
		};

		// MARK: override
		public override string ToString()
		{
			return name + " (" + _id + ")";
		}

		// MARK: IComparable 구현
		public int CompareTo(object obj)
		{
			Manager manager = (Manager)obj;

			if (this == manager)
				return 0;

			// A record with no name sorts first, as it does in the search.
			int result = string.Compare(name, manager.name);
			if (result != 0)
				return result;

			// Equal names are ordered by _id, the same tie-break the search uses.
			return _id.CompareTo(manager._id);
		}

		// MARK: INotifyPropertyChanged 구현
		public event PropertyChangedEventHandler PropertyChanged;
		public void changed(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		// MARK: wParentChildren 구현
		public void addChild(wParentChildren child)
		{
			children.Add(child);
		}

		public void clearChildren()
		{
			children = new List<wParentChildren>();
		}

		public List<wParentChildren> getChildren()
		{
			return children;
		}

		public wParentChildren getParent()
		{
			return parent;
		}

		public bool isParent(wParentChildren parent)
		{
			// Links by id only: the candidate is this manager's parent when its _id equals this
			// _bossId, and it must be a Manager.
			return _bossId == ((Manager)parent)._id;
		}

		public void setParent(wParentChildren parent)
		{
			this.parent = parent;
		}
	}
}
