using System.Collections.Generic;
using System.Linq;

namespace JalleDor.UI;

/// <summary>
/// Undo/redo history for a text editor, encapsulating all of the state machine so the editor
/// code just calls <see cref="Record"/> when an edit happens.
/// </summary>
internal sealed class TextEditHistory
{
	/// <summary>
	/// Cap on stored snapshots, the initial state included; past it the oldest is discarded and can
	/// no longer be undone to.
	/// </summary>
	public const int MaxEntries = 100;

	internal enum EditKind : byte
	{
		Insert,
		Delete,
		Other
	}

	private readonly struct Snapshot
	{
		public Snapshot(string text, int anchor, int focus)
		{
			Text = text;
			Anchor = anchor;
			Focus = focus;
		}

		public string Text { get; }
		public int Anchor { get; }
		public int Focus { get; }
	}

	/// <summary>
	/// _states[_index] is the snapshot of the current text; entries after it form the redo tail.
	/// </summary>
	private int _index;
	private readonly List<Snapshot> _states = new();
	private EditKind _lastKind = EditKind.Other;
	/// <summary>
	/// -1 matches no caret offset, so a fresh or broken chain does not coalesce with the next edit.
	/// </summary>
	private int _lastEditEnd = -1;

	public TextEditHistory(string text, int anchor, int focus)
	{
		Reset(text, anchor, focus);
	}

	/// <summary>
	/// Resets the history entirely to a single initial state, breaking any coalescing chain.
	/// </summary>
	public void Reset(string text, int anchor, int focus)
	{
		_states.Clear();
		_states.Add(new Snapshot(text, anchor, focus));
		_index = 0;
		_lastKind = EditKind.Other;
		_lastEditEnd = -1;
	}

	/// <summary>
	/// Breaks any in-progress coalescing chain, so the next <see cref="Record"/> call is treated
	/// as its own standalone edit.
	/// </summary>
	public void BreakCoalescing()
	{
		_lastKind = EditKind.Other;
		_lastEditEnd = -1;
	}

	/// <summary>
	/// Records a successful edit, from <paramref name="caretBefore"/> to <paramref name="caretAfter"/>.
	/// </summary>
	public void Record(string text, int anchor, int focus, EditKind kind, int caretBefore, int caretAfter)
	{
		// Coalescing needs a typed or deleted edit, no redo tail, the same kind as last time, and
		// a start exactly where the previous edit left the caret. Example: inserting at 3 leaves
		// the caret at 4; another insert with caretBefore 4 merges into the same entry.
		bool coalesce =
			kind != EditKind.Other &&
			_index == _states.Count - 1 &&
			kind == _lastKind &&
			caretBefore == _lastEditEnd;

		if (coalesce)
		{
			// Still typing this same word/run: just overwrite the current state in place
			// rather than appending another near-duplicate to the stack.
			_states[_index] = new Snapshot(text, anchor, focus);
		}
		else
		{
			// A standalone edit: drop any redo tail (editing invalidates it), then append.
			if (_index < _states.Count - 1)
				_states.RemoveRange(_index + 1, _states.Count - _index - 1);

			_states.Add(new Snapshot(text, anchor, focus));
			_index = _states.Count - 1;

			if (_states.Count > MaxEntries)
			{
				// Over the cap: the oldest state falls off.
				_states.RemoveAt(0);
				// Keeps _index on the snapshot just appended after the list shifted down by one.
				_index--;
			}
		}

		_lastKind = kind;
		_lastEditEnd = caretAfter;
	}

	public bool TryUndo(out string text, out int anchor, out int focus)
	{
		if (_index <= 0)
		{
			text = "";
			anchor = focus = 0;
			return false;
		}

		_index--;
		var state = _states[_index];
		(text, anchor, focus) = (state.Text, state.Anchor, state.Focus);
		// Typing after an undo or redo starts a new entry instead of overwriting the restored
		// state.
		BreakCoalescing();
		return true;
	}

	public bool TryRedo(out string text, out int anchor, out int focus)
	{
		if (_index >= _states.Count - 1)
		{
			text = "";
			anchor = focus = 0;
			return false;
		}

		_index++;
		var state = _states[_index];
		(text, anchor, focus) = (state.Text, state.Anchor, state.Focus);
		BreakCoalescing();
		return true;
	}

	public bool CanUndo => _index > 0;
	public bool CanRedo => _index < _states.Count - 1;
}
