/*
 * Half-open byte range [StartByte, EndByte) of a command stream; Length is unchecked and can be
 * negative.
 */
namespace JalleDor.Graphics;

public readonly struct CommandInterval {

	public CommandInterval (int startByte, int endByte) {
		this.StartByte = startByte;
		this.EndByte = endByte;
	}

	public int StartByte { get; }

	public int EndByte { get; }

	public int Length => this.EndByte - this.StartByte;

}
