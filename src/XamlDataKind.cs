/*
 * Kinds of parsed data value: object, array, null, string, number, boolean.
 */
namespace Portable.Xaml
{
	internal enum XamlDataKind
	{
		Object,
		Array,
		Null,
		String,
		Number,
		Boolean,
	}
}
