/*
 * Parses markup extension text such as {Join First=b, Second='c, d'} into an extension XamlType
 * and an ordered argument list, and recurses for nested braces. A single cursor walks the text.
 * Nested parsers share that text and hand their cursor back. Names resolve through the namespace
 * resolver and the schema context, and every syntax or lookup problem raises a XamlParseException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xaml;
using System.Xaml.Schema;

namespace Portable.Xaml
{
	internal class ParsedMarkupExtensionInfo
	{
		private readonly string _text;
		private readonly IXamlNamespaceResolver _resolver;
		private readonly XamlSchemaContext _context;
		private int _pos;

		public ParsedMarkupExtensionInfo(string text, IXamlNamespaceResolver resolver, XamlSchemaContext context)
		{
			_text = text;
			_resolver = resolver;
			_context = context;
		}

		public XamlType Type { get; private set; }

		public List<KeyValuePair<XamlMember, object>> Arguments { get; } = new List<KeyValuePair<XamlMember, object>>();

		/// <summary>
		/// Gives -1 past the end, which no delimiter test matches.
		/// </summary>
		private int Ch => _pos < _text.Length ? _text[_pos] : -1;

		public void Parse()
		{
			_pos = 0;
			ParseExtension();
			// Only whitespace may follow the closing brace, so '{Join} b' fails here.
			SkipSpaces();
			if (Ch != -1)
				throw CreateException("Unexpected text after the markup extension");
		}

		private void ParseExtension()
		{
			// Steps over the opening brace at the cursor.
			_pos++;
			SkipSpaces();
			var start = _pos;
			while (Ch != -1 && Ch != '}' && Ch != ',' && !char.IsWhiteSpace((char)Ch))
				_pos++;
			// The name runs to whitespace, ',' or '}', so '{x:Null}' gives 'x:Null'.
			Type = LookupType(_text.Substring(start, _pos - start));

			var positional = new List<object>();
			SkipSpaces();
			while (Ch != '}')
			{
				bool isText;
				var value = ReadValue(out isText);
				// A value followed by '=' is a member name. It must be unquoted text, and the
				// value read after the '=' belongs to that member.
				if (Ch == '=')
				{
					if (!isText)
						throw CreateException("Expected a member name before '='");
					_pos++;
					var member = Type.GetMember((string)value) ?? throw CreateException($"Unknown member '{value}' in '{Type}'");
					Arguments.Add(new KeyValuePair<XamlMember, object>(member, ReadValue(out isText)));
				}
				else if (Arguments.Count > 0)
				{
					// Once a named argument is stored, a bare value fails, so '{Join Second=1, a}'
					// is rejected.
					throw CreateException("Positional arguments must come before named arguments");
				}
				else
				{
					positional.Add(value);
				}

				// Each argument ends at ',' or '}'. End of text surfaces as an error from
				// ReadChar.
				if (Ch == ',')
					_pos++;
				else if (Ch != '}')
					throw CreateException("Expected ',' or '}'");
			}
			_pos++;

			// All positional values go first as one PositionalParameters entry holding the list.
			// For example, '{Join a, b, Separator=-}' yields [Positional [a, b], Separator -].
			if (positional.Count > 0)
				Arguments.Insert(0, new KeyValuePair<XamlMember, object>(XamlLanguage.PositionalParameters, positional));
		}

		private object ReadValue(out bool isText)
		{
			SkipSpaces();
			isText = false;
			object value;
			if (Ch == '{')
			{
				// The nested parser starts at this brace over the same text. Its end position is
				// copied back so that parsing resumes after the inner '}'.
				var nested = new ParsedMarkupExtensionInfo(_text, _resolver, _context) { _pos = _pos };
				nested.ParseExtension();
				_pos = nested._pos;
				value = nested;
			}
			else if (Ch == '\'' || Ch == '"')
			{
				var quote = Ch;
				_pos++;
				var sb = new StringBuilder();
				while (Ch != quote)
				{
					ReadChar(sb);
				}
				_pos++;
				value = sb.ToString();
			}
			else
			{
				var sb = new StringBuilder();
				while (Ch != ',' && Ch != '=' && Ch != '}')
				{
					ReadChar(sb);
				}
				isText = true;
				// Unquoted text stops at ',', '=' or '}' and is trimmed. Quoted text keeps its
				// spaces and may contain those characters.
				value = sb.ToString().Trim();
			}
			SkipSpaces();
			return value;
		}

		private void ReadChar(StringBuilder sb)
		{
			// A backslash makes the next character literal, so 'a\}' reads as 'a}'. A trailing
			// backslash throws.
			if (Ch == '\\')
				_pos++;
			if (Ch == -1)
				throw CreateException("Expected the end of the markup extension");
			sb.Append((char)Ch);
			_pos++;
		}

		private XamlType LookupType(string typeName)
		{
			// The prefix is the part before the first colon. No colon, or a leading colon, gives
			// the empty default prefix.
			var colonIndex = typeName.IndexOf(':');
			var prefix = colonIndex > 0 ? typeName.Substring(0, colonIndex) : string.Empty;
			var localName = typeName.Substring(colonIndex + 1);
			var ns = _resolver.GetNamespace(prefix) ?? throw CreateException($"Prefix '{prefix}' is unknown in this context");

			var type = TryGetType(ns, localName);
			// When the plain name finds nothing or only an unknown type, the name plus 'Extension'
			// is tried, so 'Join' resolves to JoinExtension.
			if (type == null || type.IsUnknown)
				type = TryGetType(ns, localName + "Extension") ?? type;
			if (type == null || type.IsUnknown)
				throw CreateException($"Type '{typeName}' is unknown");
			return type;
		}

		private XamlType TryGetType(string ns, string name)
		{
			try
			{
				return _context.GetXamlType(new XamlTypeName(ns, name));
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void SkipSpaces()
		{
			while (Ch != -1 && char.IsWhiteSpace((char)Ch))
				_pos++;
		}

		private static Exception CreateException(string message)
		{
			// No position is known here, so line and column are 0.
			return new XamlParseException(message, null, 0, 0);
		}
	}
}
