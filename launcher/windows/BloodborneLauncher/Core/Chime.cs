using System.IO;
using System.Media;

namespace BloodborneLauncher.Core;

/// <summary>
/// The trophy chime: two struck bell tones a fifth apart with a quick decay.
/// Synthesised on demand, so no sound file is shipped.
/// </summary>
public static class Chime
{
  const int Rate = 44100;

  /// <summary>Plays the chime (or a chosen audio file). Volume is 0-100.</summary>
  public static void Play(int volumePercent, string customFile = "")
  {
    try
    {
      // A custom file is played at its own level; the volume setting applies only to the
      // synthesised chime.
      if (customFile.Length > 0 && File.Exists(customFile))
      {
        new SoundPlayer(customFile).Play();
        return;
      }

      // Out-of-range volumes are clamped, so 150 plays as 100 and -5 as silence.
      var wave = new MemoryStream(Wave(Math.Clamp(volumePercent, 0, 100) / 100.0));
      new SoundPlayer(wave).Play();
    }
    catch
    {
      // No sound device or a bad file: the trophy still earns, just in silence.
    }
  }

  static byte[] Wave(double volume)
  {
    // Long enough for the slowest partial to die away.
    const double duration = 1.6;
    // 44100 × 1.6 gives 70560 mono samples.
    var count = (int)(Rate * duration);
    var mix = new double[count];

    Bell(mix, 0.00, 659.25, 0.55);
    // The second bell starts 0.14 s later; 987.77 over 659.25 is about 1.5, a fifth above.
    Bell(mix, 0.14, 987.77, 0.65);

    var peak = mix.Max(Math.Abs);
    using var memory = new MemoryStream();
    using (var writer = new BinaryWriter(memory))
    {
      writer.Write("RIFF"u8);
      // The RIFF size excludes the first 8 bytes: 36 header bytes plus 2 bytes per 16-bit sample.
      writer.Write(36 + count * 2);
      writer.Write("WAVEfmt "u8);
      writer.Write(16);
      writer.Write((short)1);
      writer.Write((short)1);
      writer.Write(Rate);
      // Byte rate and block align are for one channel of 16 bits: 2 bytes per sample.
      writer.Write(Rate * 2);
      writer.Write((short)2);
      writer.Write((short)16);
      writer.Write("data"u8);
      writer.Write(count * 2);

      // Normalising to the peak puts the loudest sample at 80% of full scale times volume, so the
      // mix never clips; an all-zero mix gets gain 0 instead of dividing by zero.
      var gain = peak > 0 ? 0.8 * volume / peak : 0;
      foreach (var sample in mix)
        writer.Write((short)Math.Clamp(sample * gain * short.MaxValue, short.MinValue, short.MaxValue));

      writer.Flush();
      // ToArray still works after the writer disposes the stream, since MemoryStream keeps its
      // buffer.
      return memory.ToArray();
    }
  }

  // A struck, inharmonic bell: a 6 ms attack, a strong fundamental and weaker
  // higher partials, each decaying faster than the one below it.
  static void Bell(double[] samples, double start, double frequency, double amplitude)
  {
    (double mult, double weight, double rate)[] partials =
    [
      (1.0, 1.00, 2.6),
      (2.0, 0.35, 4.0),
      (2.76, 0.18, 6.0),
      (5.4, 0.06, 9.0)
    ];

    var first = (int)(start * Rate);
    for (var i = first; i < samples.Length; i++)
    {
      var t = (i - first) / (double)Rate;
      // The attack ramps linearly to full over 6 ms (about 265 samples) to avoid a click at the
      // strike.
      var attack = Math.Min(1.0, t / 0.006);
      var tone = 0.0;
      foreach (var (mult, weight, rate) in partials)
        tone += weight * Math.Exp(-rate * t) * Math.Sin(2 * Math.PI * frequency * mult * t);

      // Bells are added into the shared buffer, so overlapping strikes sum and are scaled down
      // later by the peak.
      samples[i] += amplitude * attack * tone;
    }
  }
}
