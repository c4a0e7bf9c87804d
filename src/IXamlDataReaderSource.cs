/*
 * Declares three hooks that pick an object type, a collection member or a text member for an
 * expected XAML type.
 */
using System.Collections.Generic;
using System.Xaml;

namespace Portable.Xaml
{
	internal interface IXamlDataReaderSource
	{
		XamlType GetObjectType(XamlType expectedType, IList<string> propertyNames);
		XamlMember GetArrayMember(XamlType expectedType, out XamlType objectType);
		XamlMember GetTextMember(XamlType expectedType, out XamlType objectType);
	}
}
