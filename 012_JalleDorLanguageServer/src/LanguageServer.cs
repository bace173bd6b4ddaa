/*
 * Runs a Language Server Protocol session over a JSON-RPC transport for the JalleDor language,
 * passing editor requests to a language service and writing the JSON replies. RunAsync reads one
 * message at a time, and HandleMessageAsync routes it by its method name to a handler. Each
 * handler pulls fields out of the params, asks the service for a result, and streams the reply
 * through the transport's writer callback using the shared range, edit and id writers. Document
 * notifications push diagnostics back to the client. The shutdown and exit flags carry state from
 * one message to the next and set both when the loop ends and which exit code it returns.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using JalleDor.LanguageServer.Analysis;

namespace JalleDor.LanguageServer;

/// <summary>
/// Handles one message at a time from a single loop, so the two lifecycle flags and the handler
/// list are only touched between awaits of that loop.
/// </summary>
public sealed class LanguageServer
{
    private readonly JsonRpcTransport _transport;
    private readonly JalleDorLanguageService _service;
    /// <summary>
    /// Set by a shutdown request and never cleared. ExitCode reads it to tell an orderly stop from
    /// an abrupt one.
    /// </summary>
    private bool _shutdownRequested;
    /// <summary>
    /// Set by the exit notification. RunAsync checks it before each read, so the loop stops after
    /// the message that set it.
    /// </summary>
    private bool _exitRequested;

    /// <summary>
    /// Kept in registration order, which is the order HandleMessageAsync tries them in.
    /// </summary>
    private readonly List<CustomLspHandler> _customHandlers = new();

    public LanguageServer(JsonRpcTransport transport, JalleDorLanguageService? service = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // Without an injected service the server builds its own default instance, which the
        // Service property then exposes.
        _service = service ?? new JalleDorLanguageService();
    }

    public JalleDorLanguageService Service => _service;
    public JsonRpcTransport Transport => _transport;

    /// <summary>
    /// For example, a shutdown request followed by exit gives 0. An exit with no shutdown before
    /// it, or a stream that ends first, gives 1.
    /// </summary>
    public int ExitCode => _shutdownRequested ? 0 : 1;

    public void RegisterHandler(CustomLspHandler handler)
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        // Duplicates are not checked. Adding the same handler twice only means the first copy is
        // the one that matches.
        _customHandlers.Add(handler);
    }

    /// <summary>
    /// The loop ends on exit, on cancellation, or when the transport returns no message. The
    /// returned code always comes from ExitCode at that moment.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        while (!_exitRequested && !cancellationToken.IsCancellationRequested)
        {
            JsonDocument? document;
            try
            {
                // A message is read fully before it is handled, so replies go out in the order the
                // messages arrived.
                document = await _transport.ReadMessageAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a read ends the session quietly instead of rethrowing.
                break;
            }
            catch (InvalidDataException)
            {
                // Malformed message; skip and continue.
                continue;
            }
            catch (JsonException)
            {
                // A message whose body is not valid JSON is dropped like a malformed frame. No
                // error reply is possible, because its id cannot be read.
                continue;
            }

            // A null document means the transport has no further message to give, which is treated
            // as the end of input.
            if (document is null) break;

            // The document is disposed once handling finishes, so no JsonElement taken from it may
            // be kept past HandleMessageAsync.
            using (document)
            {
                try
                {
                    // When cancellation is requested, an exception thrown here is not caught and
                    // leaves RunAsync.
                    await HandleMessageAsync(document.RootElement, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failing message must not end the session; a request still gets an error reply.
                    try
                    {
                        // The id is read again from the same root, because the exception may have
                        // come before or after HandleMessageAsync got its own copy.
                        var failedId = LspRequestId.FromJsonElement(document.RootElement);
                        if (failedId.Kind != LspRequestIdKind.NotificationOrAbsent)
                        {
                            // -32603 is the JSON-RPC internal error code. A failure while sending
                            // this reply is swallowed below, so one bad message cannot end the
                            // loop.
                            await SendErrorAsync(failedId, -32603, "Internal error", cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                }
            }
        }

        return ExitCode;
    }

    internal async Task HandleMessageAsync(JsonElement root, CancellationToken cancellationToken)
    {
        // The id is parsed before anything else, because the unknown-method path and the custom
        // handlers both need to know whether a reply is expected.
        var id = LspRequestId.FromJsonElement(root);
        // A missing or non-string method becomes empty, which matches no handler. Such a message
        // is answered with method not found only if it carries an id and is not a reply.
        var method = root.TryGetProperty("method", out var methodEl) && methodEl.ValueKind == JsonValueKind.String
            ? methodEl.GetString() ?? string.Empty
            : string.Empty;

        JsonElement paramsEl;
        // When params is absent, the element stays default (Undefined), and each handler's
        // ValueKind check treats that as nothing to read.
        if (!root.TryGetProperty("params", out paramsEl))
        {
            paramsEl = default;
        }

        // False for notifications. Only requests with this flag set get the method-not-found reply
        // at the end.
        var hasResponseId = id.Kind != LspRequestIdKind.NotificationOrAbsent;

        // Replies from the client to requests this server sent carry no method and need no answer.
        if (!root.TryGetProperty("method", out _) &&
            (root.TryGetProperty("result", out _) || root.TryGetProperty("error", out _)))
        {
            // This also drops the client's answer to the registerCapability request sent after
            // initialized, since that answer carries a result or error and no method.
            return;
        }

        if (method == "initialize")
        {
            // The workspace root is recorded before the capabilities reply is sent, so it is
            // already set when any later request arrives.
            HandleInitializeParams(paramsEl);
            await SendInitializeResultAsync(id, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "initialized")
        {
            // Registration is only sent when the service has glob patterns to watch. Otherwise the
            // client is never asked to report file changes.
            if (_service.FileSystemWatchers.Count > 0)
            {
                await _transport.WriteMessageAsync(w =>
                {
                    w.WriteStartObject();
                    w.WriteString("jsonrpc", "2.0");
                    // A fixed string id is used for this server-to-client request. The client's
                    // reply is dropped by the early return above.
                    w.WriteString("id", "jalledor-register-file-watchers");
                    w.WriteString("method", "client/registerCapability");
                    w.WriteStartObject("params");
                    w.WriteStartArray("registrations");
                    w.WriteStartObject();
                    w.WriteString("id", "jalledor-file-watchers");
                    w.WriteString("method", "workspace/didChangeWatchedFiles");
                    w.WriteStartObject("registerOptions");
                    w.WriteStartArray("watchers");
                    foreach (var watcher in _service.FileSystemWatchers)
                    {
                        w.WriteStartObject();
                        w.WriteString("globPattern", watcher);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject(); // registerOptions
                    w.WriteEndObject(); // registration
                    w.WriteEndArray(); // registrations
                    w.WriteEndObject(); // params
                    w.WriteEndObject();
                }, cancellationToken).ConfigureAwait(false);
            }
            return;
        }

        if (method == "shutdown")
        {
            // The reply is null per LSP. The session keeps running until an exit notification or
            // the end of input.
            _shutdownRequested = true;
            await SendNullResultAsync(id, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "exit")
        {
            // No reply is sent, because exit is a notification.
            _exitRequested = true;
            return;
        }

        // The document sync notifications below get no reply. They answer only by publishing
        // diagnostics.
        if (method == "textDocument/didOpen")
        {
            await HandleDidOpenAsync(paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/didChange")
        {
            await HandleDidChangeAsync(paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/didSave")
        {
            await HandleDidSaveAsync(paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/didClose")
        {
            await HandleDidCloseAsync(paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "workspace/didChangeWatchedFiles")
        {
            await HandleDidChangeWatchedFilesAsync(paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        // From here on, each built-in request handler always writes a reply with the request id,
        // using an empty or null result when the params cannot be read.
        if (method == "textDocument/completion")
        {
            await HandleCompletionAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/hover")
        {
            await HandleHoverAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/definition")
        {
            await HandleDefinitionAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/references")
        {
            await HandleReferencesAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/prepareRename")
        {
            await HandlePrepareRenameAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/rename")
        {
            await HandleRenameAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/formatting")
        {
            await HandleFormattingAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/codeAction")
        {
            await HandleCodeActionAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/documentColor")
        {
            await HandleDocumentColorAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/colorPresentation")
        {
            await HandleColorPresentationAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/semanticTokens/full")
        {
            await HandleSemanticTokensFullAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/linkedEditingRange")
        {
            await HandleLinkedEditingRangeAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/foldingRange")
        {
            await HandleFoldingRangeAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "textDocument/documentSymbol")
        {
            await HandleDocumentSymbolAsync(id, paramsEl, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Custom handlers are consulted only after every built-in method, so one registered under
        // a built-in name never runs. The first match in registration order wins. HandleAsync is
        // awaited while the message's JsonDocument is alive, and nothing is sent on its behalf;
        // any reply is the handler's own job.
        foreach (var handler in _customHandlers)
        {
            if (handler.CanHandle(method))
            {
                // If the message has no id property, idEl stays default, and the handler sees that
                // together with hasResponseId set to false.
                root.TryGetProperty("id", out var idEl);
                await handler.HandleAsync(method, hasResponseId, idEl, paramsEl, _transport, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        if (hasResponseId)
        {
            // -32601 is the JSON-RPC method-not-found code. An empty method name gives the message
            // text with nothing after the colon.
            await SendErrorAsync(id, -32601, $"Method not found: {method}", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Picks a single workspace root in priority order: the first workspace folder that has a
    /// string uri, then rootUri, then rootPath. Later sources are ignored once one is found.
    /// </summary>
    private void HandleInitializeParams(JsonElement @params)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;

        if (@params.TryGetProperty("workspaceFolders", out var folders) && folders.ValueKind == JsonValueKind.Array)
        {
            foreach (var folder in folders.EnumerateArray())
            {
                if (folder.TryGetProperty("uri", out var uri) && uri.ValueKind == JsonValueKind.String)
                {
                    // For example, with two folders whose uris are A and B, only A becomes the
                    // root. The return also skips rootUri and rootPath.
                    _service.SetWorkspaceRoot(uri.GetString()!);
                    return;
                }
            }
        }

        // Reached only when workspaceFolders is missing, is not an array, or has no entry with a
        // string uri.
        if (@params.TryGetProperty("rootUri", out var rootUri) && rootUri.ValueKind == JsonValueKind.String)
        {
            _service.SetWorkspaceRoot(rootUri.GetString()!);
            return;
        }

        if (@params.TryGetProperty("rootPath", out var rootPath) && rootPath.ValueKind == JsonValueKind.String)
        {
            _service.SetWorkspaceRoot(rootPath.GetString()!);
        }
    }

    /// <summary>
    /// The capabilities advertised here must match the methods HandleMessageAsync routes. A client
    /// may never send a request for a capability left out.
    /// </summary>
    private Task SendInitializeResultAsync(LspRequestId id, CancellationToken cancellationToken)
    {
        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartObject("result");
            w.WriteStartObject("capabilities");
            w.WriteStartObject("textDocumentSync");
            w.WriteBoolean("openClose", true);
            // In LSP, sync kind 2 is incremental, which is why HandleDidChangeAsync accepts
            // range-based content changes.
            w.WriteNumber("change", 2);
            w.WriteStartObject("save");
            // Asks the client to include the full text on save. HandleDidSaveAsync only updates
            // the document when that text is present.
            w.WriteBoolean("includeText", true);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteStartObject("completionProvider");
            w.WriteStartArray("triggerCharacters");
            // The client sends a completion request after typing any of these characters, besides
            // its own triggers.
            foreach (var tc in new[] { "@", "<", " ", ":", "-", ".", "\"", "'", "/", "[" })
            {
                w.WriteStringValue(tc);
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteBoolean("hoverProvider", true);
            w.WriteBoolean("definitionProvider", true);
            w.WriteBoolean("referencesProvider", true);
            w.WriteStartObject("renameProvider");
            w.WriteBoolean("prepareProvider", true);
            w.WriteEndObject();
            w.WriteBoolean("documentFormattingProvider", true);
            w.WriteBoolean("codeActionProvider", true);
            w.WriteBoolean("colorProvider", true);
            w.WriteBoolean("linkedEditingRangeProvider", true);
            w.WriteBoolean("foldingRangeProvider", true);
            w.WriteBoolean("documentSymbolProvider", true);
            w.WriteStartObject("semanticTokensProvider");
            w.WriteStartObject("legend");
            w.WriteStartArray("tokenTypes");
            // The legend's order defines the numeric token type and modifier indices inside the
            // semantic token data, so it must stay in step with SemanticTokensProvider.
            foreach (var t in SemanticTokensProvider.TokenTypes) w.WriteStringValue(t);
            w.WriteEndArray();
            w.WriteStartArray("tokenModifiers");
            foreach (var m in SemanticTokensProvider.TokenModifiers) w.WriteStringValue(m);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteBoolean("full", true);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteStartObject("serverInfo");
            w.WriteString("name", "JalleDor.LanguageServer");
            w.WriteString("version", "0.2.0");
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Used for requests whose LSP reply carries no data, such as shutdown.
    /// </summary>
    private Task SendNullResultAsync(LspRequestId id, CancellationToken cancellationToken)
    {
        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteNull("result");
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Writes a JSON-RPC error object with no data member. The id is echoed back, or written as
    /// null when the request had none.
    /// </summary>
    private Task SendErrorAsync(LspRequestId id, int code, string message, CancellationToken cancellationToken)
    {
        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartObject("error");
            w.WriteNumber("code", code);
            w.WriteString("message", message);
            w.WriteEndObject();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Opens the document in the service and publishes the diagnostics that come from its first
    /// analysis.
    /// </summary>
    private async Task HandleDidOpenAsync(JsonElement @params, CancellationToken cancellationToken)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;
        if (!@params.TryGetProperty("textDocument", out var doc)) return;

        var uri = doc.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() : null;
        var text = doc.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;

        // A didOpen message missing either the uri or the text is ignored, and no diagnostics are
        // sent.
        if (uri is null || text is null) return;

        var diagnostics = _service.OpenDocument(uri, text);
        await PublishDiagnosticsAsync(uri, diagnostics, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects every usable content change and hands them to the service in a single call, then
    /// publishes the diagnostics that result.
    /// </summary>
    private async Task HandleDidChangeAsync(JsonElement @params, CancellationToken cancellationToken)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;
        if (!@params.TryGetProperty("textDocument", out var doc)) return;

        var uri = doc.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() : null;
        if (uri is null) return;

        // A change that has no contentChanges array is ignored entirely, and no diagnostics are
        // republished.
        if (!@params.TryGetProperty("contentChanges", out var changes) || changes.ValueKind != JsonValueKind.Array)
            return;

        var textChanges = new List<LspTextChange>();
        foreach (var change in changes.EnumerateArray())
        {
            // Entries whose text is not a string are skipped, while the rest keep their order. The
            // order matters, because each incremental change applies to the text left by the one
            // before it.
            if (change.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
            {
                // A change without a range object stays null. LSP uses this form to replace the
                // whole document text.
                LspRange? range = null;
                if (change.TryGetProperty("range", out var rangeEl) && rangeEl.ValueKind == JsonValueKind.Object)
                {
                    range = ReadRange(rangeEl);
                }

                textChanges.Add(new LspTextChange(range, textEl.GetString() ?? string.Empty));
            }
        }

        // When no usable change was found, nothing is applied and no diagnostics are sent.
        if (textChanges.Count == 0) return;

        var diagnostics = _service.ApplyChanges(uri, textChanges);
        await PublishDiagnosticsAsync(uri, diagnostics, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resyncs the stored text from the saved content. A save without text changes nothing and
    /// publishes nothing.
    /// </summary>
    private async Task HandleDidSaveAsync(JsonElement @params, CancellationToken cancellationToken)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;
        if (!@params.TryGetProperty("textDocument", out var doc)) return;

        var uri = doc.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() : null;
        if (uri is null) return;

        // didSave includes the current text when save.includeText is true.
        if (@params.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
        {
            var diagnostics = _service.UpdateDocument(uri, textEl.GetString() ?? string.Empty);
            await PublishDiagnosticsAsync(uri, diagnostics, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the document from the service, then publishes an empty diagnostics list so the
    /// client clears that file's markers.
    /// </summary>
    private async Task HandleDidCloseAsync(JsonElement @params, CancellationToken cancellationToken)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;
        if (!@params.TryGetProperty("textDocument", out var doc)) return;

        var uri = doc.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() : null;
        if (uri is null) return;

        _service.CloseDocument(uri);
        await PublishDiagnosticsAsync(uri, Array.Empty<LspDiagnostic>(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes each changed file uri to the service, then republishes diagnostics for the documents
    /// the service reports back, since an edit outside the editor can affect open files.
    /// </summary>
    private async Task HandleDidChangeWatchedFilesAsync(JsonElement @params, CancellationToken cancellationToken)
    {
        if (@params.ValueKind != JsonValueKind.Object) return;
        if (!@params.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Array) return;

        var anyWatched = false;
        foreach (var change in changes.EnumerateArray())
        {
            // Change entries without a string uri are skipped. The change type field is not read.
            if (change.TryGetProperty("uri", out var uriEl) && uriEl.ValueKind == JsonValueKind.String)
            {
                _service.OnWatchedFileChanged(uriEl.GetString() ?? string.Empty);
                anyWatched = true;
            }
        }

        // The refresh runs once per notification, not once per changed file. For example, three
        // changed uris still produce a single pass over the open documents.
        if (!anyWatched) return;

        // Each document gets its own publishDiagnostics notification, and each is awaited before
        // the next is sent.
        foreach (var (uri, diagnostics) in _service.RefreshOpenDocumentsDiagnostics())
        {
            await PublishDiagnosticsAsync(uri, diagnostics, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Missing position data gives an empty array rather than a null result.
    /// </summary>
    private Task HandleCompletionAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspCompletionItem> items = Array.Empty<LspCompletionItem>();
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            items = _service.GetCompletions(uri, position);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var item in items)
            {
                w.WriteStartObject();
                w.WriteString("label", item.Label);
                w.WriteNumber("kind", item.Kind);
                w.WriteString("detail", item.Detail);
                w.WriteString("insertText", item.InsertText);
                w.WriteNumber("insertTextFormat", item.InsertTextFormat);
                // Documentation is always sent as markdown, and it is left out when empty.
                if (!string.IsNullOrEmpty(item.Documentation))
                {
                    w.WriteStartObject("documentation");
                    w.WriteString("kind", "markdown");
                    w.WriteString("value", item.Documentation!);
                    w.WriteEndObject();
                }
                if (!string.IsNullOrEmpty(item.SortText))
                {
                    w.WriteString("sortText", item.SortText);
                }
                if (!string.IsNullOrEmpty(item.FilterText))
                {
                    w.WriteString("filterText", item.FilterText);
                }
                // A textEdit, when present, tells the client which range to replace, instead of
                // leaving insertion to insertText alone.
                if (item.TextEdit is { } te)
                {
                    w.WritePropertyName("textEdit");
                    WriteTextEdit(w, te);
                }
                // The additionalTextEdits array is written only when it has at least one edit. A
                // null or empty list leaves the property out.
                if (item.AdditionalTextEdits is { Count: > 0 } addEdits)
                {
                    w.WriteStartArray("additionalTextEdits");
                    foreach (var e in item.AdditionalTextEdits)
                    {
                        WriteTextEdit(w, e);
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Replies with result null when the position cannot be read or the service finds nothing to
    /// show.
    /// </summary>
    private Task HandleHoverAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        LspHover? hover = null;
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            hover = _service.GetHover(uri, position);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            // LSP treats a null hover result as nothing to show at that position.
            if (hover is null)
            {
                w.WriteNull("result");
            }
            else
            {
                w.WriteStartObject("result");
                w.WriteStartObject("contents");
                w.WriteString("kind", "markdown");
                w.WriteString("value", hover.Contents);
                w.WriteEndObject();
                if (hover.Range is not null)
                {
                    WriteRange(w, "range", hover.Range.Value);
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Definitions and references share WriteLocationsAsync, so both always reply with an array of
    /// locations, which may be empty.
    /// </summary>
    private Task HandleDefinitionAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspLocation> locations = Array.Empty<LspLocation>();
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            locations = _service.GetDefinitions(uri, position);
        }

        return WriteLocationsAsync(id, locations, cancellationToken);
    }

    private Task HandleReferencesAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspLocation> locations = Array.Empty<LspLocation>();
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            var includeDeclaration = false;
            // includeDeclaration is true only for a literal JSON true. A missing context, false,
            // or any other value leaves it false.
            if (@params.TryGetProperty("context", out var context) &&
                context.TryGetProperty("includeDeclaration", out var inc) &&
                inc.ValueKind == JsonValueKind.True)
            {
                includeDeclaration = true;
            }
            locations = _service.GetReferences(uri, position, includeDeclaration);
        }

        return WriteLocationsAsync(id, locations, cancellationToken);
    }

    /// <summary>
    /// A null result tells the client that rename is not possible at this position. Otherwise the
    /// range and placeholder mark the name that will be renamed.
    /// </summary>
    private Task HandlePrepareRenameAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        LspPrepareRenameResult? prep = null;
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            prep = _service.PrepareRename(uri, position);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            if (prep is null)
            {
                w.WriteNull("result");
            }
            else
            {
                w.WriteStartObject("result");
                WriteRange(w, "range", prep.Range);
                w.WriteString("placeholder", prep.Placeholder);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }, cancellationToken);
    }

    private Task HandleRenameAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        LspWorkspaceEdit? edit = null;
        // The rename runs only when newName is a JSON string. Otherwise the reply is a null result
        // and no edit is made.
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) &&
            uri is not null &&
            @params.TryGetProperty("newName", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
        {
            edit = _service.Rename(uri, position, nameEl.GetString() ?? string.Empty);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            if (edit is null)
            {
                w.WriteNull("result");
            }
            else
            {
                w.WritePropertyName("result");
                WriteWorkspaceEdit(w, edit);
            }
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the client's formatting options with defaults of 2 and true, then asks the service for
    /// edits to the whole document.
    /// </summary>
    private Task HandleFormattingAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspTextEdit> edits = Array.Empty<LspTextEdit>();
        if (TryGetTextDocumentUri(@params, out var uri) && uri is not null)
        {
            var tabSize = 2;
            var insertSpaces = true;
            if (@params.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Object)
            {
                // A tabSize that is not a whole number fitting Int32, such as 4.5, leaves the
                // default of 2 in place.
                if (options.TryGetProperty("tabSize", out var tab) && tab.TryGetInt32(out var t)) tabSize = t;
                // insertSpaces is taken only when it is a JSON boolean. Any other value leaves the
                // default of true.
                if (options.TryGetProperty("insertSpaces", out var ins) &&
                    (ins.ValueKind == JsonValueKind.True || ins.ValueKind == JsonValueKind.False))
                {
                    insertSpaces = ins.GetBoolean();
                }
            }

            edits = _service.FormatDocument(uri, tabSize, insertSpaces);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var edit in edits)
            {
                WriteTextEdit(w, edit);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Code actions are requested only when a range object is present. Without one the reply is an
    /// empty array.
    /// </summary>
    private Task HandleCodeActionAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspCodeAction> actions = Array.Empty<LspCodeAction>();
        if (TryGetTextDocumentUri(@params, out var uri) &&
            uri is not null &&
            @params.TryGetProperty("range", out var rangeEl) &&
            rangeEl.ValueKind == JsonValueKind.Object)
        {
            var range = ReadRange(rangeEl);
            actions = _service.GetCodeActions(uri, range);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var action in actions)
            {
                w.WriteStartObject();
                w.WriteString("title", action.Title);
                w.WriteString("kind", action.Kind);
                // isPreferred is written only when set, and an absent value means false to the
                // client.
                if (action.IsPreferred)
                {
                    w.WriteBoolean("isPreferred", true);
                }
                if (action.Edit is not null)
                {
                    w.WritePropertyName("edit");
                    WriteWorkspaceEdit(w, action.Edit);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Colors are written as the service returns them. No conversion of the component values is
    /// done here.
    /// </summary>
    private Task HandleDocumentColorAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspColorInformation> colors = Array.Empty<LspColorInformation>();
        if (TryGetTextDocumentUri(@params, out var uri) && uri is not null)
        {
            colors = _service.GetDocumentColors(uri);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var c in colors)
            {
                w.WriteStartObject();
                WriteRange(w, "range", c.Range);
                w.WriteStartObject("color");
                w.WriteNumber("red", c.Color.Red);
                w.WriteNumber("green", c.Color.Green);
                w.WriteNumber("blue", c.Color.Blue);
                w.WriteNumber("alpha", c.Color.Alpha);
                w.WriteEndObject(); // color
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    private Task HandleColorPresentationAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspColorPresentation> pres = Array.Empty<LspColorPresentation>();
        // Requires both color and range. If either is missing, the reply is an empty array.
        if (@params.ValueKind == JsonValueKind.Object &&
            @params.TryGetProperty("color", out var colorEl) &&
            @params.TryGetProperty("range", out var rangeEl))
        {
            // Missing components default to 0, and alpha defaults to 1. For example, a color with
            // only red 1 becomes opaque red.
            var color = new LspColor(
                colorEl.TryGetProperty("red", out var r) ? r.GetDouble() : 0,
                colorEl.TryGetProperty("green", out var g) ? g.GetDouble() : 0,
                colorEl.TryGetProperty("blue", out var b) ? b.GetDouble() : 0,
                colorEl.TryGetProperty("alpha", out var a) ? a.GetDouble() : 1);
            var range = ReadRange(rangeEl);
            pres = _service.GetColorPresentations(color, range);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var p in pres)
            {
                w.WriteStartObject();
                w.WriteString("label", p.Label);
                if (p.TextEdit is { } te)
                {
                    w.WritePropertyName("textEdit");
                    WriteTextEdit(w, te);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// With no document uri, the reply still has a result object holding an empty data array.
    /// </summary>
    private Task HandleSemanticTokensFullAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        var data = Array.Empty<int>();
        if (TryGetTextDocumentUri(@params, out var uri) && uri is not null)
        {
            data = _service.GetSemanticTokens(uri);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartObject("result");
            w.WriteStartArray("data");
            // The token integers are copied one by one, in the order the service produced them.
            // This code does no re-encoding.
            foreach (var datum in data)
            {
                w.WriteNumberValue(datum);
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// A null result means no linked ranges at the position. Otherwise every range is listed
    /// together.
    /// </summary>
    private Task HandleLinkedEditingRangeAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        LspLinkedEditingRanges? linked = null;
        if (TryGetTextDocumentPosition(@params, out var uri, out var position) && uri is not null)
        {
            linked = _service.GetLinkedEditingRanges(uri, position);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            if (linked is null)
            {
                w.WriteNull("result");
            }
            else
            {
                w.WriteStartObject("result");
                w.WriteStartArray("ranges");
                foreach (var r in linked.Ranges)
                {
                    // Array elements have no property name, so the object writer is called
                    // directly instead of WriteRange.
                    WriteRangeObject(w, r);
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }, cancellationToken);
    }

    private Task HandleFoldingRangeAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspFoldingRange> folds = Array.Empty<LspFoldingRange>();
        if (TryGetTextDocumentUri(@params, out var uri) && uri is not null)
        {
            folds = _service.GetFoldingRanges(uri);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var f in folds)
            {
                w.WriteStartObject();
                w.WriteNumber("startLine", f.StartLine);
                w.WriteNumber("endLine", f.EndLine);
                // The kind property is left out when empty, and the client then chooses how to
                // show the fold.
                if (!string.IsNullOrEmpty(f.Kind))
                {
                    w.WriteString("kind", f.Kind);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the top-level symbols, and WriteDocumentSymbol recurses into each one's children.
    /// </summary>
    private Task HandleDocumentSymbolAsync(LspRequestId id, JsonElement @params, CancellationToken cancellationToken)
    {
        IReadOnlyList<LspDocumentSymbol> syms = Array.Empty<LspDocumentSymbol>();
        if (TryGetTextDocumentUri(@params, out var uri) && uri is not null)
        {
            syms = _service.GetDocumentSymbols(uri);
        }

        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var sym in syms)
            {
                WriteDocumentSymbol(w, sym);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Writes one symbol and then, depth first, all of its descendants. The nesting depth of the
    /// output matches the symbol tree.
    /// </summary>
    private static void WriteDocumentSymbol(Utf8JsonWriter w, LspDocumentSymbol sym)
    {
        w.WriteStartObject();
        w.WriteString("name", sym.Name);
        w.WriteString("detail", sym.Detail);
        w.WriteNumber("kind", sym.Kind);
        WriteRange(w, "range", sym.Range);
        WriteRange(w, "selectionRange", sym.SelectionRange);
        // The children array is omitted when it is null or empty, instead of being written as an
        // empty array.
        if (sym.Children is { Count: > 0 })
        {
            w.WriteStartArray("children");
            foreach (var child in sym.Children)
            {
                WriteDocumentSymbol(w, child);
            }
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes only the changes form of a workspace edit, a map from document uri to that document's
    /// text edits.
    /// </summary>
    private static void WriteWorkspaceEdit(Utf8JsonWriter w, LspWorkspaceEdit edit)
    {
        w.WriteStartObject(); // WorkspaceEdit
        w.WriteStartObject("changes");
        foreach (var kvp in edit.Changes)
        {
            // Each uri becomes a property name whose value is that document's array of edits.
            w.WriteStartArray(kvp.Key);
            foreach (var item in kvp.Value)
            {
                WriteTextEdit(w, item);
            }
            w.WriteEndArray();
        }
        w.WriteEndObject();
        w.WriteEndObject();
    }

    private static void WriteTextEdit(Utf8JsonWriter w, LspTextEdit edit)
    {
        w.WriteStartObject();
        WriteRange(w, "range", edit.Range);
        w.WriteString("newText", edit.NewText);
        w.WriteEndObject();
    }

    /// <summary>
    /// Returns true only when params is an object with a textDocument whose uri is a JSON string.
    /// </summary>
    private static bool TryGetTextDocumentUri(JsonElement @params, out string? uri)
    {
        uri = null;
        if (@params.ValueKind != JsonValueKind.Object) return false;
        if (!@params.TryGetProperty("textDocument", out var doc)) return false;
        uri = doc.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() : null;
        return uri is not null;
    }

    /// <summary>
    /// Succeeds only when both the uri and a position property are present. A missing line or
    /// character inside the position defaults to 0.
    /// </summary>
    private static bool TryGetTextDocumentPosition(JsonElement @params, out string? uri, out LspPosition position)
    {
        uri = null;
        position = default;

        if (!TryGetTextDocumentUri(@params, out uri)) return false;
        // When the uri is found but there is no position, uri stays set and only the false return
        // tells callers to stop.
        if (!@params.TryGetProperty("position", out var posEl)) return false;

        var line = posEl.TryGetProperty("line", out var l) ? l.GetInt32() : 0;
        var character = posEl.TryGetProperty("character", out var c) ? c.GetInt32() : 0;
        position = new LspPosition(line, character);
        return true;
    }

    private static LspRange ReadRange(JsonElement rangeEl)
    {
        var start = ReadPosition(rangeEl.TryGetProperty("start", out var s) ? s : default);
        var end = ReadPosition(rangeEl.TryGetProperty("end", out var e) ? e : default);
        return new LspRange(start, end);
    }

    /// <summary>
    /// Anything other than an object, including the default element passed by ReadRange, gives
    /// position 0:0.
    /// </summary>
    private static LspPosition ReadPosition(JsonElement posEl)
    {
        if (posEl.ValueKind != JsonValueKind.Object) return default;
        var line = posEl.TryGetProperty("line", out var l) ? l.GetInt32() : 0;
        var character = posEl.TryGetProperty("character", out var c) ? c.GetInt32() : 0;
        return new LspPosition(line, character);
    }

    /// <summary>
    /// Echoes the request id in the form it arrived: a number stays a number and a string stays a
    /// string.
    /// </summary>
    private static void WriteId(Utf8JsonWriter w, LspRequestId id)
    {
        w.WritePropertyName("id");
        switch (id.Value)
        {
            case long l:
                w.WriteNumberValue(l);
                break;
            case string s:
                w.WriteStringValue(s);
                break;
            // A null id and an absent id both come out as JSON null, which is what notifications
            // and unreadable ids get in error replies.
            case LspNullId:
            case null:
                w.WriteNullValue();
                break;
            default:
                // Any other id kind throws here, inside the writer callback, so the reply is not
                // completed.
                throw new SwitchExpressionException(id);
        }
    }

    /// <summary>
    /// Used wherever a range is a named property. WriteRangeObject handles ranges that are array
    /// elements.
    /// </summary>
    private static void WriteRange(Utf8JsonWriter w, string propertyName, LspRange range)
    {
        w.WritePropertyName(propertyName);
        WriteRangeObject(w, range);
    }

    /// <summary>
    /// Writes start and end as zero-based line and character pairs, as received from the service,
    /// with no clamping or checks.
    /// </summary>
    private static void WriteRangeObject(Utf8JsonWriter w, LspRange range)
    {
        w.WriteStartObject();
        w.WriteStartObject("start");
        w.WriteNumber("line", range.Start.Line);
        w.WriteNumber("character", range.Start.Character);
        w.WriteEndObject();
        w.WriteStartObject("end");
        w.WriteNumber("line", range.End.Line);
        w.WriteNumber("character", range.End.Character);
        w.WriteEndObject();
        w.WriteEndObject();
    }

    /// <summary>
    /// Always replies with an array, so an empty list gives "result": [] and never null.
    /// </summary>
    private Task WriteLocationsAsync(LspRequestId id, IReadOnlyList<LspLocation> locations, CancellationToken cancellationToken)
    {
        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            WriteId(w, id);
            w.WriteStartArray("result");
            foreach (var loc in locations)
            {
                w.WriteStartObject();
                w.WriteString("uri", loc.Uri);
                WriteRange(w, "range", loc.Range);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }, cancellationToken);
    }

    /// <summary>
    /// Sends a notification with no id that replaces all diagnostics the client holds for the uri.
    /// An empty list clears them.
    /// </summary>
    private Task PublishDiagnosticsAsync(string uri, IReadOnlyList<LspDiagnostic> diagnostics, CancellationToken cancellationToken)
    {
        return _transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            w.WriteString("method", "textDocument/publishDiagnostics");
            w.WriteStartObject("params");
            w.WriteString("uri", uri);
            w.WriteStartArray("diagnostics");
            foreach (var d in diagnostics)
            {
                w.WriteStartObject();
                // Each diagnostic is written with severity, code, source and message.
                WriteRange(w, "range", d.Range);
                w.WriteNumber("severity", d.Severity);
                w.WriteString("code", d.Code);
                w.WriteString("source", d.Source);
                w.WriteString("message", d.Message);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
        }, cancellationToken);
    }
}
