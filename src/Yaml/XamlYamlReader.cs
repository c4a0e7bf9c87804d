/*
 * Parses a single YAML document into XAML nodes. On the first Read it reads the whole TextReader,
 * normalises line breaks, and parses the text by recursive descent into a tree of XamlDataNode
 * objects, mappings, sequences and scalars, handling both block and flow syntax. The tree is then
 * handed to XamlDataNodeReader, which flattens it into a list of XamlDataNodeInfo, and each Read
 * steps through that list. All parsing shares one cursor (_text, _pos, _line, _lineStart), one
 * reused StringBuilder and the anchor table. Derived readers can steer type choice through the
 * virtual hooks, which reach XamlDataNodeReader through the nested Source adapter.
 */
using System.Xaml;

namespace Portable.Xaml.Yaml
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;

	// A YAML reader that produces XamlNodes. Also see XamlYamlReaderSettings. 
	[EnhancedXaml]
	public class XamlYamlReader : XamlReader, IXamlLineInfo
	{
		readonly TextReader _reader;
		readonly XamlSchemaContext _context;
		readonly XamlYamlReaderSettings _settings;
		/// <summary>
		/// Anchor name to the node that defined it, created on the first '&amp;'; a later anchor
		/// with the same name replaces the earlier one.
		/// </summary>
		Dictionary<string, XamlDataNode> _anchors;
		string _text;
		/// <summary>
		/// _pos indexes _text; _lineStart is the index of the first character of the current line,
		/// so column and indent come from their difference.
		/// </summary>
		int _pos, _lineStart;
		/// <summary>
		/// Scratch buffer shared by ReadPlain, ReadQuoted and ReadBlockScalar; each clears it
		/// first, so none of them may call another while it is building.
		/// </summary>
		readonly StringBuilder _sb = new StringBuilder(50);
		int _line = 1;
		/// <summary>
		/// Starts at -1 so the first Read moves to element 0.
		/// </summary>
		int _index = -1;
		List<XamlDataNodeInfo> _nodes;
		/// <summary>
		/// Running size hint for the flattened node list: two per node created and two per property
		/// added.
		/// </summary>
		int _nodeEstimate;
		XamlDataNodeInfo _current;
		bool _isEof;

		public XamlYamlReader(Stream stream)
			: this(stream, new XamlSchemaContext(), null)
		{
		}

		public XamlYamlReader(TextReader reader)
			: this(reader, new XamlSchemaContext(), null)
		{
		}

		public XamlYamlReader(TextReader reader, XamlSchemaContext context)
			: this(reader, context, null)
		{
		}

		public XamlYamlReader(Stream stream, XamlSchemaContext context)
			: this(stream, context, null)
		{
		}

		public XamlYamlReader(Stream stream, XamlSchemaContext context, XamlYamlReaderSettings settings)
			: this(new StreamReader(stream), context, settings)
		{
		}

		public XamlYamlReader(TextReader textReader, XamlSchemaContext context, XamlYamlReaderSettings settings)
		{
			// A null settings argument falls back to the shared XamlYamlReaderSettings.Instance.
			this._reader = textReader ?? throw new ArgumentNullException(nameof(textReader));
			this._context = context ?? throw new ArgumentNullException(nameof(context));
			this._settings = settings ?? XamlYamlReaderSettings.Instance;
		}

		public override bool IsEof => _isEof;
		public override XamlMember Member => _current.Value as XamlMember;
		public override NamespaceDeclaration Namespace => _current.Value as NamespaceDeclaration;
		public override XamlNodeType NodeType => _current.NodeType;
		public override XamlSchemaContext SchemaContext => _context;
		/// <summary>
		/// Type is only non-null on StartObject nodes, and Value only on Value nodes, even though
		/// _current.Value holds something for other kinds too.
		/// </summary>
		public override XamlType Type => _current.NodeType == XamlNodeType.StartObject ? _current.Value as XamlType : null;
		public override object Value => _current.NodeType ==XamlNodeType.Value ? _current.Value : null;
		public bool HasLineInfo => _settings.ProvideLineInfo;
		/// <summary>
		/// Line and column belong to the current flattened node, not to the text cursor, which has
		/// already reached the end by the time the first node is returned.
		/// </summary>
		public int LineNumber => _current.Line;
		public int LinePosition => _current.Column;

		public override bool Read()
		{
			if (_isEof)
				return false;

			// The whole document is parsed on the first call, so every syntax error surfaces as a
			// XamlParseException from the first Read.
			if (_nodes == null)
				_nodes = GetNodes();
			if (++_index < _nodes.Count)
			{
				_current = _nodes[_index];
				return true;
			}

			// Drops the list and sets the flag so later calls return false straight away instead
			// of parsing again.
			_current = default(XamlDataNodeInfo);
			_nodes = null;
			_isEof = true;
			return false;
		}

		/// <summary>
		/// Default hooks: keep the expected type and offer no array or text member.
		/// XamlDataNodeReader calls them through Source while flattening, so overrides can map YAML
		/// shapes to specific members.
		/// </summary>
		protected virtual XamlType GetObjectType(XamlType expectedType, IList<string> propertyNames)
		{
			return expectedType;
		}

		protected virtual XamlMember GetArrayMember(XamlType expectedType, out XamlType objectType)
		{
			objectType = null;
			return null;
		}

		protected virtual XamlMember GetTextMember(XamlType expectedType, out XamlType objectType)
		{
			objectType = null;
			return null;
		}

		List<XamlDataNodeInfo> GetNodes()
		{

			// "\r\n" is replaced before the lone '\r', so "a\r\nb" becomes "a\nb" rather than
			// "a\n\nb"; after this '\n' is the only line break the parser handles.
			this._text = _reader.ReadToEnd().Replace("\r\n", "\n").Replace('\r', '\n');
			if (this._text.Length > 0 && this._text[0] == 0xFEFF)
			{
				// Skips a leading byte order mark. Moving _lineStart along with it keeps the first
				// real character at column 1 and indent 0.
				this._pos = this._lineStart = 1;
			}

			var root = ReadDocument();
			var reader = new XamlDataNodeReader(_context, new Source(this), _settings.LocalAssembly,
												_settings.DefaultNamespaces);
			return reader.GetNodes(root, _settings.RootType, _nodeEstimate);
		}

		/// <summary>
		/// -1 stands for the end of the text; every character test below treats -1 as a line end.
		/// </summary>
		int Ch => _pos >= _text.Length ? -1 : _text[_pos];

		int PeekAt(int offset)
		{
			return _pos + offset >= _text.Length ? -1 : _text[_pos + offset];
		}

		/// <summary>
		/// Column is 1-based for messages; Indent is the 0-based count of characters since the line
		/// start.
		/// </summary>
		int Column => _pos - _lineStart + 1;
		int Indent => _pos - _lineStart;

		static bool IsSpace(int ch)
		{
			return ch == ' ' || ch == '\t';
		}

		static bool IsBreakOrEnd(int ch)
		{
			return ch == '\n' || ch == -1;
		}

		static bool IsSpaceOrEnd(int ch)
		{
			return IsSpace(ch) || IsBreakOrEnd(ch);
		}

		static bool IsFlowIndicator(int ch)
		{
			switch (ch)
			{
			case ',':
			case '[':
			case ']':
			case '{':
			case '}':
				return true;
			default:
				return false;
			}
		}

		bool AtLineEnd => IsBreakOrEnd(Ch);

		/// <summary>
		/// The only step that crosses a '\n' and updates the line counters; other loops use _pos++
		/// and stop before line breaks. It indexes _text directly, so it must not be called at the
		/// end.
		/// </summary>
		void Next()
		{
			if (_text[_pos] == '\n')
			{
				_line++;
				_lineStart = _pos + 1;
			}
			_pos++;
		}


		void SkipSpaces()
		{
			while (IsSpace(Ch))
				_pos++;
		}

		/// <summary>
		/// A '#' starts a comment only here, after optional spaces; the cursor is left on the '\n'
		/// or at the end.
		/// </summary>
		void SkipToLineEnd()
		{
			SkipSpaces();
			if (Ch == '#')
			{
				while (!AtLineEnd)
				{
					_pos++;
				}
			}
		}

		/// <summary>
		/// Moves past blank and comment-only lines to the first content character or the end, then
		/// rejects tab indentation on that line.
		/// </summary>
		void SkipToContent()
		{
			for (;; )
			{
				SkipToLineEnd();
				if (Ch != '\n')
					break;
				Next();
			}

			CheckIndent();
		}

		/// <summary>
		/// Only the run of spaces and tabs at the start of the line counts; as soon as another
		/// character appears before _pos, it returns. For "  \tkey" the tab at offset 2 is reported
		/// at column 3.
		/// </summary>
		void CheckIndent()
		{
			// check that there aren't tabs after spaces (indentation)
			int tabPos = -1;
			for (int i = _lineStart; i < _pos; i++)
			{
				if (_text[i] == '\t')
					tabPos = i;
				else if (_text[i] != ' ')
					return;
			}

			if (tabPos >= 0)
				throw CreateException("Tabs can't be used to indent", _line, tabPos - _lineStart + 1);
		}

		// Read a YAML document (---)
		//
		// A document ends with an explicit document marker (...). If there's another explicit document
		// marker after the first one (---), that's an error.

		bool IsDocumentMarker(char ch)
		{
			// A marker must start at column 1, be three identical characters, and be followed by a
			// space, a break or the end; "---x" is ordinary text.
			return Indent == 0 && Ch == ch && PeekAt(1) == ch && PeekAt(2) == ch && IsSpaceOrEnd(PeekAt(3));
		}

		bool IsDocumentMarker()
		{
			return IsDocumentMarker('-') || IsDocumentMarker('.');
		}

		bool IsSequenceEntry()
		{
			return Ch == '-' && IsSpaceOrEnd(PeekAt(1));
		}

		XamlDataNode ReadDocument()
		{
			SkipToContent();
			// Lines beginning with '%' at column 1 before the document starts are skipped whole.
			while (Ch == '%' && Indent == 0)
			{
				// yaml directives (%YAML and %TAG), which we just ignore
				while (!AtLineEnd)
				{
					_pos++;
				}

				SkipToContent();
			}

			// The opening '---' is optional; with no marker and no content left, the input is
			// rejected.
			if (IsDocumentMarker('-'))
			{
				_pos += 3;
			}
			else if (Ch == -1)
			{
				throw CreateException("Expected a value");
			}

			// A parent indent of -1 makes content at column 1 count as deeper than its parent.
			var root = ReadBlockNode(-1, false);

			SkipToContent();
			if (IsDocumentMarker('.'))
			{
				_pos += 3;
				SkipToContent();
			}

			// Anything left over is an error; the message tells a second document apart from stray
			// text.
			if (Ch != -1)
			{
				throw CreateException(
					IsDocumentMarker('-') ? "Only one document is supported" : "Expected the end of the document");
			}

			// An untagged null root, for example empty content, "~" or "null", is rejected. A
			// local tag such as "!Foo" has already turned a null into an empty Object, so it
			// passes.
			if (root.Kind == XamlDataKind.Null && root.TypeName == null)
			{
				throw CreateException("Expected a value", root.Line, root.Column);
			}

			return root;
		}

		XamlDataNode NewNode(XamlDataKind kind, int line, int column)
		{
			// The estimate is bumped for every node, including ones later thrown away, so it is
			// only a capacity hint.
			_nodeEstimate += 2;
			var node = new XamlDataNode { Kind = kind, Line = line, Column = column };
			if (kind == XamlDataKind.Object)
				node.Properties = new List<XamlDataProperty>();
			else if (kind == XamlDataKind.Array)
				node.Items = new List<XamlDataNode>();
			return node;
		}

		XamlDataNode ReadBlockNode(int parentIndent, bool isMappingValue)
		{
			SkipSpaces();
			// Position is taken before any anchor or tag, so an empty value is reported where its
			// properties began.
			int line = _line, column = Column;
			ReadProperties(false, out string anchor, out string tag);

			SkipToLineEnd();
			XamlDataNode node;

			// Nothing on this line after the properties: the value is on following lines, or null.
			// It is nested when it is indented deeper than the parent, or when it is a mapping
			// value followed by a '-' at the key's own indent, as in "key:" then "- a".
			if (AtLineEnd)
			{
				SkipToContent();
				int newIndent = Indent;
				if (Ch != -1 && !IsDocumentMarker() &&
					(newIndent > parentIndent || (isMappingValue && newIndent == parentIndent && IsSequenceEntry())))
				{
					// A nested value that is neither a sequence nor a mapping is a scalar that
					// starts on the next line.
					if (IsSequenceEntry())
						node = ReadBlockSequence(newIndent);
					else if (IsImplicitKey())
						node = ReadBlockMapping(newIndent);
					else
						node = ReadInlineNode(parentIndent);
				}
				else
					node = NewNode(XamlDataKind.Null, line, column); // empty; yaml null value
			}
			else if (Ch == '|' || Ch == '>')
			{
				// '|' is a literal block scalar and '>' a folded one; both are read by
				// ReadBlockScalar.
				node = ReadBlockScalar(parentIndent);
			}
			else if (!isMappingValue && IsSequenceEntry())
			{
				// not an error, apparently: "sequences can be indented at the same level as their parent node".
				node = ReadBlockSequence(Indent);
			}
			else if (!isMappingValue && IsImplicitKey())
			{
				// Lets a sequence item start a mapping on the dash line, as in "- a: 1", with the
				// mapping's indent taken from the key's column.
				node = ReadBlockMapping(Indent);
			}
			else
			{
				node = ReadInlineNode(parentIndent);
			}

			return ApplyProperties(node, anchor, tag);
		}

		XamlDataNode ReadInlineNode(int parentIndent)
		{
			XamlDataNode node;
			// Flow collections, quoted strings and aliases are read as flow nodes; after one only
			// a comment may follow on that line.
			if (Ch == '[' || Ch == '{' || Ch == '"' || Ch == '\'' || Ch == '*')
			{
				node = ReadFlowNode();
				SkipToLineEnd();
				if (!AtLineEnd)
				{
					throw CreateException($"Unexpected '{(char)Ch}' after the value");
				}
			}
			else
			{
				node = NewNode(XamlDataKind.String, _line, Column);
				node.Text = ReadPlain(parentIndent, false, false);
				node.Kind = Resolve(ref node.Text);
				// ReadPlain stops before ": ", so a colon here means text that reads as a key
				// where a value was expected.
				if (Ch == ':')
				{
					throw CreateException("Unexpected ':'; check the indent, or quote the text");
				}
			}

			return node;
		}

		/// <summary>
		/// Reads any mix of '&amp;anchor' and '!tag' before a node; if one kind appears twice, the
		/// last one wins. "!&lt;x&gt;" yields a verbatim tag "x"; "!name" keeps its leading '!', so
		/// "!!str" comes back as "!!str".
		/// </summary>
		void ReadProperties(bool inFlow, out string anchor, out string tag)
		{
			anchor = null;
			tag = null;
			while (true)
			{
				if (Ch == '&')
				{
					_pos++;
					anchor = ReadAnchorName(inFlow);
				}
				else if (Ch == '!')
				{
					_pos++;
					if (Ch == '<')
					{
						// The search for '>' is not limited to the current line.
						int i = _text.IndexOf('>', _pos);
						if (i < 0)
						{
							throw CreateException("Expected '>' to end the tag");
						}

						tag = _text.Substring(_pos + 1, i - _pos - 1);
						_pos = i + 1;
					}
					else
					{
						tag = "!" + ReadName(inFlow);
					}
				}
				else
					break;
				if (inFlow)
					SkipFlowSpace();
				else
					SkipSpaces();
			}
		}

		string ReadName(bool inFlow)
		{
			int start = _pos;
			while (!IsSpaceOrEnd(Ch) && (!inFlow || !IsFlowIndicator(Ch)))
				_pos++;
			return _text.Substring(start, _pos - start);
		}

		string ReadAnchorName(bool inFlow)
		{
			string name = ReadName(inFlow);
			if (name.Length == 0)
			{
				throw CreateException("Expected the name of the anchor");
			}

			return name;
		}

		XamlDataNode ApplyProperties(XamlDataNode node, string anchor, string tag)
		{
			// We ignore most standard tags, though we set the node type for !!str.
			if (tag != null)
			{
				// "!!str" forces a scalar to String, so an empty value with this tag becomes ""
				// rather than null. Other "!!" tags are ignored.
				if (tag == "!!str")
				{
					if (node.Kind != XamlDataKind.Object && node.Kind != XamlDataKind.Array)
					{
						node.Kind = XamlDataKind.String;
						node.Text = node.Text ?? string.Empty;
					}
				}
				else if (!tag.StartsWith("!!", StringComparison.Ordinal))
				{
					// Any other tag names a XAML type: a leading '!' is removed, so "!Button"
					// gives "Button", and a verbatim tag is kept as written. A tagged null becomes
					// an empty object of that type.
					node.TypeName = tag.StartsWith("!", StringComparison.Ordinal) ? tag.Substring(1) : tag;
					if (node.Kind == XamlDataKind.Null)
					{
						node.Kind = XamlDataKind.Object;
						node.Properties = new List<XamlDataProperty>();
					}
				}
			}

			if (anchor != null)
			{
				if (_anchors == null)
				{
					_anchors = new Dictionary<string, XamlDataNode>();
				}

				// The anchor is registered only after its node has been fully read, so an alias
				// inside the anchored node itself fails as unknown.
				_anchors[anchor] = node;
			}

			return node;
		}

		/// <summary>
		/// Decides whether the current line starts a "key: value" pair without consuming anything.
		/// For example "a: b" and "a:" are keys, while "a:b" is not, and neither is "a # c: d",
		/// because the space-'#' starts a comment.
		/// </summary>
		bool IsImplicitKey()
		{
			// This detection is a bit of a hack: it scans the current line for a ':'
			// that is followed by a space or the end of the line.

			int pos = this._pos;
			if (pos >= _text.Length)
				return false;

			char ch = _text[pos];
			// For a quoted key, finds the closing quote on the same line, stepping over backslash
			// escapes in double quotes and '' pairs in single quotes, then expects optional spaces
			// and a ':' followed by a space or the end.
			if (ch == '"' || ch == '\'')
			{
				pos++;
				for (; pos < _text.Length; pos++)
				{
					// single-line only
					if (_text[pos] == '\n')
						break;

					// pick the end by supplying a different character,
					// assuming the string is never empty, and check for escape.
					if (_text[pos] == '\\' && ch == '"')
						pos++;
					else if (_text[pos] == ch)
					{
						// skip a double quote
						if (ch == '\'' && pos + 1 < _text.Length && _text[pos + 1] == '\'')
							pos++;
						else
							break;
					}
				}

				// Steps past the closing quote before looking for the colon.
				pos++;
				for (; pos < _text.Length; pos++)
				{
					if (!IsSpace(_text[pos]))
						break;
				}

				return (pos < _text.Length) && _text[pos] == ':' && (pos + 1 >= _text.Length || IsSpaceOrEnd(_text[pos + 1]));
			}

			// Lines starting with an indicator character can't be plain keys.
			if (IsFlowIndicator(ch) || ch == '#' || ch == '&' || ch == '*' || ch == '!' || ch == '|' || ch == '>' ||
				ch == '%' || ch == '@' || ch == '`')
			{
				return false;
			}

			while (pos < _text.Length)
			{
				ch = _text[pos];
				if (ch == '\n')
					break;
				if (ch == ':')
				{
					if (pos + 1 >= _text.Length || IsSpaceOrEnd(_text[pos + 1]))
						return true;
				}
				if (ch == '#' && pos > this._pos && IsSpace(_text[pos - 1]))
					return false;
				pos++;
			}

			return false;
		}

		/// <summary>
		/// Reads "key: value" pairs at one indent until the indent drops, the text ends, a document
		/// marker appears, or a '-' shows up at this indent. A deeper key, or a line at this indent
		/// that is not a key, is an error.
		/// </summary>
		XamlDataNode ReadBlockMapping(int indent)
		{
			var node = NewNode(XamlDataKind.Object, _line, Column);
			XamlDataProperty? merge = null;

			for (;;)
			{
				var property = new XamlDataProperty { Line = _line, Column = Column };
				bool quoted = Ch == '"' || Ch == '\'';
				// Keys are read with isKey set, so a plain key never continues onto the next line.
				property.Name = quoted ? ReadQuoted() : ReadPlain(indent, false, true);

				SkipSpaces();
				if (Ch != ':')
				{
					throw CreateException("Expected a colon after the key");
				}

				_pos++;
				// The mapping's indent becomes the value's parent indent, so the value's content
				// must be deeper, apart from the same-indent sequence case in ReadBlockNode.
				property.Value = ReadBlockNode(indent, true);
				AddProperty(node, property, quoted, ref merge);

				SkipToContent();
				if (Ch == -1 || IsDocumentMarker() || Indent < indent)
				{
					break;
				}

				if (Indent > indent)
				{
					throw CreateException("The indent doesn't match the keys before it");
				}

				if (IsSequenceEntry())
				{
					break;
				}

				if (!IsImplicitKey())
				{
					throw CreateException("Expected a key and colon");
				}
			}

			// the '<<' merge key isn't part of the YAML 1.2 spec, but it's common.
			ApplyMerges(node, merge);

			return node;
		}

		XamlDataNode ReadBlockSequence(int indent)
		{
			// Each pass consumes the '-' and reads the item with this sequence's indent as the
			// parent indent. Items on the same line as the dash, such as "- a: 1", take their own
			// column as indent.
			var node = NewNode(XamlDataKind.Array, _line, Column);
			do
			{
				_pos++;
				node.Items.Add(ReadBlockNode(indent, false));
				SkipToContent();

				if (Ch == -1 || IsDocumentMarker() || Indent < indent)
				{
					break;
				}

				if (Indent > indent)
				{
					throw CreateException("The indent doesn't match the items before it");
				}
			} while (IsSequenceEntry());

			return node;
		}

		void AddProperty(XamlDataNode node, XamlDataProperty property, bool quoted, ref XamlDataProperty? merge)
		{
			// Only an unquoted "<<" is a merge key; a quoted "<<" is stored as an ordinary key. A
			// second merge key in the same mapping is an error.
			if (!quoted && property.Name == "<<")
			{
				if (merge.HasValue)
				{
					throw CreateException("Duplicate key '<<'", property.Line, property.Column);
				}

				merge = property;
			}
			else
			{
				AddProperty(node, property);
			}
		}

		void AddProperty(XamlDataNode node, XamlDataProperty property)
		{
			// Keys must be unique within a mapping; the duplicate is reported at the second
			// occurrence.
			if (node.TryFind(property.Name, out var _))
			{
				throw CreateException("Duplicate key '" + property.Name + "'", property.Line, property.Column);
			}

			node.Properties.Add(property);
			_nodeEstimate += 2;
		}

		/// <summary>
		/// The merge value is either one mapping or a sequence of mappings; anything else throws at
		/// the merge value. Keys are copied only when still missing, so with "a: 1" and "&lt;&lt;:
		/// [{a: 2, b: 3}, {b: 4}]" the result is a = 1, b = 3.
		/// </summary>
		void ApplyMerges(XamlDataNode node, XamlDataProperty? mergeProperty)
		{
			if (!mergeProperty.HasValue)
				return;
			var mergeDeclaration = mergeProperty.Value;
			// Keys already in the mapping, or from an earlier merged mapping, take precedence.

			var mergeNodes = mergeDeclaration.Value.Kind != XamlDataKind.Array
				? new List<XamlDataNode> {mergeDeclaration.Value}
				: mergeDeclaration.Value.Items;

			foreach (var mergeNode in mergeNodes)
			{
				if (mergeNode.Kind != XamlDataKind.Object)
				{
					throw CreateException("Expected a mapping to merge", mergeDeclaration.Value.Line,
										  mergeDeclaration.Value.Column);
				}

				foreach (var property in mergeNode.Properties)
				{
					if (!node.TryFind(property.Name, out var _))
						node.Properties.Add(property);
				}
			}
		}

		/// <summary>
		/// Reads a plain scalar. Keys and flow scalars stay on one line; block values fold
		/// continuation lines that are indented deeper than the parent. A single line break becomes
		/// a space and n breaks become n-1 newlines, so "a", "  b", "", "  c" under indent 0 gives
		/// "a b\nc".
		/// </summary>
		string ReadPlain(int parentIndent, bool inFlow, bool isKey)
		{
			_sb.Clear();
			int start = _pos;
			ReadPlainLine(inFlow);
			_sb.Append(_text, start, _pos - start);
			TrimEnd(_sb);

			if (!isKey && !inFlow)
			{
				// a single newline becomes a space
				while (AtLineEnd && Ch != -1)
				{
					int pos = _pos, line = _line, lineStart = _lineStart;
					int newlines = 0;
					while (Ch == '\n')
					{
						Next();
						newlines++;
						SkipSpaces();
					}

					CheckIndent();
					// A continuation ends at the end of the text, a comment line, a line not
					// deeper than the parent, or a document marker. The cursor is then restored to
					// the line break, so the caller sees it.
					if (Ch == -1 || Ch == '#' || Indent <= parentIndent || IsDocumentMarker())
					{
						_pos = pos;
						_line = line;
						_lineStart = lineStart;
						break;
					}

					if (newlines == 1)
						_sb.Append(' ');
					else
						_sb.Append('\n', newlines - 1);

					start = _pos;
					ReadPlainLine(false);
					_sb.Append(_text, start, _pos - start);
					TrimEnd(_sb);
				}
			}

			return _sb.ToString();
		}

		/// <summary>
		/// Stops at a line end; at ':' followed by a space, the end, or in flow a flow indicator;
		/// at '#' after a space or tab; and in flow at any flow indicator. So "a:b" and "a#b"
		/// remain part of the text.
		/// </summary>
		void ReadPlainLine(bool inFlow)
		{
			for (;;)
			{
				int ch = Ch;
				if (IsBreakOrEnd(ch))
					return;
				if (ch == ':')
				{
					if (IsSpaceOrEnd(PeekAt(1)) || (inFlow && IsFlowIndicator(PeekAt(1))))
						return;
				}

				if (ch == '#' && _pos > 0 && IsSpace(_text[_pos - 1]))
					return;
				if (inFlow && IsFlowIndicator(ch))
					return;
				_pos++;
			}
		}

		/// <summary>
		/// Removes only trailing spaces and tabs from the buffer.
		/// </summary>
		static void TrimEnd(StringBuilder sb)
		{
			int end = sb.Length;
			while (end > 0 && IsSpace(sb[end - 1]))
				end--;
			sb.Length = end;
		}

		// Pick the data type for a plain scalar node. We don't have a type yet, so
		// we can only determine the type in the same way as Yaml. 
		// More details: http://yaml.org/spec/1.2/spec.html#id2804356
		internal static XamlDataKind Resolve(ref string text)
		{
			// Matching is exact, so "nULL" or "yes" stay strings, while "" resolves to null. The
			// infinity and NaN spellings are rewritten to "Infinity", "-Infinity" and "NaN" before
			// being reported as numbers.
			switch (text)
			{
			case "~":
			case "null":
			case "Null":
			case "NULL":
			case "":
				return XamlDataKind.Null;
			case "true":
			case "True":
			case "TRUE":
			case "false":
			case "False":
			case "FALSE":
				return XamlDataKind.Boolean;
			case ".inf":
			case ".Inf":
			case ".INF":
			case "+.inf":
			case "+.Inf":
			case "+.INF":
				text = "Infinity";
				return XamlDataKind.Number;
			case "-.inf":
			case "-.Inf":
			case "-.INF":
				text = "-Infinity";
				return XamlDataKind.Number;
			case ".nan":
			case ".NaN":
			case ".NAN":
				text = "NaN";
				return XamlDataKind.Number;
			default:
				return IsNumber(text) ? XamlDataKind.Number : XamlDataKind.String;
			}
		}

		/// <summary>
		/// Accepts "0x" hex and "0o" octal integers, which need at least one digit after the prefix
		/// and no sign. Otherwise it takes an optional sign, digits with an optional '.' and
		/// fraction, and an optional exponent with its own sign. At least one digit is needed
		/// before the exponent and one inside it: "1.", ".5" and "-2e+3" pass, while ".", "+", "1e"
		/// and "0x" fail.
		/// </summary>
		static bool IsNumber(string text)
		{
			int pos = 0;
			if (text.Length > 2 && text[0] == '0')
			{
				if (text[1] == 'x' || text[1] == 'o')
				{
					bool hex = text[1] == 'x';
					for (pos = 2; pos < text.Length; pos++)
					{
						char ch = text[pos];
						if ((ch < '0' || ch > (hex ? '9' : '7')) &&
							(!hex || (ch < 'a' || ch > 'f') && (ch < 'A' || ch > 'F')))
						{
							return false;
						}
					}

					return true;
				}
			}

			if (pos < text.Length)
			{
				if (text[pos] == '-' || text[pos] == '+')
					pos++;
			}

			int count = 0;
			while (pos < text.Length && char.IsDigit(text[pos]))
			{
				pos++;
				count++;
			}

			if (pos < text.Length && text[pos] == '.')
			{
				pos++;
				while (pos < text.Length && char.IsDigit(text[pos]))
				{
					pos++;
					count++;
				}
			}

			if (count == 0)
				return false;

			if (pos < text.Length)
			{
				if (text[pos] == 'e' || text[pos] == 'E')
				{
					pos++;
					if (pos < text.Length)
					{
						if (text[pos] == '-' || text[pos] == '+')
							pos++;
					}

					int exponentStart = pos;
					while (pos < text.Length && char.IsDigit(text[pos]))
						pos++;
					if (pos == exponentStart)
						return false;
				}
			}

			return pos == text.Length;
		}

		/// <summary>
		/// Reads a '|' or '&gt;' block scalar whose lines start after the header line and continue
		/// while they stay indented at least to the block indent and deeper than the parent.
		/// </summary>
		XamlDataNode ReadBlockScalar(int parentIndent)
		{
			var node = NewNode(XamlDataKind.String, _line, Column);
			bool folded = Ch == '>';
			_pos++;

			char trailingNewlines = ' ';
			int indent = 0;
			// The header may hold a chomping sign and an indent digit 1-9, in either order, such
			// as "|2-" or ">+1". The digit sets the block indent relative to the parent, so "|2"
			// under a parent at indent 0 gives 2.
			for (int i = 0; i < 2; i++)
			{
				if (Ch == '-' || Ch == '+')
				{
					trailingNewlines = (char)Ch;
				}
				else if (Ch >= '1' && Ch <= '9')
				{
					indent = Ch - '0';
				}
				else
				{
					break;
				}

				_pos++;
			}

			SkipToLineEnd();
			if (!AtLineEnd)
			{
				throw CreateException($"Unexpected '{(char)Ch}' after the block scalar indicator");
			}

			var lines = new List<string>();
			int blockIndent = indent > 0 ? Math.Max(parentIndent, 0) + indent : -1;
			bool lastWasNewline = false;
			// Each pass consumes one line break. Leading spaces up to the block indent are
			// stripped, or all of them while the indent is still unknown. A whitespace-only line
			// is stored as empty, and the first content line fixes the block indent.
			while (Ch == '\n')
			{
				int pos = _pos, line = _line, lineStart = _lineStart;
				Next();
				if (Ch == -1)
					break;

				int curIndent = 0;
				while (Ch == ' ' && (blockIndent < 0 || curIndent < blockIndent))
				{
					_pos++;
					curIndent++;
				}

				if (AtLineEnd)
				{
					lines.Add(string.Empty);
				}
				else
				{
					if (blockIndent < 0)
					{
						while (Ch == ' ')
						{
							_pos++;
							curIndent++;
						}

						blockIndent = curIndent;
					}

					// A shallower line ends the scalar. The cursor is restored to the line break
					// before it, so the caller resumes there.
					if (curIndent < blockIndent ||
						curIndent <= parentIndent || (curIndent == 0 && IsDocumentMarker()))
					{
						_pos = pos;
						_line = line;
						_lineStart = lineStart;
						break;
					}

					int start = _pos;
					while (!AtLineEnd)
						_pos++;

					lines.Add(_text.Substring(start, _pos - start));
					// Records whether the last content line ended in a line break rather than the
					// end of the text, for the final newline below.
					lastWasNewline = Ch == '\n';
				}
			}

			int trailing = 0;
			// Trailing empty lines are counted apart from the content, so lines[n-1] is always
			// non-empty when n > 0; this keeps the folding look-ahead below within n.
			while (lines.Count > trailing && lines[lines.Count - 1 - trailing].Length == 0)
				trailing++;
			int n = lines.Count - trailing;

			_sb.Clear();
			for (int i = 0; i < n; i++)
			{
				string line = lines[i];
				_sb.Append(line);
				if (i == n - 1)
				{
					// the last line: no terminator regardless
					break;
				}

				// Folding joins two adjacent lines with a space, but uses '\n' when either line
				// starts with a space. Empty lines in between add one '\n' each through the else
				// branch: folded "a", "", "b" gives "a\nb" and "a", "b" gives "a b".
				if (folded && line.Length > 0)
				{
					// more complicated, because lines don't become spaces
					// if they're empty, or indented relative to the margin:
					//
					//         This folded
					//
					//             is a string.
					//
					//         This folded
					//         is a
					//             paragraph!
					//
					//         This folded
					//
					//         is a string.
					//
					//   http://yaml.org/spec/1.2/spec.html#id2781314
					//
					// (technically indented makes the newline literal, but the difference
					// is mostly superficial, because there'll be whitespace in the text anyway)
					int next = i + 1;
					while (next < n && lines[next].Length == 0)
					{
						next++;
					}

					if (IsSpace(line[0]) || IsSpace(lines[next][0]))
					{
						_sb.Append('\n');
					}
					else if (next == i + 1)
					{
						_sb.Append(' ');
					}

					// else there were empty lines, taken care of on the next cycle
				}
				else
				{
					_sb.Append('\n');
				}
			}

			// Clip (no sign) and keep ('+') add one final newline when the content was followed by
			// a line break or empty lines; '-' adds none.
			if (trailingNewlines != '-' && n > 0)
			{
				// a newline at the end, for EOF or the original last empty lines
				if (lastWasNewline || trailing > 0)
					_sb.Append('\n');
			}

			// Keep also restores the trailing empty lines; with no content, one fewer, because
			// nothing took the first newline.
			if (trailingNewlines == '+')
			{
				_sb.Append('\n', n > 0 ? trailing : Math.Max(trailing - 1, 0));
			}

			node.Text = _sb.ToString();
			return node;
		}

		/// <summary>
		/// Flow content may span lines at any indent, so this skips breaks and comments without
		/// calling CheckIndent.
		/// </summary>
		void SkipFlowSpace()
		{
			for (;;)
			{
				SkipToLineEnd();
				// no indentation check!
				if (Ch != '\n')
					return;
				Next();
			}
		}

		/// <summary>
		/// Reads one flow node after its optional anchor and tag. A delimiter or the end with no
		/// value gives a null node at the node's start.
		/// </summary>
		XamlDataNode ReadFlowNode()
		{
			SkipFlowSpace();
			int line = _line, column = Column;
			ReadProperties(true, out string anchor, out string tag);

			XamlDataNode node;
			switch (Ch)
			{
			case '"':
			case '\'':
				node = NewNode(XamlDataKind.String, _line, Column);
				node.Text = ReadQuoted();
				break;
			case '*':
				_pos++;
				string name = ReadAnchorName(true);
				if (_anchors == null || !_anchors.TryGetValue(name, out node))
				{
					throw CreateException("Unknown anchor '" + name + "'", line, column);
				}

				// An alias gives the result of Clone on the anchored node, not the registered
				// instance, and any tag on the alias is applied to that result.
				node = node.Clone();
				break;
			case ',':
			case ']':
			case '}':
			case -1:
				node = NewNode(XamlDataKind.Null, line, column); // empty, which Yaml converts to null
				break;
			case '[':
				node = ReadFlowSequence();
				break;
			case '{':
				node = ReadFlowMapping();
				break;
			default:
				// Plain flow scalars stop at flow indicators and never fold across lines.
				node = NewNode(XamlDataKind.String, _line, Column);
				node.Text = ReadPlain(-1, true, false);
				node.Kind = Resolve(ref node.Text);
				break;
			}

			return ApplyProperties(node, anchor, tag);
		}

		/// <summary>
		/// Reads "[...]"; an empty sequence and a trailing comma before ']' are both accepted. An
		/// item followed by ':' becomes a one-pair mapping, so "[a: 1]" holds one object with key
		/// "a".
		/// </summary>
		XamlDataNode ReadFlowSequence()
		{
			var node = NewNode(XamlDataKind.Array, _line, Column);
			_pos++;
			do
			{
				SkipFlowSpace();
				if (Ch == ']')
					break;

				var item = ReadFlowNode();
				SkipFlowSpace();
				if (Ch == ':')
				{
					_pos++;
					var implicitObj = NewNode(XamlDataKind.Object, item.Line, item.Column);
					AddProperty(implicitObj, new XamlDataProperty
					{
						Name = item.Text ?? string.Empty, Value = ReadFlowValue(), Line = item.Line, Column = item.Column
					});
					item = implicitObj;
				}

				node.Items.Add(item);
			} while (ReadFlowSeparator(']'));

			// Both loop exits leave the cursor on ']', which is consumed here.
			_pos++;
			return node;
		}

		/// <summary>
		/// Reads "{...}". A key with no ':' gets a null value, so "{a, b: 1}" gives a null and b 1;
		/// a merge key is applied after the closing brace.
		/// </summary>
		XamlDataNode ReadFlowMapping()
		{
			var node = NewNode(XamlDataKind.Object, _line, Column);
			XamlDataProperty? merge = null;

			_pos++;
			do
			{
				SkipFlowSpace();
				if (Ch == '}')
					break;

				var property = new XamlDataProperty { Line = _line, Column = Column };
				var quoted = Ch == '"' || Ch == '\'';
				property.Name = quoted ? ReadQuoted() : ReadPlain(-1, true, true);

				SkipFlowSpace();
				if (Ch == ':')
				{
					_pos++;
					property.Value = ReadFlowValue();
				}
				else
				{
					property.Value = NewNode(XamlDataKind.Null, property.Line, property.Column);
				}

				AddProperty(node, property, quoted, ref merge);
			} while (ReadFlowSeparator('}'));

			_pos++;
			ApplyMerges(node, merge);
			return node;
		}

		XamlDataNode ReadFlowValue()
		{
			// node or empty node
			SkipFlowSpace();
			return ReadFlowNode();
		}

		/// <summary>
		/// Returns true after consuming a comma, and false when the closing character is next,
		/// which it leaves for the caller; anything else is an error.
		/// </summary>
		bool ReadFlowSeparator(char end)
		{
			SkipFlowSpace();
			if (Ch == ',')
			{
				_pos++;
				return true;
			}

			if (Ch == end)
				return false;

			throw CreateException(Ch == -1
									  ? $"Expected ',' or '{end}'"
									  : $"Expected ',' or '{end}' but got '{(char)Ch}'");
		}

		/// <summary>
		/// Reads a single- or double-quoted scalar from the opening quote through the closing one.
		/// In single quotes '' stands for one quote; in double quotes a backslash starts an escape.
		/// </summary>
		string ReadQuoted()
		{
			int quote = Ch;
			_pos++;
			_sb.Clear();

			for (;;)
			{
				int ch = Ch;
				if (ch == -1)
				{
					throw CreateException("Expected the end of the string");
				}

				if (ch == quote)
				{
					_pos++;

					// only single quoted strings have an escape
					if (quote == '\'' && Ch == '\'')
					{
						_sb.Append('\'');
						_pos++;
						continue;
					}

					break;
				}

				if (ch == '\n')
				{
					// Line breaks in quoted text fold as in plain text: trailing spaces are
					// trimmed, leading spaces of the next lines are skipped, and one break becomes
					// a space while n breaks become n-1 newlines.
					TrimEnd(_sb);
					int newlines = 0;
					while (Ch == '\n')
					{
						Next();
						newlines++;
						SkipSpaces();
					}

					if (newlines == 1)
					{
						_sb.Append(' ');
					}
					else
					{
						_sb.Append('\n', newlines - 1);
					}
				}
				else if (ch == '\\' && quote == '"')
				{
					_pos++;
					ReadEscape();
				}
				else
				{
					_sb.Append((char)ch);
					_pos++;
				}
			}

			return _sb.ToString();
		}

		/// <summary>
		/// Handles the character after a backslash; unknown escapes keep the character itself, so
		/// "\q" gives "q" and "\"" gives a quote.
		/// </summary>
		void ReadEscape()
		{
			int ch = Ch;
			_pos++;
			switch (ch)
			{
			case -1:
				throw CreateException("Expected the end of the string");
			case '0':
				_sb.Append('\0');
				break;
			case 'a':
				_sb.Append('\a');
				break;
			case 'b':
				_sb.Append('\b');
				break;
			case 't':
			case '\t':
				_sb.Append('\t');
				break;
			case 'n':
				_sb.Append('\n');
				break;
			case 'v':
				_sb.Append('\v');
				break;
			case 'f':
				_sb.Append('\f');
				break;
			case 'r':
				_sb.Append('\r');
				break;
			case 'e':
				_sb.Append((char)0x1B); // escape
				break;
			case 0x0A: // line break
				// an escaped line break is dropped, along with the leading spaces of the next line
				_pos--;
				Next();
				SkipSpaces();
				break;
			case 'N':
				_sb.Append((char)0x85); // next line
				break;
			case '_':
				_sb.Append((char)0xA0); // nbsp
				break;
			case 'L':
				_sb.Append((char)0x2028); // line separator
				break;
			case 'P':
				_sb.Append((char)0x2029); // paragraph separator
				break;
			case 'x':
				ReadHex(2);
				break;
			case 'u':
				ReadHex(4);
				break;
			case 'U':
				ReadHex(8);
				break;
			default:
				_sb.Append((char)ch);
				break;
			}
		}

		void ReadHex(int length)
		{
			// Exactly length characters are parsed as hex. Eight hex digits with the top bit set
			// come back as a negative int, which the range check rejects.
			if (_pos + length > _text.Length ||
				!int.TryParse(_text.Substring(_pos, length), NumberStyles.HexNumber,
							  CultureInfo.InvariantCulture, out int ch))
			{
				throw CreateException($"Expected {length} hex digits");
			}

			if (ch < 0 || ch > 0x10FFFF)
			{
				throw CreateException("Invalid unicode character");
			}

			_pos += length;
			// Code points above U+FFFF are appended as a surrogate pair; smaller ones as a single
			// char.
			if (ch > '\uffff')
			{
				_sb.Append(Char.ConvertFromUtf32(ch));
			}
			else
				_sb.Append((char)ch);
		}

		Exception CreateException(string message)
		{
			// Reports at the cursor's current line and column.
			return CreateException(message, _line, Column);
		}

		Exception CreateException(string message, int line, int column)
		{
			return new XamlParseException(message, null, line, column);
		}

		/// <summary>
		/// Adapter passed to XamlDataNodeReader; it forwards each callback to this reader's
		/// protected virtual hooks, so overrides in derived readers take effect.
		/// </summary>
		class Source : IXamlDataReaderSource
		{
			readonly XamlYamlReader _reader;

			public Source(XamlYamlReader reader)
			{
				_reader = reader;
			}

			public XamlType GetObjectType(XamlType expectedType, IList<string> propertyNames)
			{
				return _reader.GetObjectType(expectedType, propertyNames);
			}

			public XamlMember GetArrayMember(XamlType expectedType, out XamlType objectType)
			{
				return _reader.GetArrayMember(expectedType, out objectType);
			}

			public XamlMember GetTextMember(XamlType expectedType, out XamlType objectType)
			{
				return _reader.GetTextMember(expectedType, out objectType);
			}
		}
	}
}
