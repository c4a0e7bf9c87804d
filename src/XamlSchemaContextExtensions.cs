/*
 * Finds a XAML language type by Name among XamlLanguage.AllTypes, returning the first match or
 * null.
 */
using System.Linq;
using System.Xaml;

namespace Portable.Xaml
{
	internal static class XamlSchemaContextExtensions
	{
		public static XamlType GetXamlType(this XamlSchemaContext context, string name)
		{
			return XamlLanguage.AllTypes.FirstOrDefault(t => t.Name == name);
		}
	}
}
