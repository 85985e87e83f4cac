using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioScreen;

/// <summary>Effect that can be applied to a track selection.</summary>
internal enum TrackEffect
{
	/// <summary>Fade in.</summary>
	FadeIn,
	/// <summary>Fade out.</summary>
	FadeOut,
	/// <summary>Normalize.</summary>
	Normalize
}
