using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xaml;
using Portable.Xaml.Yaml;
using Xunit;
using XamlParseException = Portable.Xaml.XamlParseException;

namespace XamlYaml.Tests
{
	public class XamlYamlReaderTests
	{
		/// <summary>
		/// Maps the default prefix to the test assembly, x to the XAML language namespace and s to
		/// the generic collections namespace.
		/// </summary>
		const string Header = "$ns: clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests\n" +
			"$ns:x: http://schemas.microsoft.com/winfx/2006/xaml\n" +
			"$ns:s: clr-namespace:System.Collections.Generic;assembly=mscorlib\n";

		static T Load<T>(string yaml, XamlYamlReaderSettings settings = null)
		{
			return (T)XamlServices.Load(new XamlYamlReader(new StringReader(yaml), new XamlSchemaContext(), settings));
		}

		/// <summary>
		/// Renders each node as its node type plus the first non-null of Type, Member, Value or
		/// namespace prefix. Nodes with none of these show alone.
		/// </summary>
		static List<string> Nodes(string yaml, XamlYamlReaderSettings settings = null)
		{
			var reader = new XamlYamlReader(new StringReader(yaml), new XamlSchemaContext(), settings);
			var nodes = new List<string>();
			while (reader.Read())
			{
				var value = (object)reader.Type ?? (object)reader.Member ?? reader.Value ?? reader.Namespace?.Prefix;
				nodes.Add(value != null ? $"{reader.NodeType} {value}" : reader.NodeType.ToString());
			}
			return nodes;
		}

		/// <summary>
		/// Assert.Throws matches the exact type, so the reader must throw this XamlParseException
		/// and not another XamlException.
		/// </summary>
		static XamlParseException Error(string yaml, XamlYamlReaderSettings settings = null)
		{
			return Assert.Throws<XamlParseException>(() => Load<object>(yaml, settings));
		}

		[Fact]
		public void LoadsNestedObjectsFromAStream()
		{
			var yaml = Header + "$type: Person\nName: Ann\nAge: 30\nFriend:\n  Name: Bob\n";
			// Uses the stream constructor with no context or settings. The indented Friend mapping
			// becomes a nested Person.
			var person = (Person)XamlServices.Load(new XamlYamlReader(new MemoryStream(Encoding.UTF8.GetBytes(yaml))));

			Assert.Equal("Ann", person.Name);
			Assert.Equal(30, person.Age);
			Assert.Equal("Bob", person.Friend.Name);
		}

		[Fact]
		public void RootTypeComesFromATagOrTheSettings()
		{
			var context = new XamlSchemaContext();
			// With no $type, the settings' RootType types the root. The second input names the
			// root with a tag on the document marker instead.
			var settings = new XamlYamlReaderSettings { RootType = context.GetXamlType(typeof(Person)) };
			var fromSettings = (Person)XamlServices.Load(new XamlYamlReader(new StringReader("Name: Root\n"), context, settings));
			var tagged = Load<Person>("--- !Person\n$ns: clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests\nName: Tag\n");

			Assert.Equal("Root", fromSettings.Name);
			Assert.Equal("Tag", tagged.Name);
		}

		[Fact]
		public void SequencesAndMappingsFillCollectionsAndDictionaries()
		{
			// A flow sequence fills Tags and a nested mapping fills Scores. $items feeds a typed
			// collection, generic arguments go in parentheses, and $value gives a scalar root.
			var person = Load<Person>(Header + "$type: Person\nTags: [a, b]\nScores:\n  x: 1\n  y: 2\n");
			var list = Load<List<int>>(Header + "$type: s:List(x:Int32)\n$items:\n  - 1\n  - 2\n");
			var dictionary = Load<Dictionary<string, int>>(Header + "$type: s:Dictionary(x:String, x:Int32)\n$items: {a: 1}\n");

			Assert.Equal(new[] { "a", "b" }, person.Tags);
			Assert.Equal(2, person.Scores["y"]);
			Assert.Equal(new[] { 1, 2 }, list);
			Assert.Equal(1, dictionary["a"]);
			Assert.Equal(5, Load<int>(Header + "$type: x:Int32\n$value: 5\n"));
		}

		[Fact]
		public void NamesAreReferenced()
		{
			// $name registers Friend as bob, and {$ref: bob} yields that same instance.
			var person = Load<Person>(Header + "$type: Person\nFriend:\n  $name: bob\n  Name: Bob\nValue: {$ref: bob}\n");

			Assert.Same(person.Friend, person.Value);
		}

		[Fact]
		public void MarkupExtensionsInValuesAndKeys()
		{
			// The inner Join gives 'b+c, d' with its default separator. The outer one appends '-'
			// and 'a}', because the YAML escape leaves one backslash, which escapes the brace. A
			// leading '{}' keeps the rest as literal text.
			var person = Load<Person>(Header + "$type: Person\nName: '{x:Null}'\nValue: '{x:Type Person}'\nFriend:\n" +
				"  Name: \"{Join First={Join First=b, Second='c, d'}, Second = a\\\\}, Separator=-}\"\n");
			var keyed = Load<Dictionary<object, string>>(Header + "$type: s:Dictionary(x:Object, x:String)\n'{x:Type Person}': p\n'{}{x}': e\n");

			Assert.Null(person.Name);
			Assert.Equal(typeof(Person), person.Value);
			Assert.Equal("b+c, d-a}", person.Friend.Name);
			Assert.Equal("p", keyed[typeof(Person)]);
			Assert.Equal("e", keyed["{x}"]);
		}

		[Fact]
		public void TextThatIsNoMarkupExtensionStaysText()
		{
			// Most of these break one parsing rule: unknown type, unknown prefix, unknown member,
			// positional after named, missing '}' or trailing text. All but the first must come
			// back unchanged, and the first loses only its '{}' escape.
			var texts = new[] { "{}{literal}", "{not markup}", "{zz:Thing}", "{Person}", "{Join Nope=1}", "{Join Second=1, a}", "{Join a", "{Join} b" };
			var person = Load<Person>(Header + "$type: Person\nTags: [" + string.Join(", ", texts.Select(t => "'" + t + "'")) + "]\n");

			Assert.Equal(new[] { "{literal}" }.Concat(texts.Skip(1)), person.Tags);
		}

		[Fact]
		public void PositionalArgumentsComeFirstAsOneMember()
		{
			// Skip(5) passes the three namespace declarations and the Person and Value starts.
			// Both positional values, the nested x:Static object and 'b', share one
			// PositionalParameters member that precedes Separator.
			var nodes = Nodes(Header + "$type: Person\nValue: '{Join {x:Static Person.Name}, \"b\", Separator=-}'\n");

			Assert.Equal(new[]
			{
				"StartObject {clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests}JoinExtension",
				"StartMember {http://schemas.microsoft.com/winfx/2006/xaml}_PositionalParameters",
				"StartObject {http://schemas.microsoft.com/winfx/2006/xaml}StaticExtension",
				"StartMember {http://schemas.microsoft.com/winfx/2006/xaml}_PositionalParameters",
				"Value Person.Name",
				"EndMember",
				"EndObject",
				"Value b",
				"EndMember",
				"StartMember {clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests}JoinExtension.Separator",
				"Value -",
				"EndMember",
				"EndObject",
			}, nodes.Skip(5).Take(13));
		}

		[Fact]
		public void NamespacesAreDeclaredAndScopedToTheirObject()
		{
			var yaml = "$ns: clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests\n$type: Person\nFriend:\n" +
				"  $ns:q: clr-namespace:XamlYaml.Tests;assembly=XamlYaml.Tests\n  $type: q:Employee\n";
			var person = Load<Person>(yaml);

			Assert.IsType<Employee>(person.Friend);
			Assert.Contains("NamespaceDeclaration q", Nodes(yaml));
			Assert.Equal(7, Error(yaml + "Value:\n  $type: q:Person\n").LineNumber);
		}

		[Fact]
		public void TypeNamesInEachForm()
		{
			var context = new XamlSchemaContext();
			// Expects a CLR full name to resolve through LocalAssembly and prefixes to come from
			// DefaultNamespaces without $ns lines. 'Int32' alone must resolve with nothing
			// declared.
			var settings = new XamlYamlReaderSettings { LocalAssembly = typeof(Person).Assembly };
			settings.DefaultNamespaces["x"] = XamlLanguage.Xaml2006Namespace;
			settings.DefaultNamespaces["g"] = "clr-namespace:System.Collections.Generic;assembly=mscorlib";
			settings.DefaultNamespaces["t"] = "clr-namespace:XamlYaml.Tests";

			Assert.IsType<Employee>(Load<object>("$type: XamlYaml.Tests.Employee, XamlYaml.Tests\n"));
			Assert.IsType<Employee>(Load<object>("$type: XamlYaml.Tests.Employee\n", settings));
			Assert.IsType<Employee>(Load<object>("$type: t:Employee\n", settings));
			Assert.Equal(new[] { "a" }, Load<List<string>>("!g:List(x:String) [a]\n", settings));
			Assert.Equal(7, Load<int>("$type: Int32\n$value: 7\n"));
		}

		[Fact]
		public void AttachedMembersAndDirectives()
		{
			// The 'Notes.Note' key sets an attached member through Notes.SetNote, and x:Name does
			// the job of $name.
			var person = Load<Person>(Header + "$type: Person\nNotes.Note: attached\nFriend:\n  x:Name: bob\nValue: {$ref: bob}\n");

			Assert.Equal("attached", Notes.GetNote(person));
			Assert.Same(person.Friend, person.Value);
		}

		[Fact]
		public void ArgumentsListGivesOneValueEach()
		{
			var nodes = Nodes(Header + "$type: Point\nx:Arguments: [1, 2]\n");

			// Skip(4) passes the namespace declarations and StartObject Point. Each sequence item
			// is its own Value, matching Point's two-argument constructor.
			Assert.Equal(new[] { "StartMember {http://schemas.microsoft.com/winfx/2006/xaml}Arguments", "Value 1", "Value 2", "EndMember" }, nodes.Skip(4).Take(4));
		}

		[Fact]
		public void ScalarStyles()
		{
			var person = Load<Person>(Header + "$type: Person\nName: \"tab\\tx\\u0041\\x42 \\\n  joined\"\nTags:\n" +
				"  - plain\n    two lines\n  - 'it''s'\n  - |\n    literal\n     kept\n  - >-\n    folded\n    text\n\n    para\n  - !!str 12\n");

			Assert.Equal("tab\txAB joined", person.Name);
			Assert.Equal(new[] { "plain two lines", "it's", "literal\n kept\n", "folded text\npara", "12" }, person.Tags);
		}

		[Fact]
		public void DocumentMarkersCommentsDirectivesBomAndCrlf()
		{
			// Covers a BOM, a %YAML directive, the '---' and '...' markers, and comment lines and
			// trailing comments with CRLF endings, through both constructors.
			var yaml = "\uFEFF%YAML 1.2\r\n---\r\n# comment\r\n" + Header.Replace("\n", "\r\n") + "$type: Person # type\r\nName: a\r\n...\r\n";

			Assert.Equal("a", Load<Person>(yaml).Name);
			Assert.Equal("a", ((Person)XamlServices.Load(new XamlYamlReader(new MemoryStream(Encoding.UTF8.GetBytes(yaml))))).Name);
		}

		[Fact]
		public void AnchorsAliasesAndMergeKeys()
		{
			// &base anchors the first item. In the second item, <<: *base merges it and the
			// explicit Name wins. !Employee on the alias changes only the type. The flow merge
			// list takes base values while Age: 4 overrides Age.
			var list = Load<List<Person>>(Header + "$type: s:List(Person)\n$items:\n  - &base\n    Name: base\n    Age: 3\n" +
				"  - <<: *base\n    Name: merged\n  - !Employee *base\n  - {<<: [*base], Age: 4}\n");

			Assert.Equal(new[] { "base", "merged", "base", "base" }, list.Select(p => p.Name));
			Assert.Equal(new[] { 3, 3, 3, 4 }, list.Select(p => p.Age));
			Assert.Equal(new[] { typeof(Person), typeof(Person), typeof(Employee), typeof(Person) }, list.Select(p => p.GetType()));
		}

		[Fact]
		public void LineInfoIsGivenWhenAsked()
		{
			var reader = new XamlYamlReader(new StringReader(Header + "$type: Person\nName:   Ann\n"), new XamlSchemaContext(),
				new XamlYamlReaderSettings { ProvideLineInfo = true });
			// Advances to the first Value node, the 'Ann' scalar.
			while (reader.Read() && reader.NodeType != XamlNodeType.Value)
			{
			}

			Assert.True(reader.HasLineInfo);
			Assert.Equal(5, reader.LineNumber);
			Assert.Equal(9, reader.LinePosition);
			Assert.False(new XamlYamlReader(new StringReader("a: b")).HasLineInfo);
		}

		/// <summary>
		/// Positions are 1-based. End-of-input errors point past the last break, as with the
		/// unclosed quote at 2,1 and empty input at 1,1. Value errors point at the value: '$type: '
		/// is 7 characters, so Nope is at column 8, and '  $items: ' is 10, so 'a' is at 11.
		/// Duplicate keys, repeated merge keys and a second document point at the start of the
		/// offending line.
		/// </summary>
		[Theory]
		[InlineData("Name:\n\tAge: 1\n", 2, 1)]
		[InlineData("Name: 'a'\n  Age: 1\n", 2, 3)]
		[InlineData("Tags:\n  - 'a'\n   - b\n", 3, 4)]
		[InlineData("Name: a: b\n", 1, 8)]
		[InlineData("Name: a\nName: b\n", 2, 1)]
		[InlineData("Name: \"a\n", 2, 1)]
		[InlineData("Tags: [a, b\n", 2, 1)]
		[InlineData("Name: a\n---\nName: b\n", 2, 1)]
		[InlineData("# nothing\n", 2, 1)]
		[InlineData("", 1, 1)]
		[InlineData("Name: a\n<<: {a: 1}\n<<: {b: 2}\n", 3, 1)]
		[InlineData(Header + "$type: Nope\n", 4, 8)]
		[InlineData(Header + "$type: zz:Person\n", 4, 8)]
		[InlineData(Header + "$type: Person\nNope: 1\n", 5, 1)]
		[InlineData(Header + "Name: a\n", 1, 1)]
		[InlineData(Header + "$type: Person\nScores:\n  $type: s:Dictionary(x:String, x:Int32)\n", 6, 10)]
		[InlineData(Header + "$type: Person\nAge: [1]\n", 5, 6)]
		[InlineData(Header + "$type: Person\nTags:\n  $items: a\n", 6, 11)]
		public void ErrorsGiveLineAndPosition(string yaml, int line, int position)
		{
			var error = Error(yaml);

			Assert.Equal(line, error.LineNumber);
			Assert.Equal(position, error.LinePosition);
		}

		[Fact]
		public void SubclassChoosesTypesAndMembers()
		{
			// Value's mapping becomes Person because it has a Name key, and Friend's sequence goes
			// to Tags. A plain scalar where an object is expected becomes a Person named by that
			// text.
			var person = (Person)XamlServices.Load(new PersonReader(Header + "$type: Person\nValue:\n  Name: chosen\nFriend: [a]\nTags: [b]\n"));
			var text = (Person)XamlServices.Load(new PersonReader(Header + "$type: Person\nValue: text\n"));

			Assert.Equal("chosen", ((Person)person.Value).Name);
			Assert.Equal(new[] { "a" }, person.Friend.Tags);
			Assert.Equal("text", ((Person)text.Value).Name);
		}
	}
}
