/*
 * Draws an edited track's waveform, lets the user select a frame range by dragging or with the
 * arrow keys, and zooms and scrolls a visible window over the track. SetTrack stores the edits,
 * selects everything and sets the view. Every view change goes through SetView, which clamps the
 * range and starts RefreshDetail. For views up to 30 seconds long, RefreshDetail reads exact
 * per-pixel peaks in the background. Until those arrive, or when they were computed for another
 * width, OnRender falls back to Peak, which reads the sources' precomputed peaks. Call Dispose so
 * that pending reads are cancelled and their results are not stored.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;

namespace AudioScreen;

/// <summary>Drag-select waveform editor.</summary>
internal sealed class WaveformView : FrameworkElement, IDisposable
{
	/// <summary>Raised when the user changes the selection.</summary>
	public event EventHandler SelectionChanged;
	/// <summary>Raised whenever the visible range is set.</summary>
	public event EventHandler ViewChanged;

	/// <summary>Waveform stroke brush.</summary>
	public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
		nameof(Stroke), typeof(Brush), typeof(WaveformView),
		new FrameworkPropertyMetadata(Brushes.MediumPurple,
			FrameworkPropertyMetadataOptions.AffectsRender));
	/// <summary>Time-label brush.</summary>
	public static readonly DependencyProperty LabelBrushProperty = DependencyProperty.Register(
		nameof(LabelBrush), typeof(Brush), typeof(WaveformView),
		new FrameworkPropertyMetadata(Brushes.Gray,
			FrameworkPropertyMetadataOptions.AffectsRender));
	/// <summary>Grid line brush.</summary>
	public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(
		nameof(GridBrush), typeof(Brush), typeof(WaveformView),
		new FrameworkPropertyMetadata(Brushes.LightGray,
			FrameworkPropertyMetadataOptions.AffectsRender));
	/// <summary>Selection fill brush.</summary>
	public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(
		nameof(SelectionBrush), typeof(Brush), typeof(WaveformView),
		new FrameworkPropertyMetadata(Brushes.Transparent,
			FrameworkPropertyMetadataOptions.AffectsRender));
	/// <summary>Playhead marker brush.</summary>
	public static readonly DependencyProperty PlayheadBrushProperty = DependencyProperty.Register(
		nameof(PlayheadBrush), typeof(Brush), typeof(WaveformView),
		new FrameworkPropertyMetadata(Brushes.Firebrick,
			FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Null until SetTrack is called. While it is null, frame counts are treated as zero and input
	/// is ignored.
	/// </summary>
	private TrackEdits edits;
	/// <summary>
	/// anchor is the fixed end of the selection and selectionCursor is the end that moves. Only
	/// SelectRange sets both of them together.
	/// </summary>
	private long anchor, selectionCursor;
	/// <summary>
	/// dragging lasts from left-button down until button up or loss of mouse capture. disposed
	/// stops RefreshDetail from starting or publishing work.
	/// </summary>
	private bool dragging, disposed;
	/// <summary>
	/// Belongs to the latest detail read. Each refresh cancels and replaces it, so a read that
	/// finishes late can tell that it is stale.
	/// </summary>
	private CancellationTokenSource detailOperation;
	/// <summary>
	/// Exact peaks for the current view, one per pixel. Null while a read is pending or when the
	/// view is too long.
	/// </summary>
	private AudioPeak[] detail;

	/// <summary>
	/// SelectRange keeps SelectionStart at or below SelectionEnd, both within 0..FrameCount. When
	/// they are equal, the selection is a plain cursor.
	/// </summary>
	public long SelectionStart { get; private set; }
	public long SelectionEnd { get; private set; }
	/// <summary>
	/// Setting the playhead does not redraw the view, and it is drawn only while it lies inside the
	/// view.
	/// </summary>
	public long Playhead { get; set; }
	/// <summary>First source frame intersecting the visible plot.</summary>
	public long ViewStart { get; private set; }
	/// <summary>Number of source frames intersecting the visible plot.</summary>
	public long ViewFrames { get; private set; }
	/// <summary>
	/// The brushes are dependency properties with AffectsRender, so changing any of them redraws
	/// the control.
	/// </summary>
	public Brush Stroke { get => (Brush)GetValue(StrokeProperty);
		set => SetValue(StrokeProperty, value); }
	public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty);
		set => SetValue(LabelBrushProperty, value); }
	public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty);
		set => SetValue(GridBrushProperty, value); }
	public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty);
		set => SetValue(SelectionBrushProperty, value); }
	public Brush PlayheadBrush { get => (Brush)GetValue(PlayheadBrushProperty);
		set => SetValue(PlayheadBrushProperty, value); }

	public WaveformView()
	{
		Cursor = Cursors.Cross;
		Focusable = true;
		// A resize changes the plot width, so the stored detail no longer has one entry per pixel
		// and must be read again.
		SizeChanged += (_, _) => RefreshDetail();
		// Losing capture without a button-up, for example to another window, ends the drag so that
		// later mouse moves don't extend the selection.
		LostMouseCapture += (_, _) => dragging = false;
	}

	/// <summary>Replaces edits, selects the whole track, resets the playhead and fits when requested.</summary>
	public void SetTrack(TrackEdits value, bool resetView = true)
	{
		edits = value;
		Playhead = 0;
		// Selects the whole track without raising SelectionChanged.
		SelectRange(0, value?.FrameCount ?? 0);
		// When resetView is false the current zoom is kept unless there is no view yet. SetView
		// then clamps the old window to the new length.
		SetView(resetView ? 0 : ViewStart, resetView || ViewFrames == 0 ? value?.FrameCount ?? 0 : ViewFrames);
	}

	/// <summary>Doubles zoom around the selection/view centre.</summary>
	public void ZoomIn() => SetView(ZoomCenter() - ViewFrames / 4, Math.Max(1, ViewFrames / 2));
	/// <summary>Halves zoom around the view centre.</summary>
	public void ZoomOut() => SetView(ViewStart - ViewFrames / 2, ViewFrames * 2);
	/// <summary>Shows the whole track.</summary>
	public void ShowAll() => SetView(0, edits?.FrameCount ?? 0);
	/// <summary>Shows exactly the selected range.</summary>
	public void ShowSelection()
	{
		// A selection of zero width leaves the view unchanged.
		if (SelectionEnd > SelectionStart) SetView(SelectionStart, SelectionEnd - SelectionStart);
	}

	/// <summary>Jumps to a frame while retaining zoom.</summary>
	public void ScrollTo(long frame) => SetView(frame, ViewFrames);

	/// <summary>Brings the plot cursor or selection into view.</summary>
	public void RevealSelection()
	{
		// A range is shown only when it lies entirely outside the view. A cursor is centred by
		// scrolling.
		if (SelectionEnd > SelectionStart)
		{
			if (SelectionEnd <= ViewStart || SelectionStart >= ViewStart + ViewFrames)
				ShowSelection();
		}
		else if (SelectionStart < ViewStart || SelectionStart > ViewStart + ViewFrames)
			ScrollTo(SelectionStart - ViewFrames / 2);
	}

	/// <summary>
	/// Zooms around the centre of the selection when the whole selection is visible, and around the
	/// centre of the view otherwise.
	/// </summary>
	private long ZoomCenter()
	{
		if (SelectionEnd > SelectionStart &&
			SelectionStart >= ViewStart && SelectionEnd <= ViewStart + ViewFrames)
			return SelectionStart + (SelectionEnd - SelectionStart) / 2;
		return ViewStart + ViewFrames / 2;
	}

	/// <summary>
	/// The shortest view is one millisecond of frames (44 at 44100 Hz), but never more than the
	/// track. With no track both limits are 0, so the view becomes empty. ViewStart is clamped so
	/// the window never runs past the end of the track.
	/// </summary>
	private void SetView(long from, long frames)
	{
		long maximum = edits?.FrameCount ?? 0;
		long minimum = Math.Min(maximum, Math.Max(1,
			(edits?.Source.WaveFormat.SampleRate ?? 1000) / 1000));
		ViewFrames = Math.Clamp(frames, minimum, maximum);
		ViewStart = Math.Clamp(from, 0, maximum - ViewFrames);
		RefreshDetail();
		InvalidateVisual();
		// Raised on every call, even when the range did not change.
		ViewChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The clamped from becomes the anchor, so a later arrow key extends the selection from it.
	/// Programmatic callers leave notify false.
	/// </summary>
	public void SelectRange(long from, long to, bool notify = false)
	{
		long maximum = edits?.FrameCount ?? 0;
		from = Math.Clamp(from, 0, maximum);
		to = Math.Clamp(to, 0, maximum);
		anchor = from;
		selectionCursor = to;
		SelectionStart = Math.Min(from, to);
		SelectionEnd = Math.Max(from, to);
		InvalidateVisual();
		if (notify) SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Keeps a 12-pixel margin, plus 32 more at the bottom for the time labels. Width and height
	/// are at least 1, so the divisions by them are safe.
	/// </summary>
	private Rect Plot => new(12, 12, Math.Max(1, ActualWidth - 24), Math.Max(1, ActualHeight - 44));

	private long FrameAt(double x)
	{
		if (edits == null) return 0;
		// Positions outside the plot clamp to the view edges. For example, with a plot at x 12 and
		// 400 wide and a view of 4000 frames starting at 1000, x 212 gives 3000.
		return ViewStart + (long)(Math.Clamp((x - Plot.Left) / Plot.Width, 0, 1) * ViewFrames);
	}

	/// <summary>
	/// Keeps the frame under the pointer at the same x. One notch (delta 120) halves the span. For
	/// example, with view 0..8000 and the pointer at ratio 0.25, the anchor is 2000, the new span
	/// is 4000 and the new start is 1000, so 2000 stays at a quarter of the width.
	/// </summary>
	private void ZoomAt(double x, int delta)
	{
		if (edits == null || ViewFrames == 0 || delta == 0) return;
		double ratio = Math.Clamp((x - Plot.Left) / Plot.Width, 0, 1);
		long anchor = ViewStart + (long)Math.Round(ratio * ViewFrames);
		long minimum = Math.Min(edits.FrameCount,
			Math.Max(1, edits.Source.WaveFormat.SampleRate / 1000));
		long frames = (long)Math.Clamp(Math.Round(ViewFrames * Math.Pow(2, -delta / 120.0)),
			minimum, edits.FrameCount);
		SetView(anchor - (long)Math.Round(ratio * frames), frames);
	}

	/// <summary>Cancels asynchronous peak work and prevents further WPF invalidation.</summary>
	public void Dispose()
	{
		// Set first, so a read that completes after this does not store its result or redraw.
		disposed = true;
		detailOperation?.Cancel();
		detailOperation?.Dispose();
		detailOperation = null;
	}

	/// <summary>
	/// Clears detail at once, so rendering uses coarse peaks until a new read arrives. Views longer
	/// than 30 seconds of frames use coarse peaks only. The segments are copied before the read, so
	/// it works from a fixed list. The result is applied only if this call is still the latest.
	/// </summary>
	private async void RefreshDetail()
	{
		detailOperation?.Cancel();
		detailOperation?.Dispose();
		detailOperation = null;
		detail = null;
		if (edits == null || ViewFrames == 0 ||
			ViewFrames > edits.Source.WaveFormat.SampleRate * 30L || disposed) return;
		var current = new CancellationTokenSource();
		detailOperation = current;
		var token = current.Token;
		var source = edits.Source;
		var selection = edits.SnapshotRange(ViewStart, ViewStart + ViewFrames);
		int width = Math.Max(1, (int)Plot.Width);
		try
		{
			var computed = await Task.Run(() => ReadDetail(source, selection, width, token));
			if (!disposed && detailOperation == current) { detail = computed; InvalidateVisual(); }
		}
		catch (OperationCanceledException) { }
		catch (IOException) { }
		catch (ObjectDisposedException) { }
		finally
		{
			// Clears the field only if no newer refresh has replaced it.
			if (detailOperation == current) detailOperation = null;
			current.Dispose();
		}
	}

	/// <inheritdoc />
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Reacts only to Left or Right with no modifiers, and not during a drag.
		if (e.Handled || !IsEnabled || edits == null || ViewFrames == 0 || dragging ||
			Keyboard.Modifiers != ModifierKeys.None ||
			e.Key is not (Key.Left or Key.Right)) return;
		// Each step is one pixel's worth of frames, at least 1. For example, 48000 frames over 400
		// pixels gives 120.
		long step = Math.Max(1, (long)Math.Round(ViewFrames / Plot.Width));
		long requested = selectionCursor + (e.Key == Key.Left ? -step : step);
		long target = Math.Clamp(requested, 0, edits.FrameCount);
		if (target != selectionCursor)
		{
			// The anchor stays fixed, so the arrows grow or shrink the selection from it. The view
			// then scrolls just enough to keep the moved end visible.
			SelectRange(anchor, target, true);
			if (target < ViewStart) SetView(target, ViewFrames);
			else if (target > ViewStart + ViewFrames) SetView(target - ViewFrames, ViewFrames);
		}
		// Handled even at a track boundary, so the arrow key does not move focus.
		e.Handled = true;
	}

	/// <inheritdoc />
	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		if (e.Handled || edits == null || ViewFrames == 0 || e.Delta == 0) return;
		ZoomAt(e.GetPosition(this).X, e.Delta);
		e.Handled = true;
	}

	/// <inheritdoc />
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		if (edits == null) return;
		Focus();
		dragging = true;
		CaptureMouse();
		double x = e.GetPosition(this).X;
		double pixels = Plot.Width / Math.Max(1, ViewFrames);
		// A press within 7 pixels of an edge of the selection grabs that edge by anchoring the
		// opposite one. The start edge is tested first, so it wins when both edges are near.
		if (SelectionEnd > SelectionStart && Math.Abs(x - Plot.Left - (SelectionStart - ViewStart) * pixels) < 7)
			anchor = SelectionEnd;
		else if (SelectionEnd > SelectionStart && Math.Abs(x - Plot.Left - (SelectionEnd - ViewStart) * pixels) < 7)
			anchor = SelectionStart;
		else anchor = FrameAt(x);
		// Otherwise this starts a zero-width selection at the press.
		SelectRange(anchor, FrameAt(x), true);
		e.Handled = true;
	}

	/// <inheritdoc />
	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (dragging) SelectRange(anchor, FrameAt(e.GetPosition(this).X), true);
	}

	/// <inheritdoc />
	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		if (!dragging) return;
		// Uses the final position, then releases capture, which raises LostMouseCapture as well.
		SelectRange(anchor, FrameAt(e.GetPosition(this).X), true);
		dragging = false;
		ReleaseMouseCapture();
		e.Handled = true;
	}

	/// <summary>
	/// Labels use LabelBrush and the element's current DPI scale.
	/// </summary>
	private FormattedText Text(string value, double size = 12) => new(value,
		CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, LabelBrush,
		VisualTreeHelper.GetDpi(this).PixelsPerDip);

	/// <inheritdoc />
	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		// A transparent fill makes the whole area hit-testable, so clicks between drawn lines
		// still reach the control.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
		if (edits == null || edits.FrameCount == 0)
		{
			var placeholder = Text("Откройте аудиофайл. Здесь появится звуковая волна.", 15);
			placeholder.MaxTextWidth = Math.Max(1, ActualWidth - 40);
			placeholder.TextAlignment = TextAlignment.Center;
			dc.DrawText(placeholder, new Point(20, Math.Max(0, (ActualHeight - placeholder.Height) / 2)));
			return;
		}
		Rect plot = Plot;
		var grid = new Pen(GridBrush, 1);
		// Three lines in each direction divide the plot into quarters.
		for (int i = 1; i < 4; i++)
		{
			double y = plot.Top + plot.Height * i / 4;
			dc.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
			double x = plot.Left + plot.Width * i / 4;
			dc.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom));
		}
		double pixels = plot.Width / Math.Max(1, ViewFrames);
		// The selection edges are clamped to the plot, so a selection that is only partly in view
		// fills just its visible part.
		double start = plot.Left + Math.Clamp((SelectionStart - ViewStart) * pixels, 0, plot.Width);
		double end = plot.Left + Math.Clamp((SelectionEnd - ViewStart) * pixels, 0, plot.Width);
		dc.DrawRectangle(SelectionBrush, null, new Rect(start, plot.Top, Math.Max(0, end - start), plot.Height));
		var geom = new StreamGeometry();
		using (var ctx = geom.Open())
		{
			double center = plot.Top + plot.Height / 2, scale = plot.Height * 0.45;
			int width = Math.Max(1, (int)plot.Width);
			for (int i = 0; i < width; i++)
			{
				// Each pixel covers frames a to b and always at least one frame. It is capped at
				// the view end, so a zoomed-in view repeats frames rather than reading past the
				// view.
				long a = ViewStart + (long)(i / pixels), b = Math.Min(ViewStart + ViewFrames,
					Math.Max(a + 1, ViewStart + (long)((i + 1) / pixels)));
				// Uses the exact peaks only when they were read for this width; otherwise it uses
				// the coarse per-segment peaks.
				var peak = detail?.Length == width ? detail[i] : Peak(a, b);
				// Each pixel is a vertical stroke from maximum to minimum. Amplitudes are clamped
				// to ±1 and scaled to 45% of the height, which leaves a margin.
				ctx.BeginFigure(new Point(plot.Left + i, center - Math.Clamp(peak.Maximum, -1f, 1f) * scale), false, false);
				ctx.LineTo(new Point(plot.Left + i, center - Math.Clamp(peak.Minimum, -1f, 1f) * scale), true, false);
			}
		}
		geom.Freeze();
		dc.DrawGeometry(null, new Pen(Stroke, 1), geom);
		var marker = new Pen(Stroke, 2);
		// An edge marker is drawn only when that edge lies inside the view.
		if (SelectionStart >= ViewStart && SelectionStart <= ViewStart + ViewFrames)
			dc.DrawLine(marker, new Point(start, plot.Top), new Point(start, plot.Bottom));
		if (SelectionEnd >= ViewStart && SelectionEnd <= ViewStart + ViewFrames)
			dc.DrawLine(marker, new Point(end, plot.Top), new Point(end, plot.Bottom));
		if (Playhead >= ViewStart && Playhead <= ViewStart + ViewFrames)
		{
			double x = plot.Left + (Playhead - ViewStart) * pixels;
			dc.DrawLine(new Pen(PlayheadBrush, 2), new Point(x, plot.Top), new Point(x, plot.Bottom));
		}
		// Five labels mark times at 0, ¼, ½, ¾ and the end of the view. Each is shifted so it
		// stays inside the element.
		for (int i = 0; i <= 4; i++)
		{
			var label = Text(EditorTime((ViewStart + ViewFrames * i / 4.0) / edits.Source.WaveFormat.SampleRate));
			double x = Math.Clamp(plot.Left + plot.Width * i / 4 - label.Width / 2, 0, Math.Max(0, ActualWidth - label.Width));
			dc.DrawText(label, new Point(x, plot.Bottom + 7));
		}
	}

	// One peak per pixel over the visible region; short regions are spread across the width.
	private static AudioPeak[] ReadDetail(TrackAudio source, TrackSegment[] selection, int width, CancellationToken token)
	{
		using var stream = new EditedTrackStream(source, selection);
		// Frame count is the stream length in bytes divided by the bytes per frame.
		long frames = stream.Length / stream.WaveFormat.BlockAlign, index = 0;
		var peaks = new AudioPeak[width];
		var provider = stream.ToSampleProvider();
		float[] buffer = new float[8192];
		int channels = stream.WaveFormat.Channels, read;
		while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
		{
			// Cancellation is checked once per buffer of 8192 samples.
			token.ThrowIfCancellationRequested();
			for (int offset = 0; offset < read; offset += channels)
			{
				// Maps each frame proportionally to a bucket. For example, 48000 frames over 400
				// pixels puts 120 frames in each bucket.
				int bucket = (int)Math.Min(width - 1, index * width / frames);
				float minimum = peaks[bucket].Minimum, maximum = peaks[bucket].Maximum;
				for (int ch = 0; ch < channels; ch++)
				{
					float v = buffer[offset + ch];
					minimum = Math.Min(minimum, v);
					maximum = Math.Max(maximum, v);
				}
				peaks[bucket] = new AudioPeak(minimum, maximum);
				index++;
			}
		}
		// When there are fewer frames than pixels, only some buckets are filled. Each pixel copies
		// the bucket its frame landed in: with 100 frames over 400 pixels, pixel 5 maps to frame
		// 1, whose bucket is 4. Walking downward reads only lower indexes, and those map to
		// themselves, so they are unchanged.
		if (frames < width)
			for (int i = width - 1; i >= 0; i--)
				peaks[i] = peaks[(int)(i * frames / width * width / frames)];
		return peaks;
	}

	private AudioPeak Peak(long start, long end)
	{
		// Starting at 0 makes a range with no peaks draw as a flat line.
		float minimum = 0, maximum = 0;
		long offset = 0;
		foreach (var segment in edits.Segments)
		{
			var source = segment.Audio ?? edits.Source;
			// offset is the segment's start on the timeline, so a to b is the part of the
			// requested range inside this segment.
			long a = Math.Max(start, offset), b = Math.Min(end, offset + segment.FrameCount);
			if (b > a)
			{
				// Maps timeline frames to source frames and then to peak indexes. For example,
				// with StartFrame 1000, offset 500, a 600 and 256 frames per peak, the index is 4.
				// last uses b − 1 because b is exclusive.
				int first = (int)((segment.StartFrame + a - offset) / source.FramesPerPeak);
				int last = (int)((segment.StartFrame + b - offset - 1) / source.FramesPerPeak);
				for (int i = first; i <= Math.Min(last, source.Peaks.Length - 1); i++)
				{
					minimum = Math.Min(minimum, source.Peaks[i].Minimum);
					maximum = Math.Max(maximum, source.Peaks[i].Maximum);
				}
			}
			offset += segment.FrameCount;
			// Segments beyond the requested range are not visited.
			if (offset >= end) break;
		}
		return new AudioPeak(minimum, maximum);
	}

	/// <summary>Formats editor time with millisecond precision.</summary>
	public static string EditorTime(double seconds)
	{
		// Negative input counts as zero. 75.5 seconds gives "01:15.500", and from one hour on the
		// hours are shown as well.
		var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
		return seconds >= 3600
			? $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds:000}"
			: $"{(int)time.TotalMinutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";
	}
}
