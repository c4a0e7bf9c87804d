/*
 * Turns a tree of data nodes into a flat list of XAML node records (StartObject, StartMember,
 * Value, EndMember, EndObject and the like), each tagged with the source line and column. GetNodes
 * resets the output list and walks from the root through WriteValue, which picks a writer by node
 * kind; those writers call each other recursively and append through Add. Object nodes holding
 * "$ns" properties push a copied namespace scope that ResolveNamespace, type lookup and markup
 * parsing read from the top of the stack, and the scope is popped once the object's EndObject is
 * written. Strings beginning with '{' may become markup extension objects, and every error is
 * raised as a XamlParseException carrying the offending position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xaml;
using System.Xaml.Schema;

namespace Portable.Xaml
{
	internal class XamlDataNodeReader
	{
		private readonly XamlSchemaContext _context;
		private readonly IXamlDataReaderSource _source;
		private readonly Assembly _localAssembly;

		public XamlDataNodeReader(
			XamlSchemaContext context,
			IXamlDataReaderSource source,
			Assembly localAssembly,
			IEnumerable<KeyValuePair<string, string>> defaultNamespaces)
		{
			_context = context;
			_source = source;
			_localAssembly = localAssembly;
			// Seeds the base scope so the stack is never empty; ResolveNamespace and
			// NamespaceResolver call Peek on it without checking.
			_namespaces.Push(defaultNamespaces.ToDictionary(r => r.Key, r => r.Value));
		}

		/// <summary>
		/// Output buffer that every Add appends to; GetNodes replaces it on each call, so a new
		/// call starts from an empty list.
		/// </summary>
		private List<XamlDataNodeInfo> _nodes;
		/// <summary>
		/// Each object that declares namespaces pushes a full copy of the enclosing scope, so the
		/// top dictionary alone is enough for lookups and inner prefixes shadow outer ones without
		/// changing the parent's map.
		/// </summary>
		private readonly Stack<Dictionary<string, string>> _namespaces = new Stack<Dictionary<string, string>>();

		/// <summary>
		/// capacity only sizes the list up front. The root is written with no member, so it is
		/// never read-only, and a root string becomes a typed object rather than a bare value.
		/// </summary>
		public List<XamlDataNodeInfo> GetNodes(XamlDataNode root, XamlType rootType, int capacity)
		{
			_nodes = new List<XamlDataNodeInfo>(capacity);
			WriteValue(root, rootType, null);
			return _nodes;
		}

		private void Add(XamlNodeType nodeType, object value, int line, int column)
		{
			_nodes.Add(new XamlDataNodeInfo
			{
				NodeType = nodeType,
				Value = value,
				Line = line,
				Column = column,
			});
		}

		private void Add(XamlNodeType nodeType, object value, XamlDataNode node)
		{
			Add(nodeType, value, node.Line, node.Column);
		}

		/// <summary>
		/// key is non-null only for a dictionary item; each writer emits it as an x:Key member just
		/// before the item's EndObject.
		/// </summary>
		private void WriteValue(XamlDataNode node, XamlType expectedType, XamlMember member, string key = null)
		{
			switch (node.Kind)
			{
				case XamlDataKind.Object:
					WriteObject(node, expectedType, member, key);
					break;
				case XamlDataKind.Array:
					WriteArray(node, expectedType, member, key);
					break;
				case XamlDataKind.Null:
					WriteNull(node, key);
					break;

				default:
					WriteText(node, expectedType, member, key);
					break;
			}
		}

		/// <summary>
		/// Emits an x:Null object so a null can still carry a dictionary key.
		/// </summary>
		private void WriteNull(XamlDataNode node, string key)
		{
			Add(XamlNodeType.StartObject, XamlLanguage.Null, node);
			WriteKey(node, key);
			Add(XamlNodeType.EndObject, null, node);
		}

		/// <summary>
		/// A key starting with '{' is tried as a markup extension; if that yields nothing it is
		/// written as text with a leading "{}" stripped, so "{}abc" becomes the key "abc".
		/// </summary>
		private void WriteKey(XamlDataNode node, string key)
		{
			if (key == null) return;

			Add(XamlNodeType.StartMember, XamlLanguage.Key, node);
			var keyMarkup = key.Length > 0 && key[0] == '{'
				? ParseMarkup(key)
				: null;
			if (keyMarkup != null) WriteMarkup(keyMarkup, node, null);
			else Add(XamlNodeType.Value, Unescape(key), node);
			Add(XamlNodeType.EndMember, null, node);
		}

		private void WriteObject(XamlDataNode node, XamlType expectedType, XamlMember member, string key)
		{
			var pushedNamespace = false;
			// Namespace properties are handled before anything else so their declarations come
			// before StartObject and so the type and member lookups below already see the new
			// prefixes.
			foreach (var pair in node.Properties)
			{
				if (pair.Name != "$ns" && !pair.Name.StartsWith("$ns:", StringComparison.Ordinal))
					continue;
				if (pair.Value.Kind != XamlDataKind.String)
					throw CreateException("Expected a namespace string", pair.Value);
				if (!pushedNamespace)
				{
					// The scope is copied only once, even when the object declares several
					// prefixes.
					_namespaces.Push(new Dictionary<string, string>(_namespaces.Peek()));
					pushedNamespace = true;
				}
				// "$ns" and "$ns:" both map to the default (empty) prefix, and "$ns:x" maps to
				// "x".
				var prefix = pair.Name.Length > 4 ? pair.Name.Substring(4) : string.Empty;
				_namespaces.Peek()[prefix] = pair.Value.Text;
				Add(XamlNodeType.NamespaceDeclaration, new NamespaceDeclaration(pair.Value.Text, prefix), pair.Line, pair.Column);
			}

			XamlDataProperty reference;
			// A "$ref" object becomes an x:Reference whose positional parameter is the referenced
			// name; every other property of the node is ignored on this path.
			if (node.TryFind("$ref", out reference))
			{
				Add(XamlNodeType.StartObject, XamlLanguage.Reference, node);
				Add(XamlNodeType.StartMember, XamlLanguage.PositionalParameters, reference.Line, reference.Column);
				Add(XamlNodeType.Value, GetText(reference.Value), reference.Value);
				Add(XamlNodeType.EndMember, null, reference.Value);
			}
			else
			{
				var isReadOnly = false;
				XamlDataProperty type;
				XamlType xamlType;
				if (node.TryFind("$type", out type) || node.TypeName != null)
				{
					// Errors point at the "$type" value when one exists, otherwise at the node
					// itself.
					var source = type.Value ?? node;
					xamlType = LookupType(type.Value != null ? GetText(type.Value) : node.TypeName, source);
					// A read-only member can only have its existing value filled in, so naming a
					// type for it is rejected; XData is the one exception.
					if (IsReadOnly(member) && xamlType != XamlLanguage.XData)
						throw CreateException($"Cannot specify a '$type' for read only member '{member}'", source);
				}
				else
				{
					// Without an explicit type, the names of the ordinary (non-"$") properties are
					// handed to the source, which infers the type from them and from the expected
					// type.
					var names = new List<string>(node.Properties.Count);
					foreach (var p in node.Properties)
					{
						if (!p.Name.StartsWith("$", StringComparison.Ordinal))
							names.Add(p.Name);
					}
					xamlType = _source.GetObjectType(expectedType, names);
					if (xamlType == null) throw CreateException("Add a '$type' to say what type of object to create", node);
					// Read-only handling applies only to an inferred type, and then GetObject is
					// emitted so the existing instance is populated instead of a new one being
					// created.
					isReadOnly = IsReadOnly(member);
				}

				if (isReadOnly)
					Add(XamlNodeType.GetObject, null, node);
				else
					Add(XamlNodeType.StartObject, xamlType, node);

				XamlDataProperty value;
				// "$value" supplies initialization text, and "{}" unescaping applies to it.
				if (node.TryFind("$value", out value))
				{
					Add(XamlNodeType.StartMember, XamlLanguage.Initialization, value.Line, value.Column);
					Add(XamlNodeType.Value, Unescape(GetText(value.Value)), value.Value);
					Add(XamlNodeType.EndMember, null, value.Value);
				}

				XamlDataProperty items;
				var hasItems = node.TryFind("$items", out items);

				var hadItems = false;
				// Properties are written in document order; "$name" becomes x:Name, and the
				// remaining "$" keys are skipped because they were handled above or below.
				foreach (var p in node.Properties)
				{
					if (p.Name == "$name")
					{
						Add(XamlNodeType.StartMember, XamlLanguage.Name, p.Line, p.Column);
						Add(XamlNodeType.Value, GetText(p.Value), p.Value);
						Add(XamlNodeType.EndMember, null, p.Value);
					}
					else if (p.Name.StartsWith("$", StringComparison.Ordinal))
					{
						continue;
					}
					else if (xamlType.IsDictionary && !hasItems)
					{
						if (!hadItems)
						{
							Add(XamlNodeType.StartMember, XamlLanguage.Items, p.Line, p.Column);
							hadItems = true;
						}
						WriteValue(p.Value, xamlType.ItemType, XamlLanguage.Items, p.Name);
					}
					else
					{
						var propertyMember = LookupMember(xamlType, p);
						Add(XamlNodeType.StartMember, propertyMember, p.Line, p.Column);
						// An array assigned to x:Arguments or x:PositionalParameters is spread out
						// so each element is a separate value of the directive, not one collection
						// object.
						if (IsListDirective(propertyMember) && p.Value.Kind == XamlDataKind.Array)
						{
							foreach (var n in p.Value.Items)
								WriteValue(n, null, propertyMember);
						}
						else
						{
							WriteValue(p.Value, propertyMember.Type, propertyMember);
						}
						Add(XamlNodeType.EndMember, null, p.Value);
					}
				}

				// Closes the Items member opened lazily for key-named dictionary entries.
				if (hadItems) Add(XamlNodeType.EndMember, null, node);

				if (hasItems)
				{
					WriteItems(items, xamlType);
				}
			}

			// The key comes after all content, and the scope is popped only after EndObject so it
			// covers the whole object, key included.
			WriteKey(node, key);
			Add(XamlNodeType.EndObject, null, node);
			if (pushedNamespace) _namespaces.Pop();
		}

		private static bool IsListDirective(XamlMember member)
		{
			return member == XamlLanguage.Arguments || member == XamlLanguage.PositionalParameters;
		}

		/// <summary>
		/// An array fills any collection or dictionary; an object fills only a dictionary, with its
		/// property names used as keys. Empty input writes no Items member at all.
		/// </summary>
		private void WriteItems(XamlDataProperty items, XamlType type)
		{
			var value = items.Value;
			if (value.Kind == XamlDataKind.Array)
			{
				if (!type.IsCollection && !type.IsDictionary)
					throw CreateException($"'{type}' is not a collection", value);
				if (value.Items.Count == 0) return;
				Add(XamlNodeType.StartMember, XamlLanguage.Items, items.Line, items.Column);
				foreach (var i in value.Items)
				{
					WriteValue(i, type.ItemType, XamlLanguage.Items);
				}
				Add(XamlNodeType.EndMember, null, value);
			}
			else if (value.Kind == XamlDataKind.Object && type.IsDictionary)
			{
				if (value.Properties.Count == 0) return;
				Add(XamlNodeType.StartMember, XamlLanguage.Items, items.Line, items.Column);
				foreach (var i in value.Properties)
				{
					WriteValue(i.Value, type.ItemType, XamlLanguage.Items, i.Name);
				}
				Add(XamlNodeType.EndMember, null, value);
			}
			else
			{
				throw CreateException(type.IsDictionary ? "Expected an array or object of items" : "Expected an array of items", value);
			}
		}

		/// <summary>
		/// A non-directive member without a public setter is treated as read-only, so its existing
		/// value is reused through GetObject.
		/// </summary>
		private static bool IsReadOnly(XamlMember member)
		{
			return member != null && !member.IsDirective && !member.IsWritePublic;
		}

		/// <summary>
		/// An array node that names its own type creates that type and fills its items. Otherwise
		/// the expected type decides what happens: a collection receives the elements directly, and
		/// any other type needs the source to supply a member that accepts the array.
		/// </summary>
		private void WriteArray(XamlDataNode node, XamlType expectedType, XamlMember member, string key)
		{
			if (node.TypeName != null)
			{
				var xamlType = LookupType(node.TypeName, node);
				Add(XamlNodeType.StartObject, xamlType, node);
				WriteItems(new XamlDataProperty { Value = node, Line = node.Line, Column = node.Column }, xamlType);
				WriteKey(node, key);
				Add(XamlNodeType.EndObject, null, node);
			}
			else
			{
				if (expectedType == null)
					throw CreateException("Add a '$type' to say what type of collection to create", node);
				if (!expectedType.IsCollection)
				{
					XamlType xamlType;
					var arrayMember = _source.GetArrayMember(expectedType, out xamlType);
					if (arrayMember == null)
						throw CreateException($"An array can't be used for '{expectedType}'", node);
					// Wraps the array in an object of the type the source gave, or the member's
					// declaring type if it gave none. The recursion below gets no key because the
					// key belongs on this outer object.
					Add(XamlNodeType.StartObject, xamlType ?? arrayMember.DeclaringType, node);
					Add(XamlNodeType.StartMember, arrayMember, node);
					WriteArray(node, arrayMember.Type, arrayMember, null);
					Add(XamlNodeType.EndMember, null, node);
					WriteKey(node, key);
					Add(XamlNodeType.EndObject, null, node);
				}
				else
				{
					// For a settable-less real property the existing collection is appended to via
					// GetObject; directives such as Items get a new collection object.
					if (member != null && !member.IsDirective)
					{
						Add(XamlNodeType.GetObject, null, node);
					}
					else
					{
						Add(XamlNodeType.StartObject, expectedType, node);
					}

					if (node.Items.Count > 0)
					{
						Add(XamlNodeType.StartMember, XamlLanguage.Items, node);
						foreach (var n in node.Items)
							WriteValue(n, expectedType.ItemType, XamlLanguage.Items);
						Add(XamlNodeType.EndMember, null, node);
					}

					WriteKey(node, key);
					Add(XamlNodeType.EndObject, null, node);
				}
			}
		}

		private void WriteText(XamlDataNode node, XamlType expectedType, XamlMember member, string key)
		{
			var text = node.Text;
			// A leading "{}" escapes the brace, so "{}{abc}" is written as the text "{abc}". Other
			// text starting with '{' that does not parse as a markup extension is kept as it is.
			if (node.Kind == XamlDataKind.String && text.Length > 0 && text[0] == '{')
			{
				if (text.Length > 1 && text[1] == '}')
				{
					text = text.Substring(2);
				}
				else
				{
					var parsedInfo = ParseMarkup(text);
					if (parsedInfo != null)
					{
						WriteMarkup(parsedInfo, node, key);
						return;
					}
				}
			}

			var xamlType = node.TypeName != null ? LookupType(node.TypeName, node) : null;

			XamlType memberType = null;
			XamlMember initMember = null;
			// Only untyped strings with a known expected type ask the source for a member that
			// takes the text.
			if (xamlType == null && node.Kind == XamlDataKind.String && expectedType != null)
			{
				initMember = _source.GetTextMember(expectedType, out memberType);
			}

			if (initMember != null)
			{
				Add(XamlNodeType.StartObject, memberType ?? initMember.DeclaringType, node);
				Add(XamlNodeType.StartMember, initMember, node);
				Add(XamlNodeType.Value, text, node);
				Add(XamlNodeType.EndMember, null, node);
			}
			else if (xamlType != null || key != null || member == null)
			{
				xamlType = xamlType ?? expectedType;
				if (xamlType == null)
					throw CreateException(key != null ? "Unknown type for dictionary item" : "Add a '$type' to say what type of value to create", node);
				Add(XamlNodeType.StartObject, xamlType, node);
				Add(XamlNodeType.StartMember, XamlLanguage.Initialization, node);
				Add(XamlNodeType.Value, text, node);
				Add(XamlNodeType.EndMember, null, node);
			}
			else
			{
				// Otherwise the bare text is left for the enclosing member to convert. No object
				// was opened here, so it returns before the key and EndObject are written.
				Add(XamlNodeType.Value, text, node);
				return;
			}

			WriteKey(node, key);
			Add(XamlNodeType.EndObject, null, node);
		}

		private static string Unescape(string text)
		{
			if (!text.StartsWith("{}", StringComparison.Ordinal)) return text;
			return text.Substring(2);
		}

		/// <summary>
		/// Returns null when the text names an unknown type or a type that is not a markup
		/// extension, or when parsing throws a XamlParseException; callers then treat the string as
		/// literal text. Prefixes resolve against the current scope.
		/// </summary>
		private ParsedMarkupExtensionInfo ParseMarkup(string text)
		{
			try
			{
				var info = new ParsedMarkupExtensionInfo(text, new NamespaceResolver(this), _context);
				info.Parse();
				return info.Type.IsUnknown || !info.Type.IsMarkupExtension ? null : info;
			}
			catch (XamlParseException)
			{
				return null;
			}
		}

		private void WriteMarkup(ParsedMarkupExtensionInfo info, XamlDataNode node, string key)
		{
			Add(XamlNodeType.StartObject, info.Type, node);
			// Each argument becomes a member holding one value or, when it is a List<object>,
			// several values; nested extensions recurse without a key.
			foreach (var pair in info.Arguments)
			{
				Add(XamlNodeType.StartMember, pair.Key, node);
				var values = pair.Value as List<object> ?? new List<object> { pair.Value };
				foreach (var value in values)
				{
					var nestedInfo = value as ParsedMarkupExtensionInfo;
					if (nestedInfo != null)
					{
						WriteMarkup(nestedInfo, node, null);
					}
					else
					{
						Add(XamlNodeType.Value, value, node);
					}
				}
				Add(XamlNodeType.EndMember, null, node);
			}
			WriteKey(node, key);
			Add(XamlNodeType.EndObject, null, node);
		}

		/// <summary>
		/// Only scalar kinds have text; objects, arrays and nulls are rejected at their own
		/// position.
		/// </summary>
		private string GetText(XamlDataNode node)
		{
			if (node.Kind == XamlDataKind.Object || node.Kind == XamlDataKind.Array || node.Kind == XamlDataKind.Null)
				throw CreateException("Expected a string", node);
			return node.Text;
		}

		private string ResolveNamespace(string prefix)
		{
			// A clr-namespace without ";" is tied to the local assembly, so "clr-namespace:A.B"
			// becomes "clr-namespace:A.B;assembly=" followed by that assembly's name. An unknown
			// prefix yields null.
			if (_namespaces.Peek().TryGetValue(prefix, out var ns))
			{
				if (_localAssembly != null && ns.StartsWith("clr-namespace:", StringComparison.Ordinal) && ns.IndexOf(';') == -1)
				{
					ns += ";assembly=" + _localAssembly.GetName().Name;
				}
				return ns;
			}
			return null;
		}

		private XamlType LookupType(string typeName, XamlDataNode node)
		{
			try
			{
				return FindType(typeName, node);
			}
			catch (Exception e) when (!(e is XamlException) || ((XamlException)e).LineNumber <= 0)
			{
				throw new XamlParseException($"Type '{typeName}' is unknown", e, node.Line, node.Column);
			}
		}

		private static readonly char[] TypeArgumentChars = { '(', '[' };

		private XamlType FindType(string typeName, XamlDataNode node)
		{
			var typeParameterIndex = typeName.IndexOfAny(TypeArgumentChars);
			var assemblyPart = typeName.IndexOf(',');
			// A '(' or '[' before any comma means generic arguments, so the whole name goes
			// through XamlTypeName parsing with the current prefixes.
			if (typeParameterIndex > 0 && (assemblyPart < 0 || typeParameterIndex < assemblyPart))
			{
				XamlTypeName.TryParse(typeName, new NamespaceResolver(this), out var xamlTypeName);
				var xt = xamlTypeName != null ? _context.GetXamlType(xamlTypeName) : null;
				return Verify(xt, typeName, node);
			}

			string namespaceUri;
			string localName;
			var colonIndex = typeName.IndexOf(':');

			// Assembly-qualified or dotted names without a colon map to a CLR namespace. For
			// example, "A.B.C, Lib" gives local name "C" in "clr-namespace:A.B;assembly=Lib";
			// without an assembly part the local assembly is used when one is set.
			if (assemblyPart > 0 || (colonIndex < 0 && typeName.IndexOf('.') > 0))
			{
				var type = assemblyPart > 0 ? typeName.Substring(0, assemblyPart).Trim() : typeName;
				var nameIndex = type.LastIndexOf('.');
				localName = type.Substring(nameIndex + 1);
				namespaceUri = "clr-namespace:" + (nameIndex > 0 ? type.Substring(0, nameIndex) : string.Empty);
				if (assemblyPart > 0)
				{
					namespaceUri += ";assembly=" + typeName.Substring(assemblyPart + 1).Trim();
				}
				else if (_localAssembly != null)
				{
					namespaceUri += ";assembly=" + _localAssembly.GetName().Name;
				}
			}
			else
			{
				var prefix = colonIndex > 0 ? typeName.Substring(0, colonIndex) : string.Empty;
				localName = colonIndex > 0 ? typeName.Substring(colonIndex + 1) : typeName;

				// Plain or prefixed names resolve through the namespace stack. When the prefix is
				// unknown, only an unprefixed name gets a second try as a direct schema-context
				// lookup.
				namespaceUri = ResolveNamespace(prefix);
				if (namespaceUri == null)
				{
					// try unprefixed primitive type
					var primitive = colonIndex < 0 ? _context.GetXamlType(typeName) : null;
					return primitive ?? throw CreateException($"Prefix '{prefix}' is unknown in this context", node);
				}
			}

			var result = _context.GetXamlType(new XamlTypeName(namespaceUri, localName));
			// Retries with the "Extension" suffix, so "Foo" can find "FooExtension"; if that also
			// fails, the first result is kept for Verify to reject.
			if (result == null || result.IsUnknown)
				result = _context.GetXamlType(new XamlTypeName(namespaceUri, localName + "Extension")) ?? result;
			return Verify(result, typeName, node);
		}

		private static XamlType Verify(XamlType type, string typeName, XamlDataNode node)
		{
			if (type == null || type.IsUnknown)
				throw CreateException($"Type '{typeName}' is unknown", node);
			return type;
		}

		/// <summary>
		/// Resolves "prefix:name", "Owner.Member" and plain names to a member of the given type, or
		/// throws at the property's position.
		/// </summary>
		private XamlMember LookupMember(XamlType type, XamlDataProperty property)
		{
			var name = property.Name;
			var prefixIndex = name.IndexOf(':');
			string ns = null;
			if (prefixIndex > 0)
			{
				var prefix = name.Substring(0, prefixIndex);
				ns = ResolveNamespace(prefix) ?? throw CreateException($"Prefix '{prefix}' is unknown in this context", property);
				name = name.Substring(prefixIndex + 1);
			}

			XamlMember xm = null;
			var dotIndex = name.IndexOf('.');
			if (dotIndex > 0)
			{
				var parentName = name.Substring(0, dotIndex);
				var localName = name.Substring(dotIndex + 1);
				// With a prefix the owner type is looked up directly and may come back null or
				// unknown; without one, LookupType throws for an unknown owner.
				var parentType = ns != null ? _context.GetXamlType(new XamlTypeName(ns, parentName)) : LookupType(parentName, property.Value);
				xm = parentType?.GetAttachableMember(localName);
				// When no attachable member exists, an ordinary member of the owner type is
				// allowed if the object's type is assignable to it.
				if (xm == null && parentType != null && type.CanAssignTo(parentType))
				{
					xm = parentType.GetMember(localName);
				}
			}
			else if (ns != null)
			{
				// Names in the XAML language namespace must match a known directive, otherwise the
				// null result produces the error below; names in any other namespace become ad hoc
				// directives.
				if (ns == "http://schemas.microsoft.com/winfx/2006/xaml")
				{
					// find Xaml directives
					xm = FindDirective(name);
				}
				else
				{
					xm = new XamlDirective(ns, name);
				}
			}
			else
			{
				// try property first then attached member
				xm = type.GetMember(name) ?? type.GetAttachableMember(name);
			}

			if (xm == null)
				throw CreateException($"Could not find member '{property.Name}' in type '{type}'", property);
			return xm;
		}

		/// <summary>
		/// Linear scan by name; returns null when no directive matches.
		/// </summary>
		private static XamlDirective FindDirective(string name)
		{
			foreach (var xd in XamlLanguage.AllDirectives)
				if (xd.Name == name) return xd;
			return null;
		}

		/// <summary>
		/// Returns instead of throwing so callers can use it in throw expressions.
		/// </summary>
		private static Exception CreateException(string message, XamlDataNode node)
		{
			return new XamlParseException(message, null, node.Line, node.Column);
		}

		private static Exception CreateException(string message, XamlDataProperty property)
		{
			return new XamlParseException(message, null, property.Line, property.Column);
		}

		/// <summary>
		/// Adapter that lets the markup parser and XamlTypeName parsing read prefixes from the
		/// reader's top scope at the moment they ask.
		/// </summary>
		private class NamespaceResolver : IXamlNamespaceResolver
		{
			private readonly XamlDataNodeReader _reader;
			public NamespaceResolver(XamlDataNodeReader reader)
			{
				_reader = reader;
			}

			public string GetNamespace(string prefix)
			{
				// A null prefix is treated as the default (empty) prefix.
				return _reader.ResolveNamespace(prefix ?? string.Empty);
			}

			public IEnumerable<NamespaceDeclaration> GetNamespacePrefixes()
			{
				// Each prefix's value goes through ResolveNamespace, so bare clr-namespace values
				// come back with the local assembly appended.
				return _reader._namespaces.Peek().Select(r => new NamespaceDeclaration(_reader.ResolveNamespace(r.Key), r.Key));
			}
		}
	}
}
