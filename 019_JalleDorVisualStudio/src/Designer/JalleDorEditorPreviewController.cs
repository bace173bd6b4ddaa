/*
 * Holds one text view's preview on/off state and raises an event on change; the latest choice from
 * any view becomes the default for views opened later in the session.
 */
using System;

namespace JalleDor.VisualStudio.Designer
{
 internal sealed class JalleDorEditorPreviewController
 {
 public static readonly object PropertyKey = new object();

 public bool IsPreviewVisible { get; private set; }
 public static bool GetInitialPreviewVisible()
 {
 if (_sessionDefaultPreviewVisible.HasValue)
 return _sessionDefaultPreviewVisible.Value;
 // With no package loaded the test is null != CodeOnly, which is true, so the preview starts
 // visible.
 return JalleDorPackage.Current?.Options.DefaultLayout != Options.DefaultDesignerLayout.CodeOnly;
 }
 public event Action<bool> SplitVisibilityChanged;

 public JalleDorEditorPreviewController(bool initiallyVisible)
 {
 IsPreviewVisible = initiallyVisible;
 }

 public void SetPreviewVisible(bool visible)
 {
 _sessionDefaultPreviewVisible = visible;
 if (IsPreviewVisible == visible)
 return;

 IsPreviewVisible = visible;
 SplitVisibilityChanged?.Invoke(visible);
 }
 private static bool? _sessionDefaultPreviewVisible;
}
}
