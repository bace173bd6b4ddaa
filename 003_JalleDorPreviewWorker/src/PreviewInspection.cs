using System.Runtime.Loader;
using System.Text.Json;
using JalleDor.Css;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Headless;
using JalleDor.Imaging;
using JalleDor.Render;
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.PreviewWorker;

/// <summary>
/// Record equality compares Children by list reference, so two trees with identical contents but
/// separate lists are unequal.
/// </summary>
public sealed record PreviewVisualNode(
	string Tag,
	string? Id,
	string? Classes,
	string? ComponentName,
	string? SourcePath,
	double X,
	double Y,
	double Width,
	double Height,
	IReadOnlyList<PreviewVisualNode> Children);

/// <summary>
/// Margins, padding, Id and TextPreview are optional and default to zero or null, so a result built
/// without them reads as having no spacing, not as unknown.
/// </summary>
public sealed record PreviewInspectResult(
	bool Found,
	string Tag,
	string? Classes,
	string? ComponentName,
	string? SourcePath,
	double X,
	double Y,
	double Width,
	double Height,
	string Display,
	string Background,
	string? Id = null,
	double MarginTop = 0,
	double MarginRight = 0,
	double MarginBottom = 0,
	double MarginLeft = 0,
	double PaddingTop = 0,
	double PaddingRight = 0,
	double PaddingBottom = 0,
	double PaddingLeft = 0,
	string? TextPreview = null);
