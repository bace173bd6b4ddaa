/*
 * Drag-and-drop callbacks; enter, over and drop return DragDropEffects, while leave returns
 * nothing.
 */
using JalleDor.Foundation;

namespace JalleDor.Platform;

public interface IWindowDragDropEvents {
	DragDropEffects OnDragEnter(RawDragEvent e);
	DragDropEffects OnDragOver(RawDragEvent e);
	void OnDragLeave();
	DragDropEffects OnDrop(RawDragEvent e);
}
