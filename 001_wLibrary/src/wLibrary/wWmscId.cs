namespace wLibrary {
	/// <summary>
	/// The id of one connection of the server link. Two ids are equal when their values are equal,
	/// so an id received again finds the same connection.
	/// </summary>
	public class wWmscId {
		public readonly long value;

		public wWmscId(long value) {
			this.value = value;
		}

		public override bool Equals(object obj) => obj is wWmscId id && id.value == this.value;

		public override int GetHashCode() => this.value.GetHashCode();

		public override string ToString() => this.value.ToString("X16");
	}
}
