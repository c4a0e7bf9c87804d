/*
 * Public parse error carrying message, inner exception, line and position to XamlException.
 */
using System;
using System.Xaml;

namespace Portable.Xaml
{
	public class XamlParseException : XamlException
	{
		public XamlParseException(string message, Exception innerException, int lineNumber, int linePosition)
			: base(message, innerException, lineNumber, linePosition)
		{
		}
	}
}
