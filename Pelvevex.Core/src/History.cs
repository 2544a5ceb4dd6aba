using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SkiaSharp;
using System.Diagnostics;

namespace Pelvevex
{
	/// <summary>
	/// History of Drawing (the image representation), and undo/redo functionality.
	/// </summary>
	public sealed class History : PropertyChangedImpl
	{
		// arbitrary...
		const int MaxSize = 700000000;

		private readonly List<SKBitmap> buffer = new List<SKBitmap>();

		/// <summary>
		/// Index of the current drawing, which can be the maximum of the buffer + 1 (for a drawing
		/// yet to be recorded).
		/// </summary>
		private int position;

		/// <summary>
		/// Position in the drawing buffer of the drawing last saved to file.
		/// </summary>
		public int SavedPosition { get; private set; } = -1;

		/// <summary>
		/// History of Drawing (the image representation), and undo/redo functionality.
		/// </summary>
		public History()
		{
		}

		/// <summary>
		/// Index of the current drawing, which can be the maximum of the buffer + 1 (for a drawing
		/// yet to be recorded).
		/// </summary>
		public int Position
		{
			get => position;
			set
			{
			    // The flags are all computed from Position, so each change must announce them too.
			    position = value;
			    FirePropertyChanged();
			    FirePropertyChanged(nameof(SavedPosition));
			    FirePropertyChanged(nameof(NeedsSave));
			    FirePropertyChanged(nameof(IsUndoEnabled));
			    FirePropertyChanged(nameof(IsRedoEnabled));
			}
		}

		public bool NeedsSave => Position != SavedPosition;

		/// <summary>
		/// Position - 1 is the current drawing, so undo needs an earlier one at Position - 2.
		/// </summary>
		public bool IsUndoEnabled => Position > 1;

		public bool IsRedoEnabled => Position < buffer.Count;

		/// <summary>
		/// Store a drawing in the buffer, at the index <see cref="Position"/>.
		/// </summary>
		/// <remarks>
		/// This removes all drawings after the current index, stores the given drawing and increments
		/// the drawing index.
		/// Also, a maximum buffer size is enforced, removing old drawings exceeding the limit.
		/// </remarks>
		public void Store (SKBitmap bitmap)
		{
			if (Position < buffer.Count) {
				// discard old drawings
				for (var p = position; p < buffer.Count; p++)
					buffer[p].Dispose ();
				buffer.RemoveRange (Position, buffer.Count - Position);

				// A saved drawing that was just discarded can no longer be matched, so NeedsSave
				// stays true until the next save.
				if (SavedPosition > position)
					SavedPosition = -1;
			}

			// The sum is kept in a long so that many large bitmaps cannot overflow an int. It
			// already counts the incoming bitmap.
			var bufferSize = buffer.Aggregate(0L, (size, entry) => size + entry.ByteCount) + bitmap.ByteCount;
			// Each drop removes the oldest entry, which shifts every index down, so Position
			// and SavedPosition follow; a saved drawing that is dropped can no longer be matched.
			// At Position 0 nothing more is dropped.
			while (Position > 0 && bufferSize > MaxSize) {
				bufferSize -= buffer[0].ByteCount;
				buffer[0].Dispose ();
				buffer.RemoveAt (0);
				SavedPosition = SavedPosition > 1 ? SavedPosition - 1 : -1;
				Position--;
			}

			timer.Restart();
			// A copy is stored so the caller can keep drawing into its own bitmap. If Copy yields
			// null, nothing is stored and Position stays unchanged.
			var copy = bitmap.Copy();
			if (copy != null) {
				buffer.Add (copy);
				Position++;
			}
		}

		/// <summary>
		/// Copies the drawing at index <see cref="Position"/> - 1 back into the given drawing.
		/// </summary>
		public void CopyCurrentToDrawing (Drawing drawing)
		{
			// Position points one past the current snapshot. An empty history leaves the drawing
			// untouched.
			if (Position > 0)
				drawing.RestoreFromData (buffer[Position - 1]);
		}

		public void Clear ()
		{
			foreach (var bitmap in buffer)
				bitmap.Dispose ();
			buffer.Clear ();
			// Equal positions make NeedsSave false for the empty history.
			Position = SavedPosition = 0;
		}

		public void OnSavedToFile ()
		{
			SavedPosition = position;
			FirePropertyChanged (nameof(NeedsSave));
		}

		// for debugging
		static readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
	}
}
