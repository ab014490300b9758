using System.Media;
using System.Text;

namespace CustomQuickChats.Utilities;

/// <summary>
/// Plays the app's sound cues: a short chime synthesized as an in-memory PCM WAV, played off the calling thread.
/// Volume is a percentage of full level (100); the secondary menu cue goes up to 220.
/// </summary>
public static class SoundCuePlayer
{
    private const int SampleRate = 22050;
    private const double NoteSeconds = 0.08;
    private const double FullVolumeAmplitude = 0.4;
    private const double MaxAmplitude = 0.95;

    public static void PlaySecondaryMenu(int volumePercent) =>
        Play(Math.Clamp(volumePercent, 0, 220), 880.0, 1174.7);

    public static void PlayPresetSwitch(int volumePercent) =>
        Play(Math.Clamp(volumePercent, 0, 100), 659.3, 784.0, 987.8);

    /// <summary>Rising chime when quick chats are turned on, falling when turned off.</summary>
    public static void PlayQuickChatsEnabled(bool enabled, int volumePercent) =>
        Play(Math.Clamp(volumePercent, 0, 100), enabled ? [523.3, 784.0] : [784.0, 523.3]);

    /// <summary>One note for Public, two for Team, three for Party.</summary>
    public static void PlayChatMode(string mode, int volumePercent)
    {
        double[] notes = mode.Trim().ToLowerInvariant() switch
        {
            "team" => [784.0, 784.0],
            "party" => [659.3, 659.3, 659.3],
            _ => [1046.5]
        };
        Play(Math.Clamp(volumePercent, 0, 100), notes);
    }

    private static void Play(int volumePercent, params double[] notes)
    {
        if (volumePercent <= 0)
        {
            return;
        }

        var amplitude = Math.Min(FullVolumeAmplitude * volumePercent / 100.0, MaxAmplitude);
        var wav = BuildWav(notes, amplitude);

        // PlaySync on a worker thread: asynchronous for the caller, and the WAV bytes stay valid while they play.
        _ = Task.Run(() =>
        {
            using var stream = new MemoryStream(wav);
            using var player = new SoundPlayer(stream);
            player.PlaySync();
        });
    }

    private static byte[] BuildWav(double[] notes, double amplitude)
    {
        var samplesPerNote = (int)(SampleRate * NoteSeconds);
        var sampleCount = samplesPerNote * notes.Length;
        var dataBytes = sampleCount * 2;

        using var stream = new MemoryStream(44 + dataBytes);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2); // byte rate
        writer.Write((short)2); // block align
        writer.Write((short)16); // bits per sample
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);

        foreach (var frequency in notes)
        {
            for (var i = 0; i < samplesPerNote; i++)
            {
                var t = (double)i / SampleRate;
                // Short attack, then an exponential decay: a bell-like note with a soft octave overtone.
                var envelope = Math.Min(1.0, t / 0.004) * Math.Exp(-t * 30.0);
                var wave = 0.8 * Math.Sin(2 * Math.PI * frequency * t) + 0.2 * Math.Sin(4 * Math.PI * frequency * t);
                writer.Write((short)(wave * envelope * amplitude * short.MaxValue));
            }
        }

        writer.Flush();
        return stream.ToArray();
    }
}
