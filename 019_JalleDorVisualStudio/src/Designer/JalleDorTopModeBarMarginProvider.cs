/*
 * Adds a bar above each jalledor document editor with Code Only, Split Preview and Pop Out Window
 * buttons. Its provider fetches or creates the same per-view controller the right preview margin
 * uses, so a click here changes that controller, whose event shows or collapses the preview pane.
 * The bar re-syncs its toggles after its own clicks and whenever the controller reports a change.
 * Pop Out hides the inline preview first, then asks the loaded package to show the preview tool
 * window.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;

namespace JalleDor.VisualStudio.Designer
{
 [Export(typeof(IWpfTextViewMarginProvider))]
 [Name(JalleDorTopModeBarMargin.MarginName)]
 [Order(Before = PredefinedMarginNames.HorizontalScrollBar)]
 [MarginContainer(PredefinedMarginNames.Top)]
 [ContentType("jalledor")]
 [TextViewRole(PredefinedTextViewRoles.Document)]
 internal sealed class JalleDorTopModeBarMarginProvider : IWpfTextViewMarginProvider
 {
 public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
 {
 // Read before the factory runs, but used only if this view has no controller yet.
 var startWithPreview = JalleDorEditorPreviewController.GetInitialPreviewVisible();
 var controller = wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty(
 JalleDorEditorPreviewController.PropertyKey,
 () => new JalleDorEditorPreviewController(startWithPreview));
 return new JalleDorTopModeBarMargin(wpfTextViewHost, controller);
 }
 }

 internal sealed class JalleDorTopModeBarMargin : Border, IWpfTextViewMargin
 {
 public const string MarginName = "JalleDorTopModeBarMargin";

 private readonly IWpfTextViewHost _host;
 private readonly JalleDorEditorPreviewController _controller;
 private readonly ToggleButton _codeBtn;
 private readonly ToggleButton _splitBtn;
 private bool _disposed;

 public JalleDorTopModeBarMargin(IWpfTextViewHost host, JalleDorEditorPreviewController controller)
 {
 _host = host;
 _controller = controller;

 BorderThickness = new Thickness(0,0,0,1);
 Padding = new Thickness(8,3,8,3);
 SetResourceReference(BackgroundProperty, VsBrushes.CommandBarGradientBeginKey);
 SetResourceReference(BorderBrushProperty, VsBrushes.ToolWindowBorderKey);

 var dock = new DockPanel { LastChildFill = false };
 var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
 // Both toggles' checked states come from the single IsPreviewVisible flag.
 _codeBtn = MakeModeToggle("Code Only", isChecked: !controller.IsPreviewVisible);
 _splitBtn = MakeModeToggle("Split Preview", isChecked: controller.IsPreviewVisible);

 // A click on an already-checked toggle unchecks it, and an unchanged state raises no event, so
 // SyncButtons must run here to check it again; focus then returns to the code.
 _codeBtn.Click += (_, __) => { _controller.SetPreviewVisible(false); SyncButtons(); _host.TextView.VisualElement.Focus(); };
 _splitBtn.Click += (_, __) => { _controller.SetPreviewVisible(true); SyncButtons(); };

 var popOut = new Button
 {
 Content = "Pop Out Window",
 Padding = new Thickness(8,2,8,2),
 Margin = new Thickness(6,0,0,0),
 FontSize = 11,
 BorderThickness = new Thickness(1),
 ToolTip = "Open JalleDor Live Preview in a dockable ToolWindow (for second monitor / Pin)"
 };
 popOut.SetResourceReference(BackgroundProperty, VsBrushes.ToolWindowBackgroundKey);
 popOut.SetResourceReference(Control.ForegroundProperty, VsBrushes.WindowTextKey);
 popOut.SetResourceReference(BorderBrushProperty, VsBrushes.ToolWindowBorderKey);
 popOut.Click += (_, __) =>
 {
 // Hiding the inline pane also sets the session default, so editors opened later start code-only.
 _controller.SetPreviewVisible(false);
 SyncButtons();
 // Runs without being awaited; if the package doesn't load, no tool window is shown.
 ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
 {
 var pkg = await JalleDorPackage.EnsureLoadedAsync();
 if (pkg != null)
 await pkg.ShowPreviewToolWindowAsync();
 });
 };

 buttons.Children.Add(_codeBtn);
 buttons.Children.Add(_splitBtn);
 buttons.Children.Add(popOut);
 dock.Children.Add(buttons);
 // With LastChildFill false the buttons dock left and the label right, leaving empty space between
 // them.
 DockPanel.SetDock(buttons, Dock.Left);

 var label = new TextBlock
 {
 Text = "JalleDor · Native Editor + Live Preview",
 FontSize = 11,
 Opacity = 0.7,
 VerticalAlignment = VerticalAlignment.Center
 };
 label.SetResourceReference(TextBlock.ForegroundProperty, VsBrushes.WindowTextKey);
 dock.Children.Add(label);
 DockPanel.SetDock(label, Dock.Right);

 Child = dock;

 _controller.SplitVisibilityChanged += OnVisibilityChanged;
 SyncButtons();
 }

 private static ToggleButton MakeModeToggle(string text, bool isChecked)
 {
 return new ToggleButton
 {
 Content = text,
 IsChecked = isChecked,
 Padding = new Thickness(9,2,9,2),
 Margin = new Thickness(0,0,3,0),
 FontSize = 11,
 BorderThickness = new Thickness(1)
 };
 }

 private void OnVisibilityChanged(bool _)
 {
 SyncButtons();
 }

 private void SyncButtons()
 {
 // One flag drives both toggles, so exactly one ends up checked.
 var split = _controller.IsPreviewVisible;
 _codeBtn.IsChecked = !split;
 _splitBtn.IsChecked = split;
 ApplyToggleStyle(_codeBtn, !split);
 ApplyToggleStyle(_splitBtn, split);
 }

 private static void ApplyToggleStyle(ToggleButton btn, bool active)
 {
 // Active toggles get fixed blue brushes; inactive ones are set back to theme resource references,
 // replacing those brushes.
 if (active)
 {
 btn.Background = new System.Windows.Media.SolidColorBrush(
 System.Windows.Media.Color.FromRgb(0, 122, 204));
 btn.Foreground = System.Windows.Media.Brushes.White;
 btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
 System.Windows.Media.Color.FromRgb(56, 189, 248));
 }
 else
 {
 btn.SetResourceReference(BackgroundProperty, VsBrushes.ToolWindowBackgroundKey);
 btn.SetResourceReference(Control.ForegroundProperty, VsBrushes.WindowTextKey);
 btn.SetResourceReference(BorderBrushProperty, VsBrushes.ToolWindowBorderKey);
 }
 }

 public FrameworkElement VisualElement => this;
 /// <summary>
 /// The height includes border and padding, which the top container reserves.
 /// </summary>
 public double MarginSize => ActualHeight;
 public bool Enabled => !_disposed;

 public ITextViewMargin GetTextViewMargin(string marginName) =>
 string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;

 public void Dispose()
 {
 if (_disposed) return;
 _disposed = true;
 // Detached so the controller, which the right margin also holds, stops calling into this bar.
 _controller.SplitVisibilityChanged -= OnVisibilityChanged;
 }
 }
}
