/*
 * Marker attribute with no members, applicable only to classes.
 */
using System;

namespace Portable.Xaml
{
	[AttributeUsage(AttributeTargets.Class)]
	internal sealed class EnhancedXamlAttribute : Attribute
	{
	}
}
