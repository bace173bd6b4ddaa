using System;
using System.Net;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>
    /// Настройки встроенного WebSocket-сервера.
    /// </summary>
    public sealed class WebSocketServerOptions
    {
        /// <summary>
        /// TCP-порт: 0 = ОС выбирает свободный (фактический порт после Start —
        /// WebSocketServerTransport.LocalEndPoint).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Адрес привязки: по умолчанию loopback. Другой адрес открывает сервер
        /// для удалённых подключений.
        /// </summary>
        public IPAddress Address { get; set; } = IPAddress.Loopback;

        /// <summary>
        /// Единственный путь рукопожатия: любой другой путь (без query) — 404.
        /// null — путь не проверяется.
        /// </summary>
        public string? Path { get; set; }

        /// <summary>
        /// Политика проверки Origin Upgrade-запроса. Браузеры НЕ ограничивают
        /// WebSocket-origin — политика полностью на стороне сервера;
        /// null — <see cref="IsLocalOrigin"/>.
        /// </summary>
        public Func<string?, bool>? OriginValidator { get; set; }

        /// <summary>
        /// Loopback-проверка origin по умолчанию: только <c>localhost</c>,
        /// <c>127.0.0.1</c> и <c>[::1]</c> со scheme <c>http</c>/<c>https</c>.
        /// Без Origin — принимается: так подключается клиент без браузера.
        /// </summary>
        public static bool IsLocalOrigin(string? origin)
        {
            if (origin == null) return true; // клиент без браузера не шлёт Origin
            // Relative or malformed values, including the literal "null" origin, fail here and are
            // rejected.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
            // Other schemes such as file are rejected. The port is never checked, so any port on
            // localhost passes.
            if (uri.Scheme != "http" && uri.Scheme != "https") return false;
            var host = uri.Host; // для IPv6 в скобках: [::1]
            // Both IPv6 forms are compared so the result does not depend on how Host renders the
            // address.
            return host == "localhost" || host == "127.0.0.1" || host == "[::1]" || host == "::1";
        }

        /// <summary>
        /// Максимум байт ОДНОГО клиентского сообщения (текстового или бинарного).
        /// </summary>
        public int MaxMessageSize { get; set; } = 16 * 1024 * 1024;

        /// <summary>
        /// Максимальный размер заголовка рукопожатия в байтах.
        /// </summary>
        public int MaxHandshakeSize { get; set; } = 16 * 1024;

        /// <summary>
        /// Таймаут ожидания и обработки клиентского рукопожатия.
        /// </summary>
        public TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Таймаут Close-handshake соединения: по истечении соединение закрывается
        /// принудительно.
        /// </summary>
        public TimeSpan CloseTimeout { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Интервал серверного keep-alive Ping; <see cref="TimeSpan.Zero"/> (по умолчанию) —
        /// heartbeat выключен.
        /// </summary>
        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Время ожидания Pong на серверный Ping (см. <see cref="KeepAliveInterval"/>).
        /// </summary>
        public TimeSpan KeepAliveTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Лимит байт в очереди отправки одного соединения: переполнение = Close 1008
        /// и закрытие соединения. По умолчанию 32 MiB.
        /// </summary>
        public long MaxSendQueueBytes { get; set; } = 32L * 1024 * 1024;
    }
}
