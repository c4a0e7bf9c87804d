/*
 * One XAML node to emit, with its value and source position.
 */
using System.Xaml;

namespace Portable.Xaml
{
	internal struct XamlDataNodeInfo
	{
		public XamlNodeType NodeType;
		public object Value;
		public int Line;
		public int Column;
	}
}
