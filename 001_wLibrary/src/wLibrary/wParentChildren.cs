using System.Collections.Generic;

namespace wLibrary
{
	/// <summary>
	/// A node of a parent/child tree built by wParentChildrenStatic. Implementers are also
	/// IComparable, as the children are sorted.
	/// </summary>
	public interface wParentChildren
	{
		void addChild(wParentChildren child);
		void clearChildren();
		List<wParentChildren> getChildren();
		wParentChildren getParent();
		bool isParent(wParentChildren parent);
		void setParent(wParentChildren parent);
	}
}
