/*
 * XAML reader settings plus an optional root type and a prefix-to-namespace map. Instance is a
 * shared default.
 */
using System.Collections.Generic;
using System.Xaml;

namespace Portable.Xaml.Yaml
{
	public class XamlYamlReaderSettings : XamlReaderSettings
	{
		internal static readonly XamlYamlReaderSettings Instance = new XamlYamlReaderSettings();

		public XamlType RootType { get; set; }

		public IDictionary<string, string> DefaultNamespaces { get; } = new Dictionary<string, string>();
	}
}
