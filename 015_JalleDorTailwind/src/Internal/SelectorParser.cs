namespace JalleDor.Tailwind.Internal;

/// <summary>
/// Leaf kinds (Selector, Value, Combinator) have null Nodes. Complex, Compound and List have an
/// empty Value. Print dereferences Nodes for Function, Complex, Compound and List.
/// </summary>
internal sealed class SelectorNode
{
	public SelectorKind Kind;

	public string Value;

	public List<SelectorNode>? Nodes;

	public SelectorNode(SelectorKind kind, string value, List<SelectorNode>? nodes)
	{
		Kind = kind;
		Value = value;
		Nodes = nodes;
	}

	public static SelectorNode Combinator(string v) => new(SelectorKind.Combinator, v, null);

	public static SelectorNode Complex(List<SelectorNode> nodes) =>
		new(SelectorKind.Complex, string.Empty, nodes);

	public static SelectorNode Compound(List<SelectorNode> nodes) =>
		new(SelectorKind.Compound, string.Empty, nodes);

	public static SelectorNode Function(string v, List<SelectorNode> nodes) =>
		new(SelectorKind.Function, v, nodes);

	public static SelectorNode List(List<SelectorNode> nodes) =>
		new(SelectorKind.List, string.Empty, nodes);

	public static SelectorNode Selector(string v) => new(SelectorKind.Selector, v, null);

	public static SelectorNode ValueNode(string v) => new(SelectorKind.Value, v, null);
}

internal static class SelectorParser
{
	// Hard-coding this here as we don't depend on `postcss-selector-parser` and don't want to do
	// a deep traversal of the AST tree just to find out if a selector is a pseudo-element.
	private static readonly HashSet<string> s_legacyPseudoElements =
	[
		":before",
		":after",
		":first-line",
		":first-letter",
	];

	/// <summary>
	/// Matches any selector that begins with '*', not only a bare "*".
	/// </summary>
	public static bool IsUniversal(SelectorNode n) =>
		n.Kind == SelectorKind.Selector && n.Value is { Length: > 0 } value && value[0] == '*';

	public static bool IsPseudoElement(SelectorNode n)
	{
		if (n.Kind is not SelectorKind.Selector and not SelectorKind.Function)
		{
			return false;
		}

		// Legacy single-colon forms are compared case-insensitively.
		return n.Value.StartsWith("::", StringComparison.Ordinal)
			|| s_legacyPseudoElements.Contains(n.Value.ToLowerInvariant());
	}

	public static bool IsTypeSelector(SelectorNode n)
	{
		if (n.Kind != SelectorKind.Selector || n.Value.Length == 0)
		{
			return false;
		}

		// Any selector not starting with one of these characters counts as a type selector, such
		// as "div".
		return n.Value[0] switch
		{
			'#' or '&' or '*' or '.' or ':' or '[' => false,
			_ => true,
		};
	}

	public static string ToCss(List<SelectorNode> nodes, bool compact = false)
	{
		var sb = new System.Text.StringBuilder();
		Print(nodes, compact, sb);
		return sb.ToString();
	}

	private static void Print(List<SelectorNode> nodes, bool compact, System.Text.StringBuilder sb)
	{
		foreach (var n in nodes)
		{
			switch (n.Kind)
			{
				case SelectorKind.Selector:
				case SelectorKind.Value:
					sb.Append(n.Value);
					break;
				case SelectorKind.Combinator:
					// A descendant " " is printed as-is. Other combinators are padded unless
					// compact is set, so ">" prints as " > ".
					if (compact || n.Value == " ")
					{
						sb.Append(n.Value);
					}
					else
					{
						sb.Append(' ').Append(n.Value).Append(' ');
					}

					break;
				case SelectorKind.Function:
					sb.Append(n.Value).Append('(');
					Print(n.Nodes!, compact, sb);
					sb.Append(')');
					break;
				case SelectorKind.Complex:
				case SelectorKind.Compound:
					Print(n.Nodes!, compact, sb);
					break;
				case SelectorKind.List:
					for (var i = 0; i < n.Nodes!.Count; i++)
					{
						if (i > 0)
						{
							sb.Append(compact ? "," : ", ");
						}

						var one = new List<SelectorNode> { n.Nodes[i] };
						Print(one, compact, sb);
					}

					break;
			}
		}
	}

	private static bool IsCombinatorChar(char c)
	{
		return c is '>' or '\n' or ' ' or '+' or '\t' or '~';
	}

	public static List<SelectorNode> Parse(string input)
	{
		// CRLF becomes LF so that '\r' does not end up inside a selector buffer.
		if (input.IndexOf('\r') >= 0)
		{
			input = input.Replace("\r\n", "\n");
		}

		var root = new List<SelectorNode>();
		var target = root;
		var containsCombinator = false;

		var stack = new List<StackEntry>();
		SelectorNode? currentList = null;
		var buffer = new System.Text.StringBuilder();

		// A single node is not wrapped. Several nodes become Complex if a combinator was seen
		// since the last reset, otherwise Compound.
		SelectorNode Wrap(List<SelectorNode> lo) => lo.Count == 1 ? lo[0] :
			(containsCombinator ? SelectorNode.Complex(lo) : SelectorNode.Compound(lo));

		// Adjacent simple selectors merge into one compound, so "a.b" becomes Compound[a, .b].
		// After a combinator or a list, a new node is started instead.
		void Push(SelectorNode ns)
		{
			var lastIndex = target.Count - 1;
			var lastNode = lastIndex >= 0 ? target[lastIndex] : null;

			if (lastNode?.Kind == SelectorKind.Compound)
			{
				// Merge compounds
				lastNode.Nodes!.Add(ns);
			}
			else if (lastNode is not null && lastNode.Kind != SelectorKind.List && lastNode.Kind != SelectorKind.Combinator)
			{
				// Wrap those nodes in a compound node
				target[lastIndex] = SelectorNode.Compound([lastNode, ns]);
			}
			else
			{
				// Push node to the end of the target
				target.Add(ns);
			}
		}

		void FlushBuffer()
		{
			if (buffer.Length > 0)
			{
				Push(SelectorNode.Selector(buffer.ToString()));
				buffer.Clear();
			}
		}

		var length = input.Length;

		for (var i = 0; i < length; i++)
		{
			var c = input[i];

			switch (c)
			{
				case ',':
				{
					FlushBuffer();

					// Skip any whitespace up ahead, but no need to actually store these
					// nodes since they don't add meaning to the final output.
					while (i + 1 < length && input[i + 1] is '\n' or ' ' or '\t')
					{
						i++;
					}

					// The first comma moves everything collected so far into the first item of a
					// new List node placed in the outer target. Later commas append further items.
					if (currentList is not null)
					{
						// Create a new target bucket
						currentList.Nodes!.Add(Wrap(target));
						target = [];
						containsCombinator = false;
					}
					else
					{
						// We want to make sure we wrap a list in an actual list
						var before = new List<SelectorNode>(target);
						target.Clear();

						var wrapped = Wrap(before);

						var newNode = SelectorNode.List([wrapped]);
						target.Add(newNode);
						currentList = newNode;

						target = [];
						containsCombinator = false;
					}

					break;
				}

				case '\n':
				case ' ':
				case '\t':
				case '>':
				case '+':
				case '~':
				{
					FlushBuffer();

					var start = i;
					var end = i + 1;
					while (end < length && IsCombinatorChar(input[end]))
					{
						end++;
					}

					i = end - 1;

					var text = input.Substring(start, end - start).Trim();
					// A whitespace-only run is dropped at the start, at the end, or right before a
					// comma. " > " trims to ">", while a plain space stays as the descendant
					// combinator " ".
					if (text.Length == 0 && (target.Count == 0 || end >= length || input[end] == ','))
					{
						break;
					}

					target.Add(SelectorNode.Combinator(text.Length == 0 ? " " : text));
					containsCombinator = true;

					break;
				}

				case '(':
				{
					var node = SelectorNode.Function(buffer.ToString(), []);
					buffer.Clear();

					// Special handling for `:has()` parens
					if (node.Value is ":not" or ":where" or ":has" or ":is" or ":-moz-any" or ":-webkit-any")
					{
						Push(node);

						stack.Add(new StackEntry
						{
							Target = target,
							CurrentList = currentList,
							ContainsCombinator = containsCombinator,
						});

						target = node.Nodes!;
						containsCombinator = false;
						currentList = null;
					}
					else
					{
						// Elements in the brackets need to be treated as "parts" and
						// extracted from the AST as a whole.

						var start = i + 1; // The first character inside the bracket
						var nested = 0;

						int j;
						for (j = i + 1; j < length; j++)
						{
							var inner = input[j];

							if (inner == '(')
							{
								nested++;
							}
							else if (inner == ')')
							{
								// Ending bracket, we can stop parsing here
								if (nested == 0)
								{
									i = j; // Make sure the i points to the `)`
									break;
								}

								// Decrement the nested counter, as it was increased when
								// we reached an opening bracket
								nested--;
							}
						}

						var end = i; // End is at the last bracket or the first char after `length`
						var innerText = input.Substring(start, Math.Max(0, end - start));

						// Parameterized pseudo-classes also support the `of` syntax
						if (node.Value is ":nth-child" or ":nth-last-child")
						{
							// ":nth-child(2n+1 of .a, .b)" becomes Value "2n+1 of " followed by
							// the parsed nodes of ".a, .b".
							var ofyOffset = innerText.IndexOf("of ", StringComparison.Ordinal);

							if (ofyOffset != -1)
							{
								// Everything before and including `of ` should always be a value node
								node.Nodes!.Add(SelectorNode.ValueNode(innerText.Substring(0, ofyOffset + 3)));

								// Everything after `of ` is a list of selectors, that we parse
								// recursively. Make sure to flatten the nodes array!
								node.Nodes.AddRange(Parse(innerText.Substring(ofyOffset + 3)));

								Push(node);
								break;
							}
						}

						node.Nodes!.Add(SelectorNode.ValueNode(innerText));
						Push(node);
					}

					break;
				}

				case ')':
				{
					// Closes the current group: a pending list receives its last item, or a
					// sequence with a combinator becomes Complex. A ')' with an empty stack falls
					// back to root.
					FlushBuffer();

					if (currentList is not null)
					{
						currentList.Nodes!.Add(Wrap(target));
					}
					else if (containsCombinator)
					{
						var before = new List<SelectorNode>(target);
						target.Clear();

						target.Add(SelectorNode.Complex(before));
					}

					StackEntry? previous = null;

					// Grab state of the parent bracket
					if (stack.Count > 0)
					{
						previous = stack[^1];
						stack.RemoveAt(stack.Count - 1);
					}

					target = previous?.Target ?? root;
					currentList = previous?.CurrentList;
					containsCombinator = previous?.ContainsCombinator ?? false;

					break;
				}

				case '#':
				case '.':
				{
					FlushBuffer();
					buffer.Append(c);
					break;
				}

				case ':':
				{
					// "::" is kept together as a pseudo-element prefix. A single ':' starts a new
					// selector.
					if (buffer.Length == 1 && buffer[0] == ':')
					{
						buffer.Append(c);
						break;
					}

					FlushBuffer();
					buffer.Append(c);
					break;
				}

				case '[':
				{
					FlushBuffer();

					// The whole attribute selector, including nested brackets, becomes one
					// Selector node.
					var start = i;
					var nested = 0;

					int j;
					for (j = i + 1; j < length; j++)
					{
						var inner = input[j];

						if (inner == '[')
						{
							nested++;
						}
						else if (inner == ']')
						{
							if (nested == 0)
							{
								i = j; // make sure the i points to the `]`
								break;
							}

							nested--;
						}
					}

					var end = i;

					// Extract entire attribute at once
					Push(SelectorNode.Selector(input.Substring(start, end - start + 1)));

					break;
				}

				case '"':
				case '\'':
				{
					// The quoted text, including its quotes and escapes, is appended verbatim to
					// the current buffer.
					var start = i;

					int j;
					for (j = i + 1; j < length; j++)
					{
						var inner = input[j];
						if (inner == '\\')
						{
							j++; // Skip next character
						}
						else if (inner == c)
						{
							i = j; // Make sure i points to the quote
							break;
						}
					}

					var end = i;

					buffer.Append(input, start, end - start + 1);
					break;
				}

				case '&':
				case '*':
				{
					FlushBuffer();
					// '&' and '*' are always standalone selectors, merged into the compound by
					// Push.
					Push(SelectorNode.Selector(c.ToString()));
					break;
				}

				case '\\':
				{
					// The backslash and the next character are kept raw, so escaped characters
					// such as "\:" do not split the selector.
					buffer.Append(c);
					if (i + 1 < length)
					{
						buffer.Append(input[i + 1]);
					}

					i++;
					break;
				}

				default:
				{
					buffer.Append(c);
					break;
				}
			}
		}

		// Clean remaining dangling state
		FlushBuffer();

		if (currentList is not null)
		{
			currentList.Nodes!.Add(Wrap(target));
		}

		// Final node is part of a complex node but there wasn't any bracket that triggered
		// it. E.g. `a b c`
		else if (containsCombinator)
		{
			var before = new List<SelectorNode>(target);
			target.Clear();

			target.Add(SelectorNode.Complex(before));
		}

		return root;
	}

	#region AST walking

	public static List<SelectorNode>? Children(SelectorNode n) => n.Nodes;

	public static void Walk(
		List<SelectorNode> nodes,
		Func<SelectorNode, WalkContext<SelectorNode>, WalkAction<SelectorNode>> enter,
		Func<SelectorNode, WalkContext<SelectorNode>, WalkAction<SelectorNode>>? exit = null)
	{
		Walker.Walk(nodes, Children, enter, exit);
	}

	#endregion

	/// <summary>
	/// Parser state saved when entering a selector-argument function and restored at its ')'.
	/// </summary>
	private sealed class StackEntry
	{
		public List<SelectorNode> Target = null!;

		public SelectorNode? CurrentList;

		public bool ContainsCombinator;
	}
}
