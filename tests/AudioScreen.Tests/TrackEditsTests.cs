/*
 * Exercises TrackEdits on numbered mono tracks, so each read-back shows which source frames
 * survive. It covers remove, keep, cut and paste, and undo and redo. It also covers refused edits,
 * edits that change nothing, the undo limit and appending another track.
 */
using Xunit;

namespace AudioScreen;

public class TrackEditsTests
{
    static float[] Frames(params int[] values) => values.Select(v => (float)v).ToArray();

    [Fact]
    public void EditsGiveTheExpectedFramesAndUndoRedoStepBack()
    {
        using var edits = new TrackEdits(Pcm.Numbered(10));

        // Ranges include the start and exclude the end, so Remove(2, 4) drops frames 2 and 3.
        edits.Remove(2, 4);
        Assert.Equal(Frames(0, 1, 4, 5, 6, 7, 8, 9), Pcm.Read(edits));
        // Positions refer to the current track. Keep(1, 5) leaves 1, 4, 5 and 6 of 0, 1, 4, 5, 6,
        // 7, 8, 9.
        edits.Keep(1, 5);
        Assert.Equal(Frames(1, 4, 5, 6), Pcm.Read(edits));
        // Cut(0, 2) removes 1 and 4 and holds them for Paste.
        edits.Cut(0, 2);
        Assert.Equal(Frames(5, 6), Pcm.Read(edits));
        // Paste(1) inserts the held frames before position 1.
        edits.Paste(1);
        Assert.Equal(Frames(5, 1, 4, 6), Pcm.Read(edits));

        edits.Undo();
        Assert.Equal(Frames(5, 6), Pcm.Read(edits));
        edits.Undo();
        Assert.Equal(Frames(1, 4, 5, 6), Pcm.Read(edits));
        edits.Redo();
        Assert.Equal(Frames(5, 6), Pcm.Read(edits));
        // Four edits, two undone and one redone, leave three undoable steps.
        Assert.Equal(3, edits.UndoCount);
    }

    [Fact]
    public void RefusedEditsLeaveTheTrackAsItWas()
    {
        using var edits = new TrackEdits(Pcm.Numbered(6));

        // Paste fails before any Cut. Empty ranges and removing every frame are refused, and an
        // end of 7 on a six-frame track is out of range.
        Assert.Throws<InvalidOperationException>(() => edits.Paste(2));
        Assert.Throws<InvalidOperationException>(() => edits.Remove(3, 3));
        Assert.Throws<InvalidOperationException>(() => edits.Keep(3, 3));
        Assert.Throws<InvalidOperationException>(() => edits.Cut(3, 3));
        Assert.Throws<InvalidOperationException>(() => edits.Remove(0, 6));
        Assert.Throws<ArgumentOutOfRangeException>(() => edits.Remove(4, 7));

        Assert.Equal(Frames(0, 1, 2, 3, 4, 5), Pcm.Read(edits));
        Assert.False(edits.CanUndo);
    }

    [Fact]
    public void AnEditThatChangesNothingRecordsNoUndoStepAndKeepsRedo()
    {
        using var edits = new TrackEdits(Pcm.Numbered(6));
        edits.Remove(0, 2);
        edits.Undo();

        // Keeping the whole track changes nothing, so it neither adds an undo step nor clears the
        // pending redo.
        edits.Keep(0, 6);

        Assert.False(edits.CanUndo);
        Assert.True(edits.CanRedo);
    }

    [Fact]
    public void UndoHistoryKeepsTheLatestFiftySteps()
    {
        using var edits = new TrackEdits(Pcm.Numbered(100));
        // Each removal takes the current first frame, so step k removes original frame k - 1.
        for (int i = 0; i < 60; i++) edits.Remove(0, 1);

        while (edits.CanUndo) edits.Undo();

        // The ten oldest steps were dropped, so undo stops after the tenth removal.
        Assert.Equal(Enumerable.Range(10, 90).Select(n => (float)n), Pcm.Read(edits));
    }

    [Fact]
    public void AppendAddsTheFileAtTheEndAndRefusesAnotherFormat()
    {
        using var edits = new TrackEdits(Pcm.Numbered(3));
        var appended = Pcm.Track(Frames(7, 8));

        // Inserting at FrameCount appends. The inserted track must match the sample rate and the
        // channel count.
        edits.InsertAudio(edits.FrameCount, appended);

        Assert.Equal(Frames(0, 1, 2, 7, 8), Pcm.Read(edits));
        using var otherRate = Pcm.Track(Frames(7, 8), sampleRate: 16000);
        using var otherChannels = Pcm.Track(Frames(7, 8), channels: 2);
        Assert.Throws<InvalidOperationException>(() => edits.InsertAudio(edits.FrameCount, otherRate));
        Assert.Throws<InvalidOperationException>(() => edits.InsertAudio(edits.FrameCount, otherChannels));
        // The refused inserts leave the earlier append in place.
        Assert.Equal(5, edits.FrameCount);
    }
}
