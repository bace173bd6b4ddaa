/*
 * Holds the user settings for the JalleDor options page: a custom language server path, the
 * default designer layout, live preview and caret-sync switches, and hot reload on save. The
 * package reads CustomLspPath at initialization, and applying the page passes the current value to
 * the shared RPC service again so a changed path reaches it without reloading the package.
 */
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using JalleDor.VisualStudio.Lsp;

namespace JalleDor.VisualStudio.Options
{
    /// <summary>
    /// Shown as JalleDor &gt; General in the options dialog. DialogPage persists these property
    /// values.
    /// </summary>
    public sealed class JalleDorOptionsPage : DialogPage
    {
        [Category("Language Server")]
        [DisplayName("Custom jalledor-lsp Path")]
        [Description("Optional path to jalledor-lsp.dll or jalledor-lsp.exe. Leave empty to use the bundled server automatically.")]
        public string CustomLspPath { get; set; } = string.Empty;

        [Category("Designer & Preview")]
        [DisplayName("Default Editor Layout")]
        [Description("Initial layout when opening a .jalledor file: side-by-side Split Preview or pure native Code Only.")]
        public DefaultDesignerLayout DefaultLayout { get; set; }

        [Category("Designer & Preview")]
        [DisplayName("Live Update While Typing")]
        [Description("Stream unsaved .jalledor and .css edits to the Live Preview artboard (150ms debounce, preserves State<T>).")]
        public bool LiveUpdateWhileTyping { get; set; } = true;

        [Category("Designer & Preview")]
        [DisplayName("Sync Code Caret & Design Selection")]
        [Description("Highlight the corresponding element on the Design Surface as you move the caret in .jalledor markup.")]
        public bool SyncSelectionWithCode { get; set; } = true;

        [Category("Hot Reload")]
        [DisplayName("Auto Hot Reload on Save During F5 Debug")]
        [Description("Automatically push .jalledor and .css patches to running JalleDor apps when saving during F5 debugging.")]
        public bool HotReloadOnSave { get; set; } = true;

        /// <summary>
        /// Runs after the base class applies the values, handing CustomLspPath to the RPC service
        /// with null in place of a workspace root.
        /// </summary>
        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            JalleDorRpcService.Instance.Configure(null, CustomLspPath);
        }
    }
}
