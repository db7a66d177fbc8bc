/*
 * Rebuilds a tree from a flat set of wParentChildren items and returns it flattened depth-first,
 * each parent followed by its descendants. Links are cleared first; then each item takes the first
 * item for which isParent holds as its parent, and items without one become roots. Pairing
 * compares every item with every other. With sort, the roots and each child list are sorted in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace wLibrary
{
	public class wParentChildrenStatic
	{
		public static List<T> calc<T>(IEnumerable<T> items, bool sort = true) where T : wParentChildren
		{
			// Reset
			reset(items);

			// Link parent-children
			var rootItems = new List<T>();
			foreach(var i in items)
			{
				foreach(var j in items)
				{
					if(i.isParent(j))
					{
						i.setParent(j);
						j.addChild(i);
						break;
					}
				}

				// We found root item
				if(i.getParent() == null)
				{
					rootItems.Add(i);
				}
			}

			// Flatten parent-children items to list
			var flattenItems = new List<T>();
			Action<IEnumerable<T>> addItems = null; // 2 stage declaration to make recursive inner lambda
			addItems = (levelItems =>
			{
				foreach(var i in levelItems)
				{
					flattenItems.Add(i);

					var children = i.getChildren();
					if(children.Count == 0)
					{
						continue;
					}

					if(sort)
					{
						children.Sort();
					}

					addItems(children.Cast<T>());
				}
			});

			if(sort)
			{
				rootItems.Sort();
			}

			addItems(rootItems);

			return flattenItems;
		}

		public static void reset<T>(IEnumerable<T> items) where T : wParentChildren
		{
			foreach(var i in items)
			{
				i.clearChildren();
				i.setParent(null);
			}
		}
	}
}
