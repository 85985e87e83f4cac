/*
 * Checks the fade and normalize effects. Each one renders a selected range with
 * TrackEffects.Render and puts the result back with ReplaceAudio. The read-back samples are
 * compared within a small tolerance.
 */
using Xunit;

namespace AudioScreen;

public class TrackEffectsTests
{
    /// <summary>Renders the effect over frames from..to and puts it in place, as ApplyEffectAsync does.</summary>
    static void Apply(TrackEdits edits, long from, long to, TrackEffect effect) =>
        edits.ReplaceAudio(from, to, TrackEffects.Render(edits.Source, edits.SnapshotRange(from, to), effect, CancellationToken.None));

    [Fact]
    public void FadesRampBothChannelsBetweenSilenceAndFullLevel()
    {
        // Stereo frames of 0.6 left and -0.6 right; frame 0 stays outside the selection.
        float[] constant = Enumerable.Repeat(new[] { 0.6f, -0.6f }, 5).SelectMany(frame => frame).ToArray();
        using var fadeIn = new TrackEdits(Pcm.Track(constant, channels: 2));
        using var fadeOut = new TrackEdits(Pcm.Track(constant, channels: 2));

        Apply(fadeIn, 1, 5, TrackEffect.FadeIn);
        Apply(fadeOut, 1, 5, TrackEffect.FadeOut);

        // Over the four selected frames the fade-in gain steps 0, 1/3, 2/3, 1, so 0.6 becomes 0,
        // 0.2, 0.4 and 0.6 on each channel. The fade-out runs the same steps in reverse.
        float[] rising = [0.6f, -0.6f, 0, 0, 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f];
        float[] falling = [0.6f, -0.6f, 0.6f, -0.6f, 0.4f, -0.4f, 0.2f, -0.2f, 0, 0];
        Assert.Equal(rising, Pcm.Read(fadeIn), (a, b) => Math.Abs(a - b) < 1e-6);
        Assert.Equal(falling, Pcm.Read(fadeOut), (a, b) => Math.Abs(a - b) < 1e-6);
    }

    [Fact]
    public void NormalizeBringsThePeakToMinusOneDecibelAndRefusesSilence()
    {
        using var edits = new TrackEdits(Pcm.Track([0.1f, -0.25f, 0.2f, 0, 0, 0.05f]));

        Apply(edits, 0, 3, TrackEffect.Normalize);

        float[] samples = Pcm.Read(edits);
        // -1 dB is 10^(-1/20), about 0.891. The selection's peak magnitude of 0.25 is scaled to
        // that, and the other samples by the same factor 0.891 / 0.25.
        Assert.Equal(-0.891, samples[1], 3);
        Assert.Equal(0.2 * 0.891 / 0.25, samples[2], 3);
        // Frame 5 lies outside the selection and keeps its value.
        Assert.Equal(0.05, samples[5], 6);
        // Frames 3 and 4 are zero, so no gain can reach the target, and the refusal names silence
        // in its message.
        var silent = Assert.Throws<InvalidOperationException>(() => Apply(edits, 3, 5, TrackEffect.Normalize));
        Assert.Contains("тишина", silent.Message);
    }
}
