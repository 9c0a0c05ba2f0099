/*
 * Plays a completion sound, either from a user-chosen file or from a two-bell tone synthesized in
 * memory, at a volume given as a percentage. A WAV file in a supported integer or float format is
 * re-encoded by Scaled into 16-bit PCM with the volume applied to its samples, then played through
 * SoundPlayer. Any other existing file goes to a WPF MediaPlayer, which gets the volume as a
 * property instead. The built-in sound comes from Wave, which sums two Bell calls into a buffer,
 * normalizes it to its peak and wraps it in a WAV header. Every failure is swallowed, so playback
 * never throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BloodborneLauncher.Core;

/// <summary>Completion chime: soft two-note bell, synthesized in memory.</summary>
public static class Chime
{
    /// <summary>
    /// Sample rate of the synthesized chime, in samples per second.
    /// </summary>
    private const int Rate = 44100;
    // Player for custom files; a replay stops the previous one instead of
    // stacking on top.
    private static MediaPlayer? _media;

    /// <summary>
    /// The percentage is clamped to 0..100 and becomes 0.0..1.0, e.g. 150 gives 1.0. An empty or
    /// missing custom file falls back to the built-in chime.
    /// </summary>
    public static void Play(int volumePercent, string customFile = "")
    {
        try
        {
            if (customFile.Length > 0 && File.Exists(customFile))
            {
                double volume = Math.Clamp(volumePercent, 0, 100) / 100.0;
                byte[]? scaled = Scaled(customFile, volume);
                // A null result means the file is not a supported WAV, so the MediaPlayer path
                // handles it.
                if (scaled == null) { PlayMedia(customFile, volume); return; }
                (scaled != null ? new SoundPlayer(new MemoryStream(scaled)) : new SoundPlayer(customFile)).Play();
            }
            else new SoundPlayer(new MemoryStream(Wave(Math.Clamp(volumePercent, 0, 100) / 100.0))).Play();
        }
        catch
        {
            // Audio device missing or busy, silence is fine.
        }
    }

    private static void PlayMedia(string file, double volume)
    {
        // Any thread may reach us, MediaPlayer is DispatcherObject.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, or when already on its dispatcher thread, the player opens
        // inline; otherwise Open is posted to the dispatcher and this returns without waiting.
        if (dispatcher == null || dispatcher.CheckAccess()) Open();
        else dispatcher.BeginInvoke(new Action(Open));
        void Open()
        {
            // Closing the previous player first keeps a replay from overlapping it.
            _media?.Close();
            var player = new MediaPlayer { Volume = volume };
            // Close deterministically; GC finalization would leave the audio
            // session alive and let a slow exit kill the process.
            player.MediaEnded += (_, _) => { player.Close(); if (_media == player) _media = null; };
            // The _media == player checks keep a late event from an older player clearing a newer
            // one.
            player.MediaFailed += (_, _) => { player.Close(); if (_media == player) _media = null; };
            player.Open(new Uri(Path.GetFullPath(file)));
            player.Play();
            _media = player;
        }
    }

    // Rewrites 8/16/24/32-bit PCM and 32/64-bit float WAV with the volume
    // applied, null for anything else (mp3 goes through the native player).
    internal static byte[]? Scaled(string file, double volume)
    {
        try
        {
            byte[] data = File.ReadAllBytes(file);
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            // A "data" chunk whose length is 0 or runs past the end of the file takes the rest of
            // the file.
            int at = -1, size = 0;
            for (int p = 12; p + 8 <= data.Length;)
            {
                string id = Encoding.ASCII.GetString(data, p, 4);
                uint length = BitConverter.ToUInt32(data, p + 4);
                int body = p + 8;
                // Bounds first, a truncated fmt chunk is skipped.
                if (id == "fmt " && length >= 16 && body + 16 <= data.Length)
                {
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    format = BitConverter.ToUInt16(data, body);
                    // 0xFFFE wraps the real tag at body+24.
                    if (format == 0xFFFE && length >= 40 && body + 26 <= data.Length)
                        format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data") { at = body; size = length == 0 || length > (uint)(data.Length - body) ? data.Length - body : (int)length; break; }
                // A length beyond the file size ends the walk before the int cast below.
                if (length > data.Length) break;
                // Example: at p = 12, length 16 makes the next chunk start at 36, and length 17
                // makes it start at 38.
                p = body + (int)length + ((int)length & 1);
            }
            // Format tag 1 is integer PCM and 3 is IEEE float.
            bool intPcm = format == 1 && bits is 8 or 16 or 24 or 32;
            bool floatPcm = format == 3 && bits is 32 or 64;
            if (at < 0 || channels <= 0 || rate <= 0 || (!intPcm && !floatPcm)) return null;
            int width = bits / 8;
            // Example: size 1000 with 24-bit stereo gives a 6-byte frame, so 166 frames, and the 4
            // leftover bytes are ignored.
            int frames = size / (width * channels);
            int outChannels = Math.Min(channels, 2);
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // A RIFF size of 36 plus the data bytes gives a standard 44-byte header.
            w.Write(36 + frames * outChannels * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)outChannels);
            w.Write(rate); w.Write(rate * outChannels * 2); w.Write((short)(outChannels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(frames * outChannels * 2);
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < outChannels; c++)
                {
                    int o = at + (f * channels + c) * width;
                    // 8-bit samples are unsigned around 128. 24-bit samples are sign-extended
                    // through the top byte, so bytes 00 00 80 give -8388608, which is -1.0. Float
                    // samples are used as they are.
                    double sample = floatPcm ? (bits == 32 ? BitConverter.ToSingle(data, o) : BitConverter.ToDouble(data, o))
                        : bits switch { 8 => (data[o] - 128) / 128.0, 16 => BitConverter.ToInt16(data, o) / 32768.0,
                            24 => (data[o] | data[o + 1] << 8 | (sbyte)data[o + 2] << 16) / 8388608.0,
                            _ => BitConverter.ToInt32(data, o) / 2147483648.0 };
                    // Samples beyond ±1 after scaling saturate at the 16-bit limits.
                    w.Write((short)Math.Clamp(sample * volume * 32767, short.MinValue, short.MaxValue));
                }
            w.Flush();
            return ms.ToArray();
        }
        catch (Exception) { return null; }
    }

    private static byte[] Wave(double volume)
    {
        const double durationSeconds = 1.6;
        // 1.6 s at 44100 Hz gives 70560 mono samples.
        int sampleCount = (int)(Rate * durationSeconds);
        var samples = new double[sampleCount];

        // Two struck bells (E5, B5), each with inharmonic partials
        // and their own exponential decay.
        Bell(samples, 0.0, 659.25, 0.55);
        // The second bell starts at 0.14 s, which is sample 6174.
        Bell(samples, 0.14, 987.77, 0.65);

        double peak = samples.Max(Math.Abs);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + sampleCount * 2);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(sampleCount * 2);
        // Scales the loudest sample to 0.8 × volume of full scale; a silent buffer with peak 0
        // stays silent instead of dividing by zero.
        double normalize = peak > 0 ? 0.8 * volume / peak : 0;
        foreach (double sample in samples)
            writer.Write((short)Math.Clamp(sample * normalize * 32767, short.MinValue, short.MaxValue));
        writer.Flush();

        return stream.ToArray();
    }

    /// <summary>
    /// Adds into samples, not overwrites, from start to the end of the buffer. Each partial sounds
    /// at frequency × ratio with its own exponential decay, so the first bell's 659.25 Hz hum falls
    /// to e^-2.6, about 0.074, after one second.
    /// </summary>
    private static void Bell(double[] samples, double start, double frequency, double amplitude)
    {
        // Bell partials: hum, prime, tierce, quint.
        var partials = new[] { (ratio: 1.0, weight: 1.0, decay: 2.6),
                               (ratio: 2.0, weight: 0.35, decay: 4.0),
                               (ratio: 2.76, weight: 0.18, decay: 6.0),
                               (ratio: 5.4, weight: 0.06, decay: 9.0) };
        int from = (int)(start * Rate);
        for (int i = from; i < samples.Length; i++)
        {
            double t = (i - from) / (double)Rate;
            // The level ramps linearly from 0 to 1 over the first 6 ms, about 265 samples, rather
            // than starting at full level.
            double attack = Math.Min(1.0, t / 0.006);
            double value = 0;
            foreach (var (ratio, weight, decay) in partials)
                value += weight * Math.Exp(-decay * t) * Math.Sin(2 * Math.PI * frequency * ratio * t);
            samples[i] += amplitude * attack * value;
        }
    }
}
