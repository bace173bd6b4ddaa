using System;

namespace JalleDor.Graphics;

public static class LockedFramebufferExtensions {

	extension (ILockedFramebuffer fb) {

		// Строка по чистому Y (без учёта ориентации). Удобно для копирования
		// уже извлечённых пикселей источника в фреймбуфер того же размера.
		public unsafe Span<byte> this[int y] {
			get {
				// The unsigned compare rejects negative y and y at or past the height in one test.
				if ((uint) y >= (uint) fb.Size.Height)
					throw new ArgumentOutOfRangeException(nameof(y));

				// Casting to nint before multiplying keeps the row offset from overflowing int.
				return new Span<byte>((void*) (fb.Address + (nint) y * fb.RowBytes), fb.RowBytes);
			}
		}

	}

}
