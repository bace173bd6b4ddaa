/*
 * Builds shorter DisplayLists by copying either a prefix or chosen byte ranges of an existing
 * list's command stream. Both paths walk command headers, whose size is stored in 4-byte units, to
 * count commands. Each result receives a copy of the source's full resource array, so resource
 * indices in the copied bytes still resolve. TruncateBalanced cuts only where every Save or layer
 * push has been closed. Slice recomputes the command count and the backdrop flag from the bytes it
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Interop;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics;

public static class DisplayListSlicing {

	public static DisplayList TruncateBalanced (DisplayList list, int maxCommands) {
		if (list == null) {
			throw new ArgumentNullException(nameof(list));
		}

		// A limit covering the whole list returns the same instance, not a copy.
		if (maxCommands >= list.CommandCount) {
			return list;
		}

		if (maxCommands <= 0) {
			return DisplayList.Empty;
		}

		ReadOnlySpan<byte> bytes = list.CommandBytes;
		int pos = 0;
		int commands = 0;
		// openDepth counts Save, PushLayer and PushPerspectiveLayer commands not yet closed;
		// cutByte and cutCommandCount record the last point where it was zero.
		int openDepth = 0;
		int cutByte = 0;
		int cutCommandCount = 0;

		while (pos + 4 <= bytes.Length
				&& commands < list.CommandCount) {
			CommandHeader header = MemoryMarshal.Read<CommandHeader>(bytes.Slice(pos));
			int size = header.Size4 * 4;

			if (size < 4 || pos + size > bytes.Length) {
				break;
			}

			switch (header.Op) {
				case DrawOp.Save:
				case DrawOp.PushLayer:
				case DrawOp.PushPerspectiveLayer:
					openDepth++;
					break;
				case DrawOp.Restore:
				case DrawOp.PopLayer:
					// An unmatched Restore or PopLayer leaves depth at zero instead of going
					// negative.
					if (openDepth > 0) {
						openDepth--;
					}

					break;
			}

			pos += size;
			commands++;

			// Example: Save, Draw, Restore, Draw with maxCommands 3 gives depths 1, 1, 0, so the
			// cut falls after three commands; with maxCommands 2 no cut is recorded.
			if (openDepth == 0) {
				cutByte = pos;
				cutCommandCount = commands;
			}

			if (commands >= maxCommands) {
				break;
			}
		}

		// No balanced point was reached within the limit, or the first header was malformed.
		if (cutByte == 0) {
			return DisplayList.Empty;
		}

		byte[] commandCopy = new byte[cutByte];
		bytes.Slice(0, cutByte).CopyTo(commandCopy);
		var resources = new object[list.Resources.Count];
		for (int i = 0; i < resources.Length; i++) {
			resources[i] = list.Resources[i];
		}

		// Bounds and HasBackdrop come from the full list unchanged.
		return new DisplayList(commandCopy, resources, list.Bounds,
				cutCommandCount, list.HasBackdrop);
	}

	// Под-DisplayList из команд байтового диапазона [startByte; endByte).
	public static DisplayList Slice (
			DisplayList list, int startByte, int endByte, Rect? bounds = null) {
		Span<CommandInterval> single =
			[new CommandInterval(startByte, endByte)];
		return Slice(list, single, bounds);
	}

	// Под-DisplayList из команд нескольких байтовых диапазонов, склеенных по порядку. Диапазоны
	// обрезаются по длине списка; пустые пропускаются.
	public static DisplayList Slice (
			DisplayList list, ReadOnlySpan<CommandInterval> intervals, Rect? bounds = null) {
		if (list == null) {
			throw new ArgumentNullException(nameof(list));
		}

		ReadOnlySpan<byte> bytes = list.CommandBytes;
		int total = 0;
		foreach (CommandInterval interval in intervals) {
			// The first pass sizes the buffer exactly; an interval (-5, 40) on 32 bytes clamps to
			// [0, 32).
			int start = Math.Clamp(interval.StartByte, 0, bytes.Length);
			int end = Math.Clamp(interval.EndByte, 0, bytes.Length);
			if (end > start) {
				total += end - start;
			}
		}

		if (total == 0) {
			return DisplayList.Empty;
		}

		byte[] commandCopy = new byte[total];
		int written = 0;
		int commands = 0;
		bool hasBackdrop = false;
		foreach (CommandInterval interval in intervals) {
			int start = Math.Clamp(interval.StartByte, 0, bytes.Length);
			int end = Math.Clamp(interval.EndByte, 0, bytes.Length);
			if (end <= start) {
				continue;
			}

			bytes.Slice(start, end - start).CopyTo(commandCopy.AsSpan(written));
			written += end - start;

			// Commands are counted by walking their headers, as TruncateBalanced does.
			for (int pos = start; pos + 4 <= end; ) {
				CommandHeader header = MemoryMarshal.Read<CommandHeader>(bytes.Slice(pos));
				int size = header.Size4 * 4;
				// The interval's bytes are already copied; only counting and backdrop detection
				// stop here.
				if (size < 4) {
					break;
				}

				if (header.Op == DrawOp.DrawBackdrop) {
					hasBackdrop = true;
				} else if (header.Op == DrawOp.DrawDisplayList && pos + 8 <= end) {
					// The first payload int is the nested list's resource index; the unsigned
					// compare also rejects negatives.
					int reference = MemoryMarshal.Read<int>(bytes.Slice(pos + 4));
					if ((uint) reference < (uint) list.Resources.Count
							&& list.Resources[reference] is DisplayList { HasBackdrop: true }) {
						hasBackdrop = true;
					}
				}

				pos += size;
				commands++;
			}
		}

		// All resources are kept so the resource indices in the copied bytes stay valid. Without
		// given bounds the slice takes those of the full list.
		var resources = new object[list.Resources.Count];
		for (int i = 0; i < resources.Length; i++) {
			resources[i] = list.Resources[i];
		}

		return new DisplayList(commandCopy, resources, bounds ?? list.Bounds,
				commands, hasBackdrop);
	}

}
