// Stand-in for the mod loader's attribute: the loader adds each class marked [Mod] as a component
// on a new GameObject.
using System;

namespace spaar
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ModAttribute : Attribute
	{
		public string name, version, author;

		public ModAttribute(string name)
		{
			this.name = name;
		}
	}
}
