using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using JalleDor.CodeGen;
using JalleDor.Markup.Compiler.Analysis;
using JalleDor.Markup.Compiler.Parsing;
using JalleDor.Markup.Compiler.Styles;
using JalleDor.Markup.Compiler.Syntax;

namespace JalleDor.Markup.Compiler.CodeGen;

/// <summary>将分析后的语法树发射为一个 C# 分部类。纯文本输入、纯文本输出。</summary>
public static class CSharpEmitter
{
	internal const string DefaultBase = "global::JalleDor.UI.Component";
	internal static readonly string[] DefaultUsings = { "System", "System.Collections.Generic", "System.Linq", "JalleDor.UI" };
	internal static readonly string[] SystemNamespaces = { "JalleDor.Controls", "JalleDor.Controls.Primitives" };
	private static readonly Dictionary<string, string> PropertyNames = new(StringComparer.Ordinal)
	{
		["tabindex"] = "TabIndex",
		["readonly"] = "ReadOnly",
		["maxlength"] = "MaxLength",
		["minlength"] = "MinLength",
		["autofocus"] = "AutoFocus",
		["autocomplete"] = "AutoComplete",
		["inputmode"] = "InputMode",
		["spellcheck"] = "SpellCheck",
		["src"] = "Source",
		["type"] = "InputType",
		["aria-label"] = "AriaLabel",
	};
	private const string UI = "global::JalleDor.UI.";

	public static string Emit(MarkupAnalysis analysis, CSharpEmitOptions? options = null)
	{
		return new Emitter(analysis, options ?? new CSharpEmitOptions()).Run().Code;
	}

	internal static EmitResult EmitFull(MarkupAnalysis analysis, CSharpEmitOptions options)
	{
		return new Emitter(analysis, options ?? new CSharpEmitOptions()).Run();
	}

	/// <summary>收集一棵语法树里各个 bind 的 C# 源文本（同一个值只出现一次）。</summary>
	public static IReadOnlyList<string> CollectBindTargets(SyntaxNode root)
	{
		var result = new List<string>();
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var stack = new Stack<SyntaxNode>();
		stack.Push(root);
		while (stack.Count > 0)
		{
			SyntaxNode node = stack.Pop();
			if (node is ElementSyntax element)
				foreach (AttributeSyntax attr in element.Attributes)
					if (attr.IsDirective && attr.Parameter == null && attr.Value != null && (attr.Name is "bind" || attr.Name.StartsWith("bind-", StringComparison.Ordinal)))
					{
						string? target = attr.Value.SingleExpression?.Code ?? attr.Value.LiteralText;
						if (target != null)
						{
							target = target.Trim();
							if (target.Length > 0 && seen.Add(target)) result.Add(target);
						}
					}
			foreach (SyntaxNode child in node.ChildNodes()) stack.Push(child);
		}
		return result;
	}

	/// <summary>元素在编译目录中的查找键：泛型组件带 <c>`N</c> 后缀（N 是 type-params 的逗号段数）。</summary>
	public static string CatalogKey(ElementSyntax e)
	{
		return e.TypeArguments == null ? e.Name : e.Name + "`" + GenericArity(e.TypeArguments).ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>编译该组件时需要的组件目录查询键：所有组件型元素唯一标签（去重）。</summary>
	public static IReadOnlyList<string> CollectComponentTags(SyntaxNode root)
	{
		var tags = new List<string>();
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var stack = new Stack<SyntaxNode>();
		stack.Push(root);
		while (stack.Count > 0)
		{
			SyntaxNode node = stack.Pop();
			if (node is ElementSyntax element && element.ElementKind == ElementKind.Component && seen.Add(CatalogKey(element))) tags.Add(CatalogKey(element));
			foreach (SyntaxNode child in node.ChildNodes()) stack.Push(child);
		}
		return tags;
	}

	internal static int GenericArity(string typeArguments)
	{
		int count = 0;
		int arity = 1;
		foreach (char c in typeArguments)
			switch (c)
			{
				case '<' or '(' or '[':
					count++;
					break;
				case '>' or ')' or ']' when count > 0:
					count--;
					break;
				case ',' when count == 0:
					arity++;
					break;
			}
		return arity;
	}

	private static string Pascal(string s)
	{
		var builder = new StringBuilder(s.Length);
		bool upper = true;
		foreach (char c in s)
		{
			if (c is '-' or ':' or '.' or '_')
			{
				upper = true;
				continue;
			}
			builder.Append(upper ? char.ToUpperInvariant(c) : c);
			upper = false;
		}
		return builder.ToString();
	}

	internal static string Literal(string s)
	{
		var builder = new StringBuilder(s.Length + 2);
		builder.Append('"');
		foreach (char c in s)
			switch (c)
			{
				case '"':
					builder.Append("\\\"");
					break;
				case '\\':
					builder.Append("\\\\");
					break;
				case '\n':
					builder.Append("\\n");
					break;
				case '\r':
					builder.Append("\\r");
					break;
				case '\t':
					builder.Append("\\t");
					break;
				case '\0':
					builder.Append("\\0");
					break;
				default:
					if (char.IsControl(c) || c is '\u2028' or '\u2029' or '\u0085' || char.IsSurrogate(c))
						builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
					else
						builder.Append(c);
					break;
			}
		return builder.Append('"').ToString();
	}

	internal sealed class EmitResult
	{
		public EmitResult(string code, IReadOnlyList<MarkupDiagnostic> diagnostics, string className, string? ns, string? styleScope, string? scopedCss, string? globalCss, IReadOnlyList<SourceMapping> sourceMappings)
		{
			Code = code;
			Diagnostics = diagnostics;
			ClassName = className;
			Namespace = ns;
			StyleScope = styleScope;
			ScopedCss = scopedCss;
			GlobalCss = globalCss;
			SourceMappings = sourceMappings;
		}

		public string Code { get; }
		public IReadOnlyList<MarkupDiagnostic> Diagnostics { get; }
		public string ClassName { get; }
		public string? Namespace { get; }
		public string? StyleScope { get; }
		public string? ScopedCss { get; }
		public string? GlobalCss { get; }
		public IReadOnlyList<SourceMapping> SourceMappings { get; }
	}

	private readonly struct PendingMapping
	{
		public PendingMapping(TextSpan jalledorSpan, int generatedStart, int generatedLength, SourceMappingKind kind, string? sourceName)
		{
			JalledorSpan = jalledorSpan;
			GeneratedStart = generatedStart;
			GeneratedLength = generatedLength;
			Kind = kind;
			SourceName = sourceName;
		}

		public TextSpan JalledorSpan { get; }
		public int GeneratedStart { get; }
		public int GeneratedLength { get; }
		public SourceMappingKind Kind { get; }
		public string? SourceName { get; }
	}

	/// <summary>属性值的生成文本与它在源中的偏移（无法映射时为 -1）。</summary>
	private readonly struct ValueCode
	{
		public ValueCode(string text, int offset)
		{
			Text = text;
			Offset = offset;
		}

		public string Text { get; }
		public int Offset { get; }
	}

	/// <summary>单个组件文件的发射器：生成类文本、行指令与源映射。</summary>
	private sealed class Emitter
	{
		private const int MaxPadding = 240;
		private readonly MarkupAnalysis _analysis;
		private readonly CSharpEmitOptions _options;
		private readonly SourceText _source;
		private readonly DiagnosticBag _diagnostics;
		private readonly string _linePath;
		private readonly LineDirectiveMode _lineMode;
		private readonly bool _lines;
		private readonly bool _enhanced;
		private readonly List<PendingMapping>? _sourceMappings;
		/// <summary>组件源文件路径（无路径时由类名推出），也是行指令的默认路径。</summary>
		private readonly string _file;
		private readonly StringBuilder _sb = new();
		private int _indent;
		private int _counter;
		private bool _scoped;
		private int _attributeDepth;
		private ImportScope _scope;
		private HashSet<string> _stateTargets = new(StringComparer.Ordinal);
		/// <summary>本类的响应式成员：读取其 <c>.Value</c> 的表达式可以直连绑定。</summary>
		private readonly HashSet<string> _reactiveMembers = new(StringComparer.Ordinal);
		/// <summary>当前元素是否带 splat（<c>@attributes</c>）：此时不做直连绑定。</summary>
		private bool _currentHasSplat;
		/// <summary>循环作用域深度：在这里不做直连绑定（见 <see cref="CanDirectBind(string)"/>）。</summary>
		private int _noBindDepth;
		/// <summary>内联 <c>&lt;svg&gt;</c> 的编译期文档字段（见 <see cref="EmitInlineSvg"/>）。</summary>
		private readonly List<string> _svgFields = new();
		/// <summary>事件处理器缓存字段：(状态字段名, 结果字段名, 事件参数类型)。</summary>
		private readonly List<(string State, string Result, string ArgsType)> _handlerFields = new();

		public Emitter(MarkupAnalysis analysis, CSharpEmitOptions options)
		{
			_analysis = analysis;
			_options = options;
			_source = analysis.Tree.Source;
			_diagnostics = new DiagnosticBag(_source);
			_file = _source.FilePath ?? (options.ClassName ?? "Component") + ".jalledor";
			_linePath = options.LineDirectivePath ?? _file;
			_lineMode = options.LineDirectiveMode;
			_lines = _lineMode != LineDirectiveMode.None && CanWriteLinePath(_linePath);
			_enhanced = _lines && _lineMode == LineDirectiveMode.Enhanced;
			_sourceMappings = options.EmitSourceMappings ? new List<PendingMapping>() : null;
			var imports = new List<string>();
			string? ns = null;
			foreach (SyntaxNode item in analysis.NormalizedRoot.Items)
			{
				if (item is DirectiveSyntax { DirectiveKind: DirectiveKind.Using } usingDirective && usingDirective.Value.IndexOf('=') < 0 && !usingDirective.Value.StartsWith("static ", StringComparison.Ordinal))
					imports.Add(usingDirective.Value);
				if (item is DirectiveSyntax { DirectiveKind: DirectiveKind.Namespace } namespaceDirective)
					ns = namespaceDirective.Value;
			}
			if (options.Imports != null) imports.AddRange(options.Imports);
			imports.AddRange(DefaultUsings);
			_scope = new ImportScope(ns ?? options.Namespace, imports);
		}

		public EmitResult Run()
		{
			DocumentSyntax root = _analysis.NormalizedRoot;
			var directives = new List<DirectiveSyntax>();
			var codeBlocks = new List<CodeBlockSyntax>();
			var content = new List<SyntaxNode>();
			var scopedStyles = new List<StyleBlockSyntax>();
			var globalStyles = new List<StyleBlockSyntax>();
			foreach (SyntaxNode item in root.Items)
			{
				switch (item)
				{
					case DirectiveSyntax directive:
						directives.Add(directive);
						break;
					case CodeBlockSyntax block:
						codeBlocks.Add(block);
						break;
					case StyleBlockSyntax style:
						(style.IsGlobal ? globalStyles : scopedStyles).Add(style);
						break;
					case CommentSyntax:
						break;
					default:
						content.Add(item);
						break;
				}
			}

			string className = _options.ClassName ?? MarkupValidator.ClassNameFromPath(_file);
			string? ns = _scope.CurrentNamespace ?? _options.Namespace;
			string baseType = DefaultBase;
			var interfaces = new List<string>();
			var typeParams = new List<string>();
			var constraints = new List<string>();
			var attributes = new List<DirectiveSyntax>();
			bool hasInherits = false;
			foreach (DirectiveSyntax directive in directives)
			{
				switch (directive.DirectiveKind)
				{
					case DirectiveKind.Inherits:
						baseType = directive.Value;
						hasInherits = true;
						break;
					case DirectiveKind.Implements:
						interfaces.Add(directive.Value);
						break;
					case DirectiveKind.Attribute:
						attributes.Add(directive);
						break;
					case DirectiveKind.TypeParam:
					{
						int end = 0;
						while (end < directive.Value.Length && MarkupParser.IsIdentPart(directive.Value[end])) end++;
						typeParams.Add(directive.Value.Substring(0, end));
						string constraint = directive.Value.Substring(end).Trim();
						if (constraint.Length > 0) constraints.Add(constraint);
						break;
					}
				}
			}

			string? styleScope = null;
			string? scopedCss = null;
			string? globalCss = null;
			string? scopedSheet = _options.ScopedStyleSheet;
			string? globalSheet = _options.GlobalStyleSheet;
			if (scopedStyles.Count > 0 || !string.IsNullOrWhiteSpace(scopedSheet))
			{
				_scoped = true;
				styleScope = ScopedCss.ScopeAttributeFor(ns + "." + className);
				var css = new StringBuilder();
				foreach (StyleBlockSyntax style in scopedStyles)
				{
					if (css.Length > 0) css.Append('\n');
					css.Append(ScopedCss.Rewrite(style.Content, styleScope));
				}
				if (!string.IsNullOrWhiteSpace(scopedSheet))
				{
					if (css.Length > 0) css.Append('\n');
					css.Append(ScopedCss.Rewrite(scopedSheet!, styleScope));
				}
				scopedCss = _options.MinifyCss ? CssMinifier.Minify(css.ToString()) : css.ToString();
			}
			if (globalStyles.Count > 0 || !string.IsNullOrWhiteSpace(globalSheet))
			{
				var css = new StringBuilder();
				foreach (StyleBlockSyntax style in globalStyles)
				{
					if (css.Length > 0) css.Append('\n');
					css.Append(style.Content);
				}
				if (!string.IsNullOrWhiteSpace(globalSheet))
				{
					if (css.Length > 0) css.Append('\n');
					css.Append(globalSheet);
				}
				globalCss = _options.MinifyCss ? CssMinifier.Minify(css.ToString()) : css.ToString();
			}

			var codeTexts = new List<string>();
			foreach (CodeBlockSyntax block in codeBlocks) codeTexts.Add(block.Code);
			ComponentClassInfo classInfo = _options.ClassInfo ?? SyntacticClassInfo(codeTexts, hasInherits && !IsComponentBase(baseType));
			foreach (string target in classInfo.StateBindTargets) _stateTargets.Add(target);
			foreach (string member in classInfo.ReactiveMembers) _reactiveMembers.Add(member);

			Line("// <auto-generated/>");
			Line("#pragma warning disable 1591");
			if (_options.EmitNullableRestore) Line("#nullable restore");
			bool hasNamespace = !string.IsNullOrWhiteSpace(ns);
			if (hasNamespace)
			{
				Line("namespace " + ns);
				Line("{");
				_indent++;
			}
			foreach (string defaultUsing in DefaultUsings) Line("using global::" + defaultUsing + ";");
			var usings = new HashSet<string>(StringComparer.Ordinal);
			foreach (DirectiveSyntax directive in directives)
			{
				if (directive.DirectiveKind == DirectiveKind.Using)
				{
					usings.Add(directive.Value.Trim());
					Mapped("using", directive.Value, directive.ValueSpan.Start, ";", record: false);
				}
			}
			if (_options.Imports != null)
				foreach (string import in _options.Imports)
					if (usings.Add(import)) Line("using " + import + ";");
			string sourcePath = (_options.ComponentSourcePath ?? _file).Replace('\\', '/');
			Line("[global::JalleDor.UI.ComponentSource(" + Literal(sourcePath) + ")]");
			foreach (DirectiveSyntax attribute in attributes)
				Mapped("", attribute.Value, attribute.ValueSpan.Start, "", record: false);
			var header = new StringBuilder("public partial class ").Append(className);
			string typeParamList = typeParams.Count > 0 ? "<" + string.Join(", ", typeParams) + ">" : "";
			header.Append(typeParamList);
			header.Append(" : ").Append(baseType);
			foreach (string implemented in interfaces) header.Append(", ").Append(implemented);
			Line(header.ToString());
			foreach (string constraint in constraints) Line("    " + constraint);
			Line("{");
			_indent++;
			Hidden();
			Line("protected override global::JalleDor.UI.Node Build()");
			Line("{");
			_indent++;
			if (_options.EmitHotReloadHooks)
				Line("if (global::JalleDor.UI.HotReload.HotReloadFeature.IsEnabled && global::JalleDor.UI.HotReload.HotReloadRegistry.TryGetBuildOverride(this, out var __awHrBuild)) return __awHrBuild!(this);");
			if (content.Count == 1 && content[0] is ElementSyntax single)
			{
				string? node = EmitElement(single, null);
				Line(node != null ? "return " + node + ";" : "return new global::JalleDor.UI.Fragment();");
			}
			else
			{
				string list = Next("__r");
				int capacity = StaticChildCapacity(content);
				Line(capacity > 0 ? string.Format("var {0} = new {1}NodeList({2});", list, UI, capacity) : "var " + list + " = new global::JalleDor.UI.NodeList();");
				EmitNodes(content, list);
				Line("return new global::JalleDor.UI.Fragment(" + list + ");");
			}
			_indent--;
			Line("}");

			foreach (CodeBlockSyntax block in codeBlocks)
			{
				Line("");
				MappedRaw(block.Code.TrimEnd(), block.CodeSpan.Start);
			}

			if (_options.EmitPropsGlue)
			{
				ComponentGlueModel? glue = GlueModel(className, typeParamList, classInfo);
				if (glue != null)
				{
					Line("");
					if (_options.EmitNullableRestore) Raw("#nullable disable");
					ComponentGlueEmitter.EmitMembers(glue, _sb, new string(' ', _indent * 4));
					if (_options.EmitNullableRestore) Raw("#nullable restore");
				}
			}

			if (styleScope != null || globalCss != null)
			{
				Line("");
				Raw("#pragma warning disable 0108");
			}
			if (styleScope != null)
			{
				Line("/// <summary>作用域样式标记：本组件 <c>Build()</c> 产出的元素带有这个空值属性，<see cref=\"StyleSheetSource\"/> 的选择器以它限定。</summary>");
				Line("[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]");
				Line("public const string __StyleScope = " + Literal(styleScope) + ";");
				Line("");
				Line("/// <summary>本组件 <c>&lt;style&gt;</c> 的样式表文本（选择器已附加作用域属性选择器），由运行时注册。</summary>");
				Line("/// <remarks>保持为属性而不是常量：CSS 文本变化才能作为方法体更新通过 .NET Hot Reload 应用。</remarks>");
				Line("public static string StyleSheetSource");
				Line("{");
				Line("    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]");
				Line("    get => " + Literal(scopedCss!) + ";");
				Line("}");
			}
			if (globalCss != null)
			{
				if (styleScope != null) Line("");
				Line("/// <summary>本组件 <c>&lt;style global&gt;</c> 的样式表文本（不限定作用域），由运行时注册。</summary>");
				Line("/// <remarks>保持为属性而不是常量：CSS 文本变化才能作为方法体更新通过 .NET Hot Reload 应用。</remarks>");
				Line("public static string GlobalStyleSheetSource");
				Line("{");
				Line("    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]");
				Line("    get => " + Literal(globalCss) + ";");
				Line("}");
			}
			if (styleScope != null || globalCss != null)
			{
				Line("");
				if (styleScope != null) Line("protected override string ScopedStyleSheet => StyleSheetSource;");
				if (globalCss != null) Line("protected override string GlobalStyleSheet => GlobalStyleSheetSource;");
				Raw("#pragma warning restore 0108");
			}

			if (_handlerFields.Count > 0)
			{
				Line("");
				if (_options.EmitNullableRestore) Raw("#nullable disable");
				foreach ((string state, string result, string argsType) in _handlerFields)
				{
					Line("[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)] private global::System.Delegate " + state + ";");
					Line("[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)] private global::System.Action<global::JalleDor.UI." + argsType + "> " + result + ";");
				}
				if (_options.EmitNullableRestore) Raw("#nullable restore");
			}

			if (_svgFields.Count > 0)
			{
				Line("");
				if (_options.EmitNullableRestore) Raw("#nullable disable");
				foreach (string field in _svgFields) Line("private static global::JalleDor.Svg.SvgDocument " + field + ";");
				if (_options.EmitNullableRestore) Raw("#nullable restore");
			}

			_indent--;
			Line("}");
			if (hasNamespace)
			{
				_indent--;
				Line("}");
			}
			if (_lines) Raw("#line default");
			string code = _sb.ToString();
			return new EmitResult(code, _diagnostics.Items, className, ns, styleScope, scopedCss, globalCss, FinalizeMappings(code));
		}

		private IReadOnlyList<SourceMapping> FinalizeMappings(string generated)
		{
			if (_sourceMappings == null || _sourceMappings.Count == 0) return Array.Empty<SourceMapping>();
			int[] lineStarts = ComputeLineStarts(generated);
			var result = new List<SourceMapping>(_sourceMappings.Count);
			foreach (PendingMapping mapping in _sourceMappings)
			{
				int line = LineOf(lineStarts, mapping.GeneratedStart);
				int column = mapping.GeneratedStart - lineStarts[line - 1] + 1;
				result.Add(new SourceMapping(mapping.JalledorSpan, new TextSpan(mapping.GeneratedStart, mapping.GeneratedLength), mapping.Kind, mapping.SourceName, line, column));
			}
			return result;
		}

		private static int[] ComputeLineStarts(string text)
		{
			var starts = new List<int> { 0 };
			for (int i = 0; i < text.Length; i++)
				if (text[i] == '\n') starts.Add(i + 1);
			return starts.ToArray();
		}

		private static int LineOf(int[] lineStarts, int offset)
		{
			int low = 0;
			int high = lineStarts.Length - 1;
			while (low < high)
			{
				int mid = (low + high + 1) >> 1;
				if (lineStarts[mid] <= offset) low = mid;
				else high = mid - 1;
			}
			return low + 1;
		}

		internal static bool CanWriteLinePath(string path)
		{
			foreach (char c in path)
				if (c is '"' or '\n' or '\r' or '\u0085' or '\u2028' or '\u2029') return false;
			return true;
		}

		private static bool IsComponentBase(string type)
		{
			string trimmed = type.Trim();
			return trimmed == DefaultBase || trimmed == "JalleDor.UI.Component" || trimmed == "Component";
		}

		private ComponentClassInfo SyntacticClassInfo(List<string> codeTexts, bool assumeBaseGlue)
		{
			CodeMembers members = CodeMembers.Scan(codeTexts);
			var stateTargets = new List<string>();
			foreach (string target in CollectBindTargets(_analysis.NormalizedRoot))
			{
				string member = target;
				if (member.StartsWith("this.", StringComparison.Ordinal)) member = member.Substring(5).Trim();
				if (members.StateMembers.Contains(member)) stateTargets.Add(target);
			}
			return new ComponentClassInfo(members.Props, assumeBaseGlue, members.DeclaresPropsEqual, members.DeclaresAdoptProps, members.DeclaresCanAdoptProps, stateTargets, new List<string>(members.ReactiveMembers));
		}

		private static ComponentGlueModel? GlueModel(string className, string typeParams, ComponentClassInfo info)
		{
			GlueMembers needed = GlueMembers.PropsEqual | GlueMembers.AdoptProps;
			var props = new List<GlueProp>(info.Props.Count);
			foreach (ComponentPropDeclaration prop in info.Props)
			{
				props.Add(new GlueProp(prop.Name, prop.TypeName, prop.IsInitOnly));
				if (prop.IsInitOnly) needed |= GlueMembers.CanAdoptProps;
			}
			GlueMembers declared = GlueMembers.None;
			if (info.DeclaresPropsEqual) declared |= GlueMembers.PropsEqual;
			if (info.DeclaresAdoptProps) declared |= GlueMembers.AdoptProps;
			if (info.DeclaresCanAdoptProps) declared |= GlueMembers.CanAdoptProps;
			GlueMembers missing = needed & ~declared;
			if (missing == GlueMembers.None) return null;
			return new ComponentGlueModel(null, Array.Empty<GlueContainingType>(), className, typeParams, props, info.BaseHasGlue, missing);
		}

		private void EmitNodes(IReadOnlyList<SyntaxNode> nodes, string target)
		{
			foreach (SyntaxNode node in nodes) EmitNode(node, target);
		}

		private void EmitNode(SyntaxNode n, string target)
		{
			switch (n)
			{
				case TextSyntax text:
				{
					string literal = Literal(text.Value);
					string line = target + ".Add(" + literal + ");";
					int start = _sb.Length;
					Line(line);
					if (_sourceMappings == null || literal.Length <= 2) break;
					int quote = line.IndexOf('"');
					int found = _source.Text.IndexOf(text.Value, text.Span.Start, text.Span.Length, StringComparison.Ordinal);
					TextSpan span = found >= 0 ? new TextSpan(found, text.Value.Length) : text.Span;
					Record(span, start + _indent * 4 + quote + 1, literal.Length - 2, SourceMappingKind.Text);
					break;
				}
				case ExpressionSyntax expression:
				{
					(string code, int offset) = ExpressionToken(expression);
					Mapped(target + ".Add(global::JalleDor.UI.Node.From(", code, offset, "));");
					break;
				}
				case ElementSyntax element:
					EmitElement(element, target);
					break;
				case FragmentSyntax fragment:
				{
					string list = Next("__f");
					int capacity = StaticChildCapacity(fragment.Children);
					Line(capacity > 0 ? string.Format("var {0} = new {1}NodeList({2});", list, UI, capacity) : "var " + list + " = new global::JalleDor.UI.NodeList();");
					EmitNodes(fragment.Children, list);
					Line(target + ".Add(new global::JalleDor.UI.Fragment(" + list + "));");
					break;
				}
				case IfSyntax ifNode:
					foreach (IfBranchSyntax branch in ifNode.Branches)
					{
						int start = _sb.Length;
						if (branch.BranchKind == IfBranchKind.Else)
							Line("else");
						else
							Mapped(branch.BranchKind == IfBranchKind.If ? "if (" : "else if (", branch.Condition ?? "", branch.ConditionSpan.Start, ")");
						string keyword = branch.BranchKind switch
						{
							IfBranchKind.If => "if",
							IfBranchKind.ElseIf => "else if",
							_ => "else",
						};
						RecordToken(start, keyword, IfKeywordSpan(branch), SourceMappingKind.ControlFlowKeyword, keyword);
						EmitBlock(branch.Body.Nodes, target);
					}
					break;
				case LoopSyntax loop:
				{
					int start = _sb.Length;
					Mapped(loop.Keyword + " (", loop.Header, loop.HeaderSpan.Start, ")");
					RecordToken(start, loop.Keyword, loop.KeywordSpan ?? new TextSpan(loop.Span.Start, 1 + loop.Keyword.Length), SourceMappingKind.ControlFlowKeyword, loop.Keyword);
					bool noBind = loop.LoopKind != LoopKind.Foreach || loop.Header.IndexOf("ref ", StringComparison.Ordinal) >= 0;
					if (noBind) _noBindDepth++;
					EmitBlock(loop.Body.Nodes, target);
					if (noBind) _noBindDepth--;
					break;
				}
				case SwitchSyntax switchNode:
				{
					int start = _sb.Length;
					Mapped("switch (", switchNode.Expression, switchNode.ExpressionSpan.Start, ")");
					RecordToken(start, "switch", switchNode.KeywordSpan ?? new TextSpan(switchNode.Span.Start, 7), SourceMappingKind.ControlFlowKeyword, "switch");
					Line("{");
					_indent++;
					foreach (SwitchSectionSyntax section in switchNode.Sections)
					{
						foreach (SwitchLabelSyntax label in section.Labels)
						{
							string labelText = label.Text;
							int lead = 0;
							while (lead < labelText.Length && char.IsWhiteSpace(labelText[lead])) lead++;
							Mapped("", labelText.Trim(), label.Span.Start + lead, "");
						}
						_indent++;
						EmitNodes(section.Nodes, target);
						_indent--;
					}
					_indent--;
					Line("}");
					break;
				}
				case StatementBlockSyntax block:
					EmitNodes(block.Body.Nodes, target);
					break;
				case LineTextSyntax lineText:
					EmitNodes(lineText.Children, target);
					break;
				case CSharpCodeSyntax csharp:
				{
					string code = csharp.Code.EndsWith("\n", StringComparison.Ordinal) ? csharp.Code.Substring(0, csharp.Code.Length - 1) : csharp.Code;
					MappedRaw(code, csharp.Span.Start);
					break;
				}
			}
		}

		private void EmitBlock(IReadOnlyList<SyntaxNode> nodes, string target)
		{
			Line("{");
			_indent++;
			EmitNodes(nodes, target);
			_indent--;
			Line("}");
		}

		private string? EmitElement(ElementSyntax e, string? target)
		{
			string? node = e.ElementKind == ElementKind.Intrinsic ? EmitIntrinsic(e) : EmitComponent(e);
			if (node != null && target != null) Line(target + ".Add(" + node + ");");
			return node;
		}

		private string? EmitIntrinsic(ElementSyntax e)
		{
			string? type = RuntimeElements.TypeOf(e.Name);
			if (type == null)
			{
				if (IntrinsicElements.IsIntrinsic(e.Name))
					_diagnostics.Error("AW4012", e.NameSpan, "内建元素 <" + e.Name + "> 尚未被运行时（JalleDor.UI）实现，该元素及其内容不会生成");
				Line("// <" + e.Name + ">：不受支持，已跳过");
				return null;
			}
			string v = Next("__n");
			int start = _sb.Length;
			Line("var " + v + " = new " + type + "();");
			RecordElementName(start, e, type);
			if (e.Name == "svg") return EmitInlineSvg(e, v);
			AttributeSyntax? bindEvent = e.FindAttribute("@bind:event");
			bool outerSplat = _currentHasSplat;
			_currentHasSplat = HasSplat(e);
			foreach (AttributeSyntax a in e.Attributes)
			{
				if (IsSplat(a)) continue;
				if (a.IsDirective) EmitDirectiveAttribute(a, v, e.Name, null, bindEvent);
				else EmitIntrinsicAttribute(e.Name, a, v);
			}
			_currentHasSplat = outerSplat;
			EmitElementSplats(e, v);
			if (_scoped) Line(v + ".__Scope = __StyleScope;");
			if (e.Name == "text" && TryEmitTextBinding(e, v)) return v;
			EmitChildren(e, v, e.Children);
			return v;
		}

		private static bool HasSplat(ElementSyntax e)
		{
			foreach (AttributeSyntax a in e.Attributes)
				if (IsSplat(a)) return true;
			return false;
		}

		private bool CanDirectBind(string code)
		{
			return _options.DirectBindings && _noBindDepth == 0 && _reactiveMembers.Count > 0
				&& code.IndexOf("await", StringComparison.Ordinal) < 0
				&& code.IndexOf("stackalloc", StringComparison.Ordinal) < 0
				&& ReadsReactiveMember(code);
		}

		private bool CanDirectBind(AttributeValueSyntax value)
		{
			if (value.LiteralValue != null || !_options.DirectBindings || _noBindDepth != 0 || _currentHasSplat || _reactiveMembers.Count == 0) return false;
			bool reads = false;
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is not ExpressionSyntax expression) continue;
				if (expression.Code.IndexOf("await", StringComparison.Ordinal) >= 0 || expression.Code.IndexOf("stackalloc", StringComparison.Ordinal) >= 0) return false;
				reads |= ReadsReactiveMember(expression.Code);
			}
			return reads;
		}

		private bool ReadsReactiveMember(string code)
		{
			int i = 0;
			while (i < code.Length)
			{
				char c = code[i];
				if (!char.IsLetter(c) && c != '_' && c != '@')
				{
					i++;
					continue;
				}
				int start = i;
				if (c == '@') i++;
				int nameStart = i;
				while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_')) i++;
				string name = code.Substring(nameStart, i - nameStart);
				if (name.Length == 0 || !_reactiveMembers.Contains(name)) continue;

				int before = start - 1;
				while (before >= 0 && char.IsWhiteSpace(code[before])) before--;
				if (before >= 0 && code[before] == '.')
				{
					int end = before - 1;
					while (end >= 0 && char.IsWhiteSpace(code[end])) end--;
					bool isThis = end >= 3 && string.CompareOrdinal(code, end - 3, "this", 0, 4) == 0
						&& (end < 4 || (!char.IsLetterOrDigit(code[end - 4]) && code[end - 4] != '_' && code[end - 4] != '.' && code[end - 4] != '@'));
					if (!isThis) continue;
				}

				int after = i;
				while (after < code.Length && char.IsWhiteSpace(code[after])) after++;
				if (after < code.Length && code[after] == '.')
				{
					after++;
					while (after < code.Length && char.IsWhiteSpace(code[after])) after++;
					if (after + 5 <= code.Length && string.CompareOrdinal(code, after, "Value", 0, 5) == 0
						&& (after + 5 == code.Length || (!char.IsLetterOrDigit(code[after + 5]) && code[after + 5] != '_')))
						return true;
				}
			}
			return false;
		}

		private bool TryEmitTextBinding(ElementSyntax e, string v)
		{
			ExpressionSyntax? only = null;
			if (!SingleExpressionChild(e.Children, ref only) || only == null || !CanDirectBind(only.Code)) return false;
			(string code, int offset) = ExpressionToken(only);
			Mapped("global::JalleDor.UI.DirectBinding.Text(" + v + ", () => (", code, offset, "));");
			return true;
		}

		private static bool SingleExpressionChild(IReadOnlyList<SyntaxNode> children, ref ExpressionSyntax? only)
		{
			foreach (SyntaxNode child in children)
			{
				switch (child)
				{
					case CommentSyntax:
						continue;
					case TextSyntax text:
						if (text.Value.Trim().Length == 0) continue;
						return false;
					case ExpressionSyntax expression:
						if (only != null) return false;
						only = expression;
						continue;
					case LineTextSyntax line:
						if (!SingleExpressionChild(line.Children, ref only)) return false;
						continue;
					default:
						return false;
				}
			}
			return true;
		}

		private string EmitInlineSvg(ElementSyntax e, string v)
		{
			AttributeSyntax? bindEvent = e.FindAttribute("@bind:event");
			var xml = new StringBuilder("<svg");
			bool ok = true;
			foreach (AttributeSyntax a in e.Attributes)
			{
				if (IsSplat(a)) continue;
				if (a.IsDirective) EmitDirectiveAttribute(a, v, e.Name, null, bindEvent);
				else if (RuntimeElements.IsSvgHostAttribute(a.Name)) EmitIntrinsicAttribute(e.Name, a, v);
				else ok &= AppendSvgAttribute(xml, a);
			}
			EmitElementSplats(e, v);
			if (_scoped) Line(v + ".__Scope = __StyleScope;");
			ok &= AppendSvgContent(xml, "svg", e.Children);
			if (!ok) return v;
			if (_options.EmitHotReloadHooks)
			{
				Map(e.NameSpan.Start);
				Line(v + ".Document = global::JalleDor.UI.HotReload.SvgDocumentCache.GetOrParse(" + Literal(xml.ToString()) + ");");
				Hidden();
				return v;
			}
			string field = "__svg" + _svgFields.Count.ToString(CultureInfo.InvariantCulture);
			_svgFields.Add(field);
			Map(e.NameSpan.Start);
			Line(v + ".Document = " + field + " ?? (" + field + " = global::JalleDor.Svg.SvgDocument.Parse(" + Literal(xml.ToString()) + ", global::JalleDor.UI.ImagingSvgImageResolver.DefaultOptions));");
			Hidden();
			return v;
		}

		private bool AppendSvgAttribute(StringBuilder xml, AttributeSyntax a)
		{
			string? value = a.Value == null ? "" : a.Value.LiteralValue;
			if (value == null)
			{
				_diagnostics.Error("AW4012", a.Value!.Span, "内联 <svg> 中的属性 " + a.Name + " 含表达式：SVG 在编译期序列化为静态文档，运行时不支持动态 SVG（动态内容请改用 <Svg Document=\"@doc\" />）");
				return false;
			}
			xml.Append(' ').Append(SvgNames.Attribute(a.Name)).Append("=\"");
			AppendXmlEscaped(xml, value, true);
			xml.Append('"');
			return true;
		}

		private bool AppendSvgContent(StringBuilder xml, string name, IReadOnlyList<SyntaxNode> children)
		{
			bool ok = true;
			bool open = false;
			foreach (SyntaxNode child in children)
			{
				switch (child)
				{
					case CommentSyntax:
						continue;
					case TextSyntax text:
					{
						if (text.Value.Length == 0) continue;
						if (!open) xml.Append('>');
						open = true;
						AppendXmlEscaped(xml, text.Value, false);
						continue;
					}
					case ElementSyntax element when element.ElementKind == ElementKind.Intrinsic:
					{
						if (!open) xml.Append('>');
						open = true;
						string childName = SvgNames.Element(element.Name);
						xml.Append('<').Append(childName);
						foreach (AttributeSyntax a in element.Attributes)
						{
							if (a.IsDirective)
							{
								_diagnostics.Error("AW4012", a.NameSpan, "内联 <svg> 的子元素 <" + element.Name + "> 上不支持指令属性 " + a.FullName + "：SVG 内部元素不是运行时元素，没有事件、@key 或 @ref");
								ok = false;
							}
							else
							{
								ok &= AppendSvgAttribute(xml, a);
							}
						}
						ok &= AppendSvgContent(xml, childName, element.Children);
						continue;
					}
					case StyleBlockSyntax style when style.IsSvg:
					{
						if (!open) xml.Append('>');
						open = true;
						xml.Append("<style");
						foreach (AttributeSyntax a in style.Attributes)
							if (!a.IsDirective && a.Name != "global") ok &= AppendSvgAttribute(xml, a);
						xml.Append('>');
						AppendXmlEscaped(xml, _options.MinifyCss ? CssMinifier.Minify(style.Content) : style.Content, false);
						xml.Append("</style>");
						continue;
					}
				}
				string what = child is ElementSyntax component ? "组件 <" + component.Name + ">" : child is ExpressionSyntax ? "表达式" : "控制流或代码块";
				_diagnostics.Error("AW4012", child is ElementSyntax named ? named.NameSpan : child.Span, "内联 <svg> 中不能使用" + what + "：SVG 在编译期序列化为静态文档（动态内容请改用 <Svg Document=\"@doc\" />）");
				ok = false;
			}
			if (open) xml.Append("</").Append(name).Append('>');
			else xml.Append("/>");
			return ok;
		}

		private static void AppendXmlEscaped(StringBuilder xml, string text, bool attribute)
		{
			foreach (char c in text)
			{
				switch (c)
				{
					case '&':
						xml.Append("&amp;");
						continue;
					case '<':
						xml.Append("&lt;");
						continue;
					case '>':
						xml.Append("&gt;");
						continue;
					case '"' when attribute:
						xml.Append("&quot;");
						continue;
					case '\n' when attribute:
						xml.Append("&#10;");
						continue;
					case '\r' when attribute:
						xml.Append("&#13;");
						continue;
					case '\t' when attribute:
						xml.Append("&#9;");
						continue;
				}
				xml.Append(c);
			}
		}

		private void EmitIntrinsicAttribute(string element, AttributeSyntax a, string v)
		{
			RuntimeAttr? attr = RuntimeElements.Attribute(element, a.Name);
			if (attr == null) return;
			EmitRuntimeAttribute(element, a, attr, v);
		}

		private void EmitRuntimeAttribute(string element, AttributeSyntax a, RuntimeAttr attr, string v)
		{
			AttributeValueSyntax? value = a.Value;
			int start = _sb.Length;
			_attributeDepth++;
			try
			{
				switch (attr.Kind)
				{
					case RuntimeAttrKind.PassThrough:
					{
						if (attr.Unsupported)
							_diagnostics.Warning("AW4012", a.NameSpan, "属性 " + a.Name + " 的行为尚未被运行时（JalleDor.UI）实现，只作为自定义属性写入（CSS 属性选择器可见）");
						IntrinsicElements.TryGetAttribute(element, a.Name, out var info);
						string prefix = v + ".Attributes[" + Literal(a.Name) + "] = ";
						if (info?.Type == AttributeValueType.Boolean)
						{
							string? flag = value?.LiteralValue?.Trim();
							if (value == null || flag == "true" || flag == "" || flag == a.Name)
							{
								AttrLine(a, prefix + "\"\";");
								return;
							}
							if (flag == "false") return;
							ValueCode condition = CodeValue(value);
							Mapped(prefix + "(", condition.Text, condition.Offset, ") ? \"\" : null;", a.Span.Start);
							return;
						}
						if (value == null)
						{
							AttrLine(a, prefix + "\"\";");
							return;
						}
						string? literal = value.LiteralValue;
						if (literal != null)
						{
							AttrLine(a, prefix + Literal(literal) + ";");
							return;
						}
						if (info != null && info.Type == AttributeValueType.Enum && IsTrueFalseEnum(info))
						{
							ExpressionSyntax? expression = SingleExpression(value);
							if (expression != null)
							{
								Mapped(prefix + "global::System.Convert.ToString((object)(", expression.Code, expression.CodeSpan.Start, "), global::System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant();", a.Span.Start);
								return;
							}
						}
						AttrLine(a, prefix + StringValue(value) + ";");
						return;
					}
					case RuntimeAttrKind.String:
					case RuntimeAttrKind.Class:
						if (value == null)
						{
							AttrLine(a, v + "." + attr.Member + " = \"\";");
							return;
						}
						if ((attr.Member == "Class" || attr.Member == "Style") && CanDirectBind(value))
						{
							EmitBoundStyleProp(a, value, v, attr.Member);
							return;
						}
						EmitStringProp(a, value, v + "." + attr.Member);
						return;
					case RuntimeAttrKind.Int:
					{
						string? literal = value?.LiteralValue;
						if (literal != null)
						{
							AttrLine(a, int.TryParse(literal.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number)
								? v + "." + attr.Member + " = " + number.ToString(CultureInfo.InvariantCulture) + ";"
								: v + "." + attr.Member + " = 0;");
							return;
						}
						if (value != null)
						{
							ValueCode code = CodeValue(value);
							Mapped(v + "." + attr.Member + " = ", code.Text, code.Offset, ";", a.Span.Start);
						}
						return;
					}
					case RuntimeAttrKind.Number:
					{
						string? literal = value?.LiteralValue;
						if (literal != null)
						{
							if (double.TryParse(literal.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && !double.IsNaN(number) && !double.IsInfinity(number))
								AttrLine(a, v + "." + attr.Member + " = " + FloatLiteral(number) + ";");
							return;
						}
						if (value != null)
						{
							ValueCode code = CodeValue(value);
							Mapped(v + "." + attr.Member + " = ", code.Text, code.Offset, ";", a.Span.Start);
						}
						return;
					}
					case RuntimeAttrKind.Bool:
					{
						string? literal = value?.LiteralValue?.Trim();
						if (value == null || literal == "" || literal == "true" || literal == a.Name)
						{
							AttrLine(a, v + "." + attr.Member + " = true;");
							return;
						}
						if (literal == "false")
						{
							AttrLine(a, v + "." + attr.Member + " = false;");
							return;
						}
						if (literal == null)
						{
							ValueCode code = CodeValue(value);
							Mapped(v + "." + attr.Member + " = ", code.Text, code.Offset, ";", a.Span.Start);
						}
						return;
					}
					case RuntimeAttrKind.Role:
					{
						string? literal = value?.LiteralValue;
						if (literal != null)
						{
							string? member = RuntimeElements.RoleMember(literal);
							if (member == null)
							{
								string? nearest = MarkupValidator.Nearest(literal.Trim(), RuntimeElements.RoleNames);
								_diagnostics.Error("AW4004", value!.Span, "未知的无障碍角色 \"" + literal + "\"" + (nearest != null ? "，是否是 \"" + nearest + "\"？" : ""));
								return;
							}
							AttrLine(a, v + ".Role = global::JalleDor.UI.Role." + member + ";");
							return;
						}
						if (value != null)
						{
							ValueCode code = CodeValue(value);
							Mapped(v + ".Role = ", code.Text, code.Offset, ";", a.Span.Start);
						}
						return;
					}
					default:
						return;
				}
			}
			finally
			{
				_attributeDepth--;
				string token = attr.Kind == RuntimeAttrKind.PassThrough ? a.Name : attr.Member;
				RecordToken(start, token, a.NameSpan, SourceMappingKind.AttributeName, a.Name);
			}
		}

		private static string FloatLiteral(double d)
		{
			return ((float)Math.Max(-float.MaxValue, Math.Min(float.MaxValue, d))).ToString("R", CultureInfo.InvariantCulture) + "f";
		}

		private void EmitStringProp(AttributeSyntax a, AttributeValueSyntax value, string target)
		{
			string? literal = value.LiteralValue;
			if (literal != null)
			{
				AttrLine(a, target + " = " + Literal(literal) + ";");
				return;
			}
			ExpressionSyntax? expression = SingleExpression(value);
			if (expression != null)
			{
				(string code, int offset) = ExpressionToken(expression);
				Mapped(target + " = ", code, offset, ";");
				return;
			}
			AttrLine(a, target + " = " + StringValue(value) + ";");
		}

		private void EmitBoundStyleProp(AttributeSyntax a, AttributeValueSyntax value, string v, string member)
		{
			string valueType = member == "Class" ? "ClassValue" : "StyleValue";
			string prefix = v + ".Bind" + member + " = () => ((global::JalleDor.UI." + valueType + ")(";
			ExpressionSyntax? expression = SingleExpression(value);
			if (expression != null)
			{
				(string code, int offset) = ExpressionToken(expression);
				Mapped(prefix, code, offset, ")).Text;");
				return;
			}
			AttrLine(a, prefix + StringValue(value) + ")).Text;");
		}

		private string EmitComponent(ElementSyntax e)
		{
			ComponentInfo? info = _options.Catalog?.Resolve(CatalogKey(e), _scope);
			string typeName = info != null ? "global::" + info.FullName : e.Name;
			string type = typeName + (e.TypeArguments != null ? "<" + e.TypeArguments + ">" : "");
			string v = Next("__n");
			int start = _sb.Length;
			Mapped("var " + v + " = new", " " + type + "()", e.NameSpan.Start - 1, ";", record: false);
			RecordElementName(start, e, typeName);
			AttributeSyntax? bindEvent = e.FindAttribute("@bind:event");
			bool isElement = info != null && info.IsElement;
			bool outerSplat = _currentHasSplat;
			_currentHasSplat = HasSplat(e);
			string? capture = info?.CaptureUnmatchedProp;
			string? captured = null;
			if (capture != null)
			{
				foreach (AttributeSyntax a in e.Attributes)
				{
					if (IsSplat(a))
					{
						TryCapture(a, v, info!, ref captured);
					}
					else if (IsCaptureProp(a, capture) && a.Value != null && a.Value.Parts.Count > 0)
					{
						ValueCode code = CodeValue(a.Value);
						EnsureCaptured(v, ref captured);
						Mapped(captured + ".AddRange(((", code.Text, code.Offset, "))" + SplatSuppression + ");", a.Span.Start, SourceMappingKind.AttributeValueExpression);
					}
				}
			}
			foreach (AttributeSyntax a in e.Attributes)
			{
				if (isElement && IsSplat(a)) continue;
				if (capture != null && (IsSplat(a) || (IsCaptureProp(a, capture) && a.Value != null && a.Value.Parts.Count > 0))) continue;
				if (capture != null && TryCapture(a, v, info!, ref captured)) continue;
				if (a.IsDirective) EmitDirectiveAttribute(a, v, null, info, bindEvent);
				else EmitComponentAttribute(a, v, info);
			}
			if (captured != null) Line(v + "." + capture + " = " + captured + ";");
			_currentHasSplat = outerSplat;
			if (isElement) EmitElementSplats(e, v);
			if (_scoped && isElement) Line(v + ".__Scope = __StyleScope;");
			var children = new List<SyntaxNode>();
			foreach (SyntaxNode child in e.Children)
			{
				PropInfo? slot = info != null && child is ElementSyntax { ElementKind: ElementKind.Component } slotElement ? info.FindProp(slotElement.Name) : null;
				if (slot != null && (slot.Kind == PropKind.Slot || slot.Kind == PropKind.Template))
				{
					EmitSlot((ElementSyntax)child, slot, v);
					continue;
				}
				children.Add(child);
			}
			EmitChildren(e, v, children);
			return v;
		}

		private static bool IsSplat(AttributeSyntax a)
		{
			return a.IsDirective && a.Name == "attributes" && a.Parameter == null;
		}

		private string SplatSuppression => _options.EmitNullableRestore ? "!" : "";

		private static bool IsCaptureProp(AttributeSyntax a, string capture)
		{
			if (!a.IsDirective && a.Name.Length > 0)
				return (char.IsLower(a.Name[0]) ? PropertyName(a.Name) : a.Name) == capture;
			return false;
		}

		private void EmitElementSplats(ElementSyntax e, string v)
		{
			foreach (AttributeSyntax a in e.Attributes)
			{
				if (!IsSplat(a) || a.Value == null || a.Value.Parts.Count == 0) continue;
				ValueCode code = CodeValue(a.Value);
				Mapped(v + ".MergeAttributes(((", code.Text, code.Offset, "))" + SplatSuppression + ");", a.Span.Start, SourceMappingKind.AttributeValueExpression);
			}
		}

		private bool TryCapture(AttributeSyntax a, string v, ComponentInfo info, ref string? captured)
		{
			if (a.IsDirective)
			{
				if (IsSplat(a))
				{
					if (a.Value == null || a.Value.Parts.Count == 0) return true;
					ValueCode splat = CodeValue(a.Value);
					EnsureCaptured(v, ref captured);
					Mapped(captured + ".AddRange(((", splat.Text, splat.Offset, "))" + SplatSuppression + ");", a.Span.Start, SourceMappingKind.AttributeValueExpression);
					return true;
				}
				if (a.Parameter != null || !a.Name.StartsWith("on", StringComparison.Ordinal) || a.Name.Length <= 2) return false;
				string eventName = a.Name.Substring(2);
				RuntimeEvent? runtimeEvent = RuntimeElements.AnyEvent(eventName);
				if (info.FindProp(runtimeEvent?.Member ?? "On" + Pascal(eventName)) != null) return false;
				if (a.Value == null || a.Value.Parts.Count == 0) return true;
				ValueCode handler = CodeValue(a.Value);
				EnsureCaptured(v, ref captured);
				string key = Literal(a.Name);
				if (runtimeEvent != null)
					Mapped(captured + ".Merge(" + key + ", global::JalleDor.UI.EventHandlers.Wrap<global::JalleDor.UI." + runtimeEvent.ArgsType + ">(", handler.Text, handler.Offset, "));", a.Span.Start, SourceMappingKind.AttributeValueExpression);
				else
					Mapped(captured + ".Merge(" + key + ", ", handler.Text, handler.Offset, ");", a.Span.Start, SourceMappingKind.AttributeValueExpression);
				return true;
			}
			if (a.Name.Length == 0 || !char.IsLower(a.Name[0])) return false;
			if (info.FindProp(PropertyName(a.Name)) != null) return false;
			EnsureCaptured(v, ref captured);
			string name = Literal(a.Name);
			AttributeValueSyntax? value = a.Value;
			if (value == null)
			{
				AttrLine(a, captured + ".Merge(" + name + ", true);");
			}
			else if (value.LiteralValue is { } literal)
			{
				AttrLine(a, captured + ".Merge(" + name + ", " + Literal(literal) + ");");
			}
			else if (SingleExpression(value) is { } expression)
			{
				(string code, int offset) = ExpressionToken(expression);
				Mapped(captured + ".Merge(" + name + ", (", code, offset, "));", -1, SourceMappingKind.AttributeValueExpression);
			}
			else
			{
				AttrLine(a, captured + ".Merge(" + name + ", " + StringValue(value) + ");");
			}
			return true;
		}

		private void EnsureCaptured(string v, ref string? captured)
		{
			if (captured != null) return;
			captured = v + "_attrs";
			Line("var " + captured + " = new global::JalleDor.UI.AttributeDictionary();");
		}

		private void EmitComponentAttribute(AttributeSyntax a, string v, ComponentInfo? info)
		{
			bool lower = a.Name.Length > 0 && char.IsLower(a.Name[0]);
			if (info != null && info.IsElement && lower)
			{
				RuntimeAttr? attr = RuntimeElements.Attribute("", a.Name);
				if (attr != null)
				{
					EmitRuntimeAttribute("div", a, attr, v);
					return;
				}
			}
			string member = lower ? PropertyName(a.Name) : a.Name;
			PropInfo? prop = info?.FindProp(member);
			string target = v + "." + member;
			int start = _sb.Length;
			_attributeDepth++;
			try
			{
				if (a.Value == null)
				{
					AttrLine(a, target + " = true;");
					return;
				}
				if (prop != null ? prop.Kind == PropKind.String : lower || IsMixedText(a.Value))
				{
					EmitStringProp(a, a.Value, target);
					return;
				}
				ValueCode code = CodeValue(a.Value);
				Mapped(target + " = ", code.Text, code.Offset, ";", a.Span.Start);
			}
			finally
			{
				_attributeDepth--;
				RecordToken(start, member, a.NameSpan, SourceMappingKind.AttributeName, a.Name);
			}
		}

		private void EmitSlot(ElementSyntax slotElement, PropInfo slot, string owner)
		{
			if (slot.Kind == PropKind.Slot)
			{
				string list = Next("__s");
				int capacity = StaticChildCapacity(slotElement.Children);
				Line(capacity > 0 ? string.Format("var {0} = new {1}NodeList({2});", list, UI, capacity) : "var " + list + " = new global::JalleDor.UI.NodeList();");
				EmitNodes(slotElement.Children, list);
				Line(owner + "." + slot.Name + " = " + list + ";");
				return;
			}
			string context = "context";
			AttributeSyntax? contextAttribute = slotElement.FindAttribute("Context");
			if (contextAttribute != null)
			{
				string? name = contextAttribute.Value?.LiteralText?.Trim();
				if (name != null && MarkupValidator.IsValidClassName(name))
					context = name;
				else
					_diagnostics.Error("AW4004", contextAttribute.Value?.Span ?? contextAttribute.NameSpan, "模板的 Context 必须是一个 C# 标识符（lambda 参数名），如 Context=\"item\"");
			}
			string templateList = Next("__t");
			int templateCapacity = StaticChildCapacity(slotElement.Children);
			Line(owner + "." + slot.Name + " = " + context + " =>");
			Line("{");
			_indent++;
			Line(templateCapacity > 0 ? string.Format("var {0} = new {1}NodeList({2});", templateList, UI, templateCapacity) : "var " + templateList + " = new global::JalleDor.UI.NodeList();");
			EmitNodes(slotElement.Children, templateList);
			Line("return new global::JalleDor.UI.Fragment(" + templateList + ");");
			_indent--;
			Line("};");
		}

		private void EmitChildren(ElementSyntax e, string v, IReadOnlyList<SyntaxNode> children)
		{
			if (children.Count == 0) return;
			string list = Next("__c");
			int capacity = StaticChildCapacity(children);
			Line(capacity > 0 ? string.Format("var {0} = new {1}NodeList({2});", list, UI, capacity) : "var " + list + " = new global::JalleDor.UI.NodeList();");
			EmitNodes(children, list);
			Map(e.NameSpan.Start);
			Line(v + ".Children = " + list + ";");
			Hidden();
		}

		private static int StaticChildCapacity(IReadOnlyList<SyntaxNode> nodes)
		{
			int count = 0;
			for (int i = 0; i < nodes.Count; i++)
			{
				switch (nodes[i])
				{
					case TextSyntax or ExpressionSyntax or ElementSyntax or FragmentSyntax or IfSyntax:
						count++;
						break;
					case LineTextSyntax line:
						count += StaticChildCapacity(line.Children);
						break;
					case LoopSyntax:
						count += 4;
						break;
				}
			}
			return count;
		}

		private void EmitDirectiveAttribute(AttributeSyntax a, string v, string? intrinsic, ComponentInfo? info, AttributeSyntax? bindEvent)
		{
			string? token = DirectiveToken(a, intrinsic, info);
			int start = _sb.Length;
			_attributeDepth++;
			try
			{
				if (a.Value == null || a.Value.Parts.Count == 0) return;
				ValueCode code = CodeValue(a.Value);
				switch (a.Name)
				{
					case "key":
					{
						string key = code.Text.Trim();
						if (key == "null" || key == "default")
							Mapped(v + ".Key = ", code.Text, code.Offset, ";", a.Span.Start);
						else
							Mapped(v + ".Key = global::JalleDor.UI.Node.KeyOf(", code.Text, code.Offset, ");", a.Span.Start);
						return;
					}
					case "ref":
						if (!ComponentLacks(a, info, "Ref", "组件引用"))
							Mapped(v + ".Ref = ", code.Text, code.Offset, ";", a.Span.Start);
						return;
					case "attributes":
						if (!ComponentLacks(a, info, "Attributes", "组件的属性透传（组件可以声明 [CaptureUnmatchedAttributes] AttributeDictionary 类型的 Prop）"))
							Mapped(v + ".Attributes.AddRange(", code.Text, code.Offset, ");", a.Span.Start);
						return;
					case "bind":
					{
						if (a.Parameter != null || (intrinsic != "input" && intrinsic != "textarea")) return;
						string eventMember = bindEvent?.Value?.LiteralValue?.Trim() == "change" ? "OnChange" : "OnInput";
						EmitBind(a, v, "Value", eventMember, "__e", "__e.Value", code);
						return;
					}
				}
				if (a.Name.StartsWith("bind-", StringComparison.Ordinal))
				{
					if (a.Parameter != null) return;
					string member = a.Name.Substring(5);
					if (member.Length == 0 || intrinsic != null) return;
					EmitBind(a, v, member, member + "Changed", "__v", "__v", code);
					return;
				}
				if (!a.Name.StartsWith("on", StringComparison.Ordinal) || a.Name.Length <= 2) return;
				string eventName = a.Name.Substring(2);
				if (intrinsic != null)
				{
					RuntimeEvent? runtimeEvent = RuntimeElements.Event(intrinsic, eventName);
					if (runtimeEvent == null)
					{
						if (IntrinsicElements.IsKnownEvent(eventName))
							_diagnostics.Error("AW4012", a.NameSpan, "事件 @" + a.Name + " 尚未被运行时（JalleDor.UI）实现：<" + intrinsic + "> 上没有对应的处理器属性");
						return;
					}
					Mapped(v + "." + runtimeEvent.Member + " = global::JalleDor.UI.EventHandlers.Wrap<global::JalleDor.UI." + runtimeEvent.ArgsType + ">(" + HandlerCacheArgs(runtimeEvent.ArgsType), code.Text, code.Offset, ");", a.Span.Start);
					return;
				}
				RuntimeEvent? known = RuntimeElements.AnyEvent(eventName);
				string handlerMember = known?.Member ?? "On" + Pascal(eventName);
				PropInfo? prop = info?.FindProp(handlerMember);
				string? argsType = prop == null ? known?.ArgsType : RuntimeElements.EventArgsOfHandlerType(prop.TypeName);
				if (prop != null && prop.TypeName == null) argsType = known?.ArgsType;
				if (argsType != null)
					Mapped(v + "." + handlerMember + " = global::JalleDor.UI.EventHandlers.Wrap<global::JalleDor.UI." + argsType + ">(" + HandlerCacheArgs(argsType), code.Text, code.Offset, ");", a.Span.Start);
				else
					Mapped(v + "." + handlerMember + " = ", code.Text, code.Offset, ";", a.Span.Start);
			}
			finally
			{
				_attributeDepth--;
				if (token != null) RecordToken(start, token, a.NameSpan, SourceMappingKind.AttributeName, a.FullName);
				if (a.ParameterSpan is TextSpan parameterSpan)
					Record(parameterSpan, _sb.Length, 0, SourceMappingKind.AttributeParameter, a.Parameter);
			}
		}

		private static string? DirectiveToken(AttributeSyntax a, string? intrinsic, ComponentInfo? info)
		{
			switch (a.Name)
			{
				case "key":
					return "Key";
				case "ref":
					return "Ref";
				case "attributes":
					return "Attributes";
				case "bind":
					return a.Parameter != null ? null : "Value";
			}
			if (a.Name.StartsWith("bind-", StringComparison.Ordinal) && a.Parameter == null) return a.Name.Substring(5);
			if (!a.Name.StartsWith("on", StringComparison.Ordinal) || a.Name.Length <= 2) return null;
			string eventName = a.Name.Substring(2);
			if (intrinsic != null) return RuntimeElements.Event(intrinsic, eventName)?.Member;
			return RuntimeElements.AnyEvent(eventName)?.Member ?? "On" + Pascal(eventName);
		}

		private bool ComponentLacks(AttributeSyntax a, ComponentInfo? info, string member, string feature)
		{
			if (info == null || info.IsElement || info.FindProp(member) != null) return false;
			_diagnostics.Error("AW4012", a.NameSpan, "@" + a.Name + "：" + feature + "尚未被运行时（JalleDor.UI）实现，组件 " + info.FullName + " 也没有可写的 " + member + " 属性");
			return true;
		}

		private void EmitBind(AttributeSyntax a, string v, string valueMember, string eventMember, string param, string newValue, ValueCode code)
		{
			string target = code.Text.Trim();
			if (_stateTargets.Contains(target))
			{
				Mapped(v + "." + valueMember + " = global::JalleDor.UI.Binding.Get(", code.Text, code.Offset, ");", a.Span.Start);
				Map(a.Span.Start);
				Line(v + "." + eventMember + " = " + param + " => global::JalleDor.UI.Binding.Set(" + target + ", " + newValue + ");");
			}
			else
			{
				Mapped(v + "." + valueMember + " = ", code.Text, code.Offset, ";", a.Span.Start);
				Map(a.Span.Start);
				Line(v + "." + eventMember + " = " + param + " => " + target + " = " + newValue + ";");
			}
			Hidden();
		}

		private static bool IsMixedText(AttributeValueSyntax value)
		{
			bool hasText = false;
			bool hasExpression = false;
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is ExpressionSyntax)
				{
					hasExpression = true;
				}
				else if (part is AttributeLiteralSyntax literal)
				{
					foreach (char c in literal.Value)
					{
						if (char.IsLetter(c) || c == '_' || c > 127)
						{
							hasText = true;
							break;
						}
					}
				}
			}
			return hasText && hasExpression;
		}

		private static bool IsTrueFalseEnum(IntrinsicAttributeInfo info)
		{
			foreach (string value in info.EnumValues)
				if (value == "true") return true;
			return false;
		}

		private static ExpressionSyntax? SingleExpression(AttributeValueSyntax value)
		{
			ExpressionSyntax? only = null;
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is ExpressionSyntax expression)
				{
					if (only != null) return null;
					only = expression;
				}
				else if (part is AttributeLiteralSyntax literal && literal.Value.Trim().Length > 0)
				{
					return null;
				}
			}
			return only;
		}

		private static string StringValue(AttributeValueSyntax value)
		{
			if (value.Parts.Count == 0) return "\"\"";
			var parts = new List<string>();
			if (value.Parts[0] is ExpressionSyntax) parts.Add("\"\"");
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is AttributeLiteralSyntax literal)
					parts.Add(Literal(literal.Value));
				else if (part is ExpressionSyntax expression)
					parts.Add("(" + ExpressionToken(expression).Code + ")");
			}
			return string.Join(" + ", parts);
		}

		private static ValueCode CodeValue(AttributeValueSyntax value)
		{
			ExpressionSyntax? expression = SingleExpression(value);
			if (expression != null)
			{
				(string code, int offset) = ExpressionToken(expression);
				return new ValueCode(code, offset);
			}
			if (value.Parts.Count == 1 && value.Parts[0] is AttributeLiteralSyntax literal)
			{
				string text = literal.Text;
				int lead = 0;
				while (lead < text.Length && char.IsWhiteSpace(text[lead])) lead++;
				string trimmed = text.Trim();
				return trimmed.Length != 0 ? new ValueCode(trimmed, literal.Span.Start + lead) : new ValueCode("default", -1);
			}
			var builder = new StringBuilder();
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is AttributeLiteralSyntax piece)
					builder.Append(piece.Text);
				else if (part is ExpressionSyntax partExpression)
					builder.Append('(').Append(ExpressionToken(partExpression).Code).Append(')');
			}
			string joined = builder.ToString().Trim();
			return new ValueCode(joined.Length == 0 ? "default" : joined, -1);
		}

		private string Next(string prefix)
		{
			return prefix + (_counter++).ToString(CultureInfo.InvariantCulture);
		}

		private string HandlerCacheArgs(string argsType)
		{
			string index = _handlerFields.Count.ToString(CultureInfo.InvariantCulture);
			string state = "__hs" + index;
			string result = "__hr" + index;
			_handlerFields.Add((state, result, argsType));
			return "ref " + state + ", ref " + result + ", ";
		}

		private void Line(string text)
		{
			if (text.Length > 0)
				for (int i = 0; i < _indent; i++) _sb.Append("    ");
			_sb.Append(text).Append('\n');
		}

		private void Raw(string text)
		{
			_sb.Append(text).Append('\n');
		}

		private void Map(int offset)
		{
			if (!_lines) return;
			int line = _source.GetLinePosition(offset).Line;
			Raw("#line " + line.ToString(CultureInfo.InvariantCulture) + " \"" + _linePath + "\"");
		}

		private void Hidden()
		{
			if (_lines) Raw("#line hidden");
		}

		private void EnhancedMap(TextSpan sourceSpan, int padding)
		{
			LinePosition start = _source.GetLinePosition(sourceSpan.Start);
			int lastOffset = sourceSpan.End > sourceSpan.Start ? sourceSpan.End - 1 : sourceSpan.Start;
			LinePosition end = _source.GetLinePosition(lastOffset);
			Raw("#line (" + start.Line.ToString(CultureInfo.InvariantCulture) + "," + start.Column.ToString(CultureInfo.InvariantCulture)
				+ ")-(" + end.Line.ToString(CultureInfo.InvariantCulture) + "," + Math.Max(1, end.Column).ToString(CultureInfo.InvariantCulture)
				+ ") " + (padding + 1).ToString(CultureInfo.InvariantCulture) + " \"" + _linePath + "\"");
		}

		private void AttrLine(AttributeSyntax a, string text)
		{
			int start = _sb.Length;
			Map(a.Span.Start);
			Line(text);
			Hidden();
			if (a.Value != null) RecordValueExpressions(start, a.Value);
		}

		private void Mapped(string prefix, string code, int codeOffset, string suffix, int fallbackOffset = -1, SourceMappingKind? kind = null, bool record = true)
		{
			SourceMappingKind mappingKind = kind ?? (_attributeDepth > 0 ? SourceMappingKind.AttributeValueExpression : SourceMappingKind.Expression);
			if (!_lines)
			{
				bool space = prefix.Length > 0 && !prefix.EndsWith("(", StringComparison.Ordinal) && !prefix.EndsWith(" ", StringComparison.Ordinal)
					&& code.Length > 0 && !code.StartsWith(" ", StringComparison.Ordinal);
				string text = space ? prefix + " " + code + suffix : prefix + code + suffix;
				int start = _sb.Length;
				Line(text);
				if (record && codeOffset >= 0 && code.Length > 0)
					Record(new TextSpan(codeOffset, code.Length), start + _indent * 4 + prefix.Length + (space ? 1 : 0), code.Length, mappingKind);
				return;
			}
			if (codeOffset < 0)
			{
				Map(fallbackOffset < 0 ? 0 : fallbackOffset);
				Line(prefix + code + suffix);
				Hidden();
				return;
			}
			if (prefix.Length > 0) Line(prefix);
			if (_enhanced && code.Length > 0)
			{
				int padding = PaddingFor(codeOffset, code);
				EnhancedMap(new TextSpan(codeOffset, code.Length), padding);
				if (padding > 0) _sb.Append(' ', padding);
				int start = _sb.Length;
				_sb.Append(code).Append(suffix).Append('\n');
				if (record) Record(new TextSpan(codeOffset, code.Length), start, code.Length, mappingKind);
				Hidden();
				return;
			}
			Map(codeOffset);
			Pad(codeOffset, code);
			int codeStart = _sb.Length;
			_sb.Append(code).Append(suffix).Append('\n');
			if (record && code.Length > 0) Record(new TextSpan(codeOffset, code.Length), codeStart, code.Length, mappingKind);
			Hidden();
		}

		private int Pad(int offset, string code)
		{
			int padding = PaddingFor(offset, code);
			_sb.Append(' ', padding);
			return padding;
		}

		private int PaddingFor(int offset, string code)
		{
			if (code.Length > 0 && (code[0] == '\n' || code[0] == '\r')) return 0;
			int column = _source.GetLinePosition(offset).Column;
			return column - 1 > MaxPadding ? 0 : column - 1;
		}

		private void MappedRaw(string code, int offset)
		{
			int start;
			if (!_lines)
			{
				start = _sb.Length;
				_sb.Append(code).Append('\n');
			}
			else
			{
				Map(offset);
				Pad(offset, code);
				start = _sb.Length;
				_sb.Append(code).Append('\n');
				Hidden();
			}
			if (code.Length > 0) Record(new TextSpan(offset, code.Length), start, code.Length, SourceMappingKind.CodeBlock);
		}

		private void Record(TextSpan jalledorSpan, int generatedStart, int generatedLength, SourceMappingKind kind, string? sourceName = null)
		{
			if (_sourceMappings == null || generatedLength < 0 || jalledorSpan.Length <= 0) return;
			if (jalledorSpan.Start < 0 || jalledorSpan.End > _source.Length) return;
			if (generatedStart < 0 || generatedStart + generatedLength > _sb.Length) return;
			_sourceMappings.Add(new PendingMapping(jalledorSpan, generatedStart, generatedLength, kind, sourceName));
		}

		private void RecordToken(int from, string token, TextSpan jalledorSpan, SourceMappingKind kind, string? sourceName = null)
		{
			if (_sourceMappings == null || token.Length == 0) return;
			int found = IndexOfGenerated(from, token);
			if (found >= 0) Record(jalledorSpan, found, token.Length, kind, sourceName);
		}

		private int IndexOfGenerated(int from, string value)
		{
			if (value.Length == 0) return -1;
			int start = Math.Max(0, from);
			int window = Math.Max(4096, value.Length + 512);
			int last = Math.Min(_sb.Length - value.Length, start + window);
			for (int i = start; i <= last; i++)
			{
				int j = 0;
				while (j < value.Length && _sb[i + j] == value[j]) j++;
				if (j == value.Length) return i;
			}
			return -1;
		}

		private void RecordValueExpressions(int from, AttributeValueSyntax value)
		{
			if (_sourceMappings == null) return;
			foreach (SyntaxNode part in value.Parts)
			{
				if (part is not ExpressionSyntax expression) continue;
				(string code, int offset) = ExpressionToken(expression);
				if (offset < 0 || code.Length == 0) continue;
				string token = "(" + code + ")";
				int found = IndexOfGenerated(from, token);
				if (found < 0)
				{
					found = IndexOfGenerated(from, code);
					token = code;
				}
				if (found >= 0) Record(new TextSpan(offset, code.Length), found, token.Length, SourceMappingKind.AttributeValueExpression);
			}
		}

		private static (string Code, int Offset) ExpressionToken(ExpressionSyntax e)
		{
			if (!e.IsIncompleteMemberAccess) return (e.Code, e.CodeSpan.Start);
			string code = e.Code;
			int length = code.Length;
			if (length > 0 && code[length - 1] == '.')
			{
				length--;
				if (length > 0 && (code[length - 1] == '?' || code[length - 1] == '!')) length--;
			}
			if (length == 0) return ("default", -1);
			char last = code[length - 1];
			if (!(char.IsLetterOrDigit(last) || last == '_' || last == ')' || last == ']')) return ("default", -1);
			string trimmed = code.Substring(0, length);
			if (trimmed.IndexOf("..", StringComparison.Ordinal) >= 0) return ("default", -1);
			return (trimmed, e.CodeSpan.Start);
		}

		private void RecordElementName(int from, ElementSyntax e, string typeName)
		{
			if (_sourceMappings == null || e.Name.Length == 0) return;
			int found = IndexOfGenerated(from, typeName);
			if (found < 0) return;
			int nameStart;
			int nameLength;
			if (typeName.EndsWith(e.Name, StringComparison.Ordinal))
			{
				nameStart = found + typeName.Length - e.Name.Length;
				nameLength = e.Name.Length;
			}
			else
			{
				int dot = typeName.LastIndexOf('.');
				nameStart = found + dot + 1;
				nameLength = typeName.Length - dot - 1;
			}
			Record(e.NameSpan, nameStart, nameLength, SourceMappingKind.ElementName, e.Name);
			if (e.EndTagSpan is TextSpan endTag)
			{
				int endName = endTag.Start + 2;
				if (endName + e.Name.Length <= _source.Length)
					Record(new TextSpan(endName, e.Name.Length), nameStart, nameLength, SourceMappingKind.EndElementName, e.Name);
			}
			string? typeArguments = e.TypeArguments;
			if (typeArguments != null && typeArguments.Length > 0 && e.NameSpan.End < _source.Length && _source[e.NameSpan.End] == '<')
			{
				int argumentStart = e.NameSpan.End + 1;
				while (argumentStart < _source.Length && char.IsWhiteSpace(_source[argumentStart])) argumentStart++;
				if (argumentStart + typeArguments.Length <= _source.Length)
				{
					int generated = IndexOfGenerated(from, "<" + typeArguments + ">");
					if (generated >= 0)
						Record(new TextSpan(argumentStart, typeArguments.Length), generated + 1, typeArguments.Length, SourceMappingKind.TypeArgument, typeArguments);
				}
			}
		}

		private TextSpan IfKeywordSpan(IfBranchSyntax branch)
		{
			if (branch.KeywordSpan is TextSpan span) return span;
			int start = branch.Span.Start;
			switch (branch.BranchKind)
			{
				case IfBranchKind.If:
					return new TextSpan(start, 3);
				case IfBranchKind.Else:
					return new TextSpan(start, 4);
				default:
					for (int i = start + 4; i + 1 < _source.Length; i++)
						if (_source[i] == 'i' && _source[i + 1] == 'f') return TextSpan.FromBounds(start, i + 2);
					return new TextSpan(start, 4);
			}
		}

		private static string PropertyName(string attr)
		{
			return PropertyNames.TryGetValue(attr, out string? name) ? name : Pascal(attr);
		}
	}
}
