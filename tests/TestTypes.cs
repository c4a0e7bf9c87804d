/*
 * Test fixtures for the YAML reader: CLR types with settable, collection and dictionary
 * properties, a constructor-only type, an attached member pair, a markup extension, and a reader
 * subclass that overrides type and member choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using System.Xaml;
using Portable.Xaml.Yaml;

namespace XamlYaml.Tests
{
	public class Person
	{
		public string Name { get; set; }
		public int Age { get; set; }
		public Person Friend { get; set; }
		public object Value { get; set; }
		public List<string> Tags { get; } = new List<string>();
		public Dictionary<string, int> Scores { get; } = new Dictionary<string, int>();
	}

	public class Employee : Person
	{
	}

	/// <summary>
	/// Has no parameterless constructor, so XAML must supply constructor arguments.
	/// </summary>
	public class Point
	{
		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int X { get; }
		public int Y { get; }
	}

	/// <summary>
	/// Attached member Note, stored in one static dictionary keyed by target. GetNote throws
	/// KeyNotFoundException for a target that was never set.
	/// </summary>
	public static class Notes
	{
		public static readonly Dictionary<object, string> Values = new Dictionary<object, string>();

		public static string GetNote(object target)
		{
			return Values[target];
		}

		public static void SetNote(object target, string value)
		{
			Values[target] = value;
		}
	}

	public class JoinExtension : MarkupExtension
	{
		public object First { get; set; }
		public object Second { get; set; }
		public string Separator { get; set; } = "+";

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// With the default separator, First b and Second c give 'b+c'.
			return $"{First}{Separator}{Second}";
		}
	}

	public class PersonReader : XamlYamlReader
	{
		public PersonReader(string yaml)
			: base(new StringReader(yaml))
		{
		}

		XamlType Person => SchemaContext.GetXamlType(typeof(Person));

		/// <summary>
		/// Any mapping with a Name key becomes Person, whatever type was expected.
		/// </summary>
		protected override XamlType GetObjectType(XamlType expectedType, IList<string> propertyNames)
		{
			return propertyNames.Contains("Name") ? Person : expectedType;
		}

		protected override XamlMember GetArrayMember(XamlType expectedType, out XamlType objectType)
		{
			objectType = null;
			// Only a sequence where Person is expected maps to Person.Tags, and objectType stays
			// null.
			return expectedType == Person ? Person.GetMember("Tags") : null;
		}

		protected override XamlMember GetTextMember(XamlType expectedType, out XamlType objectType)
		{
			objectType = Person;
			// Text where object is expected becomes a Person named by that text; otherwise the
			// method returns null.
			return expectedType.UnderlyingType == typeof(object) ? Person.GetMember("Name") : null;
		}
	}
}
