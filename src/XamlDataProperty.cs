/*
 * Named property of a data node, with its value node and position.
 */
namespace Portable.Xaml
{
	internal struct XamlDataProperty
	{
		public string Name;
		public XamlDataNode Value;
		public int Line;
		public int Column;
	}
}
