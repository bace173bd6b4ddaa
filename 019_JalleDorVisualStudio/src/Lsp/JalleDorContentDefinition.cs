using System.ComponentModel.Composition;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Utilities;

namespace JalleDor.VisualStudio.Lsp
{
    /// <summary>
    /// The "jalledor" content type that the language client and the editor margins are exported
    /// for, and the .jalledor extension mapped to it. It derives from the LSP client's remote
    /// content type so Visual Studio routes the buffers to JalleDorLanguageClient.
    /// </summary>
    public static class JalleDorContentDefinition
    {
        public const string ContentTypeName = "jalledor";

        [Export]
        [Name(ContentTypeName)]
        [BaseDefinition(CodeRemoteContentDefinition.CodeRemoteContentTypeName)]
        internal static ContentTypeDefinition JalleDorContentType;

        [Export]
        [FileExtension(".jalledor")]
        [ContentType(ContentTypeName)]
        internal static FileExtensionToContentTypeDefinition JalleDorFileExtension;
    }
}
