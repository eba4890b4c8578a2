/*
 * Counts every element below core.Root, but not the root itself, and groups them by their
 * Data.Kind. Both ElementCount and FindCategoryByName walk the whole tree again on each call and
 * keep nothing, so each answer reflects the scheme as it is at that moment.
 */
using System.Collections.Generic;
using MasterOpc.Configurator;
using MasterOpc.Engine;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Counts the elements of the scheme below the root, in total and by kind, for the licence
	/// check. Each kind is a category.
	/// </summary>
	public class SchemeStatInfo : ISchemeStatInfo
	{
		private Core core;

		public SchemeStatInfo(Core core)
		{
			this.core = core;
		}

		public int ElementCount
		{
			get
			{
				int count = 0;
				// Each element falls in exactly one category, so this sum is the number of
				// elements under the root.
				foreach (CategoryStatInfo category in Count().Values)
					count += category.Count;
				return count;
			}
		}

		public ISchemeCategoryStatInfo FindCategoryByName(string name)
		{
			CategoryStatInfo category;
			// An unknown name leaves category null, so the method returns null.
			Count().TryGetValue(name, out category);
			return category;
		}

		private Dictionary<string, CategoryStatInfo> Count()
		{
			var categories = new Dictionary<string, CategoryStatInfo>();
			Count(core.Root, categories);
			return categories;
		}

		private void Count(ISchemeElement element, Dictionary<string, CategoryStatInfo> categories)
		{
			foreach (ISchemeElement child in element.TreeElement.ChildElements)
			{
				// Elements with no kind share one category under the empty name.
				string kind = child.Data.Kind ?? "";
				CategoryStatInfo category;
				if (!categories.TryGetValue(kind, out category))
				{
					var description = child.Data.Description as ElementDescription;
					// The display name comes from the first element of this kind met in the walk;
					// later ones don't change it.
					category = new CategoryStatInfo(kind, description != null ? description.DisplayName : kind);
					categories.Add(kind, category);
				}
				category.Count++;
				Count(child, categories);
			}
		}

		private class CategoryStatInfo : ISchemeCategoryStatInfo
		{
			public CategoryStatInfo(string name, string displayName)
			{
				Name = name;
				DisplayName = displayName;
			}

			public string Name { get; private set; }
			public string DisplayName { get; private set; }
			public int Count { get; set; }
		}
	}
}
