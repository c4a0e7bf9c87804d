/*
 * Tree node for parsed data that holds its kind, scalar text, type name, source position, and
 * named properties or list items.
 */
using System.Collections.Generic;

namespace Portable.Xaml
{
	internal class XamlDataNode
	{
		public XamlDataKind Kind;
		public string Text;
		public string TypeName;
		public int Line;
		public int Column;
		public List<XamlDataProperty> Properties;
		public List<XamlDataNode> Items;

		/// <summary>
		/// Linear scan that returns the first property with an equal name. A null Properties list
		/// throws.
		/// </summary>
		public bool TryFind(string name, out XamlDataProperty property)
		{
			foreach (var p in Properties)
			{
				if (p.Name == name)
				{
					property = p;
					return true;
				}
			}
			property = default(XamlDataProperty);
			return false;
		}

		public XamlDataNode Clone()
		{
			// Shallow copy, so the clone shares the same lists.
			return (XamlDataNode)MemberwiseClone();
		}
	}
}
