using System.Runtime.CompilerServices;
using System.Threading;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Interop;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics;

public sealed class DisplayList {

	public const int FormatVersion = 2;

	readonly byte[] _commands;
	readonly object[] _resources;

	// Снимок версий каждого Bitmap в ресурсах (0 / null — у не-битмапов).
	// Входит в хеш содержимого: правка пикселей битмапа in place после
	// записи даёт другой хеш у нового списка.
	readonly long[]? _bitmapVersions;

	ulong _contentHash;
	int _contentHashComputed;

	internal DisplayList (byte[] commands, object[] resources, Rect bounds, int commandCount,
			bool hasBackdrop = false) {
		_commands = commands;
		_resources = resources;
		Bounds = bounds;
		CommandCount = commandCount;
		HasBackdrop = hasBackdrop;

		// The versions array is allocated only when at least one Bitmap is present; otherwise it
		// stays null.
		long[]? versions = null;
		for (int i = 0; i < resources.Length; i++) {
			if (resources[i] is Bitmap bitmap) {
				versions ??= new long[resources.Length];
				versions[i] = bitmap.Version;
			}
		}

		_bitmapVersions = versions;
	}

	public Rect Bounds { get; }

	public int CommandCount { get; }

	// Содержит ли список backdrop-команды, которым при реплее нужно
	// содержимое framebuffer‘а под ними.
	public bool HasBackdrop { get; }

	public bool IsEmpty => CommandCount == 0;

	// FNV-1a по байтам команд и ресурсам; считается лениво, один раз.
	public ulong ContentHash {
		get {
			// Two threads may both compute the hash; the result is deterministic, so either write
			// is fine. The flag is written after the value, so a reader that sees 1 also sees the
			// hash.
			if (Volatile.Read(ref _contentHashComputed) == 0) {
				_contentHash = ComputeHash(_commands, _resources, _bitmapVersions);
				Volatile.Write(ref _contentHashComputed, 1);
			}

			return _contentHash;
		}
	}

	// Сырой байтовый код команд.
	public ReadOnlySpan<byte> CommandBytes => _commands;

	// Ресурсы, на которые ссылаются команды (Bitmap, GlyphRun, вложенные
	// DisplayList'ы и т.п.).
	public IReadOnlyList<object> Resources => _resources;

	public DisplayListReader GetReader () => new DisplayListReader(_commands, _resources);

	// Вложенные DisplayList'ы входят в хеш своим ContentHash, прочие
	// ресурсы — идентичностью ссылки; к Bitmap подмешивается снимок версии.
	static ulong ComputeHash (byte[] bytes, object[] resources, long[]? bitmapVersions) {
		// These are the 64-bit FNV offset basis and the 64-bit FNV prime.
		ulong hash = 14695981039346656037UL;
		foreach (byte b in bytes) {
			hash = (hash ^ b) * 1099511628211UL;
		}

		for (int i = 0; i < resources.Length; i++) {
			object resource = resources[i];
			// Nested lists hash recursively and each caches its own result. Other resources hash
			// by identity, so equal but distinct objects give different hashes.
			ulong value = resource is DisplayList nested
				? nested.ContentHash
				: (ulong) RuntimeHelpers.GetHashCode(resource);

			if (resource is Bitmap bitmap) {
				long version = bitmapVersions != null ? bitmapVersions[i] : bitmap.Version;
				// -7046029254386353131 == unchecked((long) 0x9E3779B97F4A7C15)
				value ^= (ulong) (version * -7046029254386353131L);
			}

			hash = (hash ^ value) * 1099511628211UL;
		}

		return hash;
	}

	/// <summary>
	/// A shared zero-command instance, returned instead of allocating a new empty list.
	/// </summary>
	public static DisplayList Empty { get; } = new DisplayList(
		Array.Empty<byte>(), Array.Empty<object>(), Rect.Empty, 0, hasBackdrop: false);

}
