/*
 * Speaks detector reports from recorded word clips kept in an embedded resource. Clips reads that
 * resource once into a word-to-bytes map and remembers the outcome, so a missing or broken
 * recording leaves Ready false without retrying. Fit asks DetectorWatch.Clips for ever briefer
 * word lists until Measure finds one that lasts no more than 29 seconds. Line then turns each
 * clip's bytes into float samples through a mu-law table, adding a 0.05 s gap between adjacent
 * words and the pauses that Pause gives for punctuation.
 */
namespace Briritor.LiveMap {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using System.Text;

  ////
  ////  THE VOICE.  A report is spoken from recorded words: an embedded table of mu-law clips, one per word,
  ////  joined with short gaps between words and longer pauses at punctuation.
  ///
  internal static class DetectorVoice {
    ////  The longest a spoken report may run, in seconds.
    public const double MostSeconds = 29;

    ////  The embedded recording: one voice, 16kHz mono, mu-law.
    public const string Resource = "Briritor.LiveMap.DetectorVoice.bin";

    private const double WordGap = 0.05;
    private const int Rate = 16000;
    /// <summary>
    /// Built once, so decoding costs one table lookup per byte.
    /// </summary>
    private static readonly float[] MuLaw = MakeMuLaw();
    private static Dictionary<string, byte[]> _clips;
    /// <summary>
    /// Set before reading, so a failed or missing resource is never read again and Clips keeps
    /// returning null.
    /// </summary>
    private static bool _loaded;

    public static bool Ready {
      get { return Clips() != null; }
    }

    ////  The report's words, said ever more briefly until they fit; the briefest if none does.
    public static List<string> Fit(string railroad, DetectorReport report) {
      if (!Ready) return null;
      List<string> words = null;
      for (var brevity = 0; brevity <= DetectorWatch.Briefest; brevity++) {
        words = DetectorWatch.Clips(railroad, report, brevity);
        var seconds = Seconds(words);
        // A word without a recording ends Fit with null instead of trying briefer lists.
        if (seconds < 0) return null;
        if (seconds <= MostSeconds) return words;
      }
      // When nothing fits, the briefest list is returned and Line cuts it at the limit.
      return words;
    }

    ////  How long the words take to say, or -1 where one of them wasn't recorded.
    public static double Seconds(IList<string> words) {
      var samples = Measure(words, Clips());
      return samples >= 0 ? samples / (double)Rate : -1;
    }

    ////  The words as samples, cut at the longest a report may run.
    public static float[] Line(IList<string> words, out int count) {
      count = 0;
      var clips = Clips();
      var samples = Measure(words, clips);
      if (samples < 0) return null;
      // 29 s at 16 kHz is 464,000 samples; whatever falls past that is dropped by the bounds check
      // below.
      var most = (int)(MostSeconds * Rate);
      var line = new float[Math.Min(samples, most)];
      var at = 0;
      var spoken = false;
      foreach (var word in words) {
        var pause = Pause(word);
        if (pause >= 0) {
          // Punctuation resets spoken, so no word gap is added next to a pause.
          at += (int)(pause * Rate);
          spoken = false;
          continue;
        }
        if (spoken) at += (int)Math.Round(WordGap * Rate);
        var clip = clips[word];
        for (var index = 0; index < clip.Length && at + index < line.Length; index++)
          line[at + index] = MuLaw[clip[index]];
        at += clip.Length;
        spoken = true;
      }
      count = line.Length;
      return line;
    }

    private static int Measure(IList<string> words, Dictionary<string, byte[]> clips) {
      if (clips == null || words == null) return -1;
      var samples = 0;
      var spoken = false;
      foreach (var word in words) {
        var pause = Pause(word);
        if (pause >= 0) {
          samples += (int)(pause * Rate);
          spoken = false;
          continue;
        }
        byte[] clip;
        // A null or unrecorded word makes the whole list unmeasurable.
        if (word == null || !clips.TryGetValue(word, out clip)) return -1;
        if (spoken) samples += (int)Math.Round(WordGap * Rate);
        samples += clip.Length;
        spoken = true;
      }
      return samples;
    }

    ////  The pause a punctuation mark stands for, in seconds, or -1 for a word.
    internal static double Pause(string word) {
      switch (word) {
        case ",": return 0.15;
        case ";": return 0.3;
        case ".": return 0.7;
        default: return -1;
      }
    }

    private static Dictionary<string, byte[]> Clips() {
      if (_loaded) return _clips;
      _loaded = true;
      try {
        using (var stream = typeof(DetectorVoice).Assembly.GetManifestResourceStream(Resource)) {
          if (stream != null) _clips = Read(stream);
        }
      } catch (Exception exception) {
        _clips = null;
        LiveMapMod.Log?.Warning("Live map: the detectors' recorded voice couldn't be read, so they use Windows' voice: "
          + exception.GetType().Name + ": " + exception.Message);
      }
      return _clips;
    }

    internal static Dictionary<string, byte[]> Read(Stream stream) {
      var reader = new BinaryReader(stream);
      // Header: four ASCII bytes, then version, rate and word count as little-endian 32-bit
      // integers; each entry is a one-byte name length, the ASCII name, a 32-bit sample count and
      // that many mu-law bytes.
      if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MHBD")
        throw new InvalidDataException("it isn't a detector voice");
      var version = reader.ReadInt32();
      var rate = reader.ReadInt32();
      var count = reader.ReadInt32();
      if (version != 1) throw new InvalidDataException("it's version " + version);
      if (rate != Rate) throw new InvalidDataException("it's " + rate + " samples a second");
      if (count < 1 || count > 1000) throw new InvalidDataException("it has " + count + " words");
      var clips = new Dictionary<string, byte[]>(count, StringComparer.Ordinal);
      for (var index = 0; index < count; index++) {
        var word = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
        var length = reader.ReadInt32();
        // 160,000 samples is ten seconds at 16 kHz.
        if (length < 1 || length > 160000) throw new InvalidDataException(word + " is " + length + " samples");
        var clip = reader.ReadBytes(length);
        if (clip.Length != length) throw new EndOfStreamException(word + " is cut short");
        // A word that appears twice keeps its later clip.
        clips[word] = clip;
      }
      return clips;
    }

    private static float[] MakeMuLaw() {
      var table = new float[256];
      for (var code = 0; code < 256; code++) {
        // G.711 mu-law: the bits are inverted, bit 7 is the sign, bits 4 to 6 the exponent, the
        // low four the mantissa; the 132 bias is removed after shifting and the result scaled into
        // -1..1. Code 255 inverts to 0 and decodes to silence.
        var flipped = ~code & 255;
        var exponent = (flipped >> 4) & 7;
        var magnitude = ((((flipped & 15) << 3) + 132) << exponent) - 132;
        table[code] = ((flipped & 128) != 0 ? -magnitude : magnitude) / 32768f;
      }
      return table;
    }
  }
}
