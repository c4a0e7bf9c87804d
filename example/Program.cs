/*
 * Command-line sample that reads the YAML file named by the first argument into an object graph
 * through XAML services and prints it back as XAML text. Only XamlException is caught; its message
 * is printed and the exit code is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xaml;
using Portable.Xaml.Yaml;

namespace Example
{
	public class Item
	{
		public string Name { get; set; }
		public int Count { get; set; }
		public List<string> Tags { get; } = new List<string>();
		public Item Child { get; set; }
	}

	static class Program
	{
		static int Main(string[] args)
		{
			var settings = new XamlYamlReaderSettings { LocalAssembly = typeof(Program).Assembly, ProvideLineInfo = true };
			try
			{
				using (var stream = File.OpenRead(args[0]))
				{
					Console.WriteLine(XamlServices.Save(XamlServices.Load(new XamlYamlReader(stream, new XamlSchemaContext(), settings))));
				}
				return 0;
			}
			catch (XamlException e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
