// Stands in for the Unity engine's audio: AudioClip (decoded for real from WAV or OGG Vorbis files)
// and AudioSource (a play head that advances with the frames; nothing is heard).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            // The stub always reports success, whereas Unity's SetData returns false when it
            // cannot write the samples, such as for a clip that is not decompressed on load.
            return true;
        }

        internal float Sample(int frame, int channel) =>
            frame < 0 || frame >= samples ? 0f : _data[frame * channels + Math.Min(channel, channels - 1)];

        // Reads a WAV (PCM 8/16/24/32-bit or 32-bit float) or OGG Vorbis file by its contents.
        internal static AudioClip Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            try
            {
                if (bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE")
                    clip.ReadWav(bytes);
                else if (bytes.Length >= 4 && Encoding.ASCII.GetString(bytes, 0, 4) == "OggS")
                    clip.ReadOgg(bytes);
                else
                    throw new InvalidDataException("not a WAV or OGG Vorbis file");
            }
            catch
            {
                DestroyImmediate(clip);
                throw;
            }
            return clip;
        }

        private void ReadWav(byte[] b)
        {
            int pos = 12, format = 0, bits = 0;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = (int)Math.Min(BitConverter.ToUInt32(b, pos + 4), (uint)(b.Length - pos - 8));
                pos += 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, pos);
                    channels = BitConverter.ToUInt16(b, pos + 2);
                    frequency = BitConverter.ToInt32(b, pos + 4);
                    bits = BitConverter.ToUInt16(b, pos + 14);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format GUID.
                    if (format == 0xFFFE) format = BitConverter.ToUInt16(b, pos + 24);
                }
                else if (id == "data")
                {
                    if (channels == 0 || (format != 1 && !(format == 3 && bits == 32)) || bits % 8 != 0 || bits == 0 || bits > 32)
                        throw new InvalidDataException("unsupported WAV format " + format + "/" + bits + " bit");
                    int width = bits / 8, count = size / width;
                    samples = count / channels;
                    _data = new float[samples * channels];
                    for (int i = 0; i < _data.Length; i++)
                    {
                        int p = pos + i * width;
                        _data[i] = format == 3 ? BitConverter.ToSingle(b, p) : bits switch
                        {
                            8 => (b[p] - 128) / 128f,
                            16 => BitConverter.ToInt16(b, p) / 32768f,
                            24 => ((b[p] | (b[p + 1] << 8) | (b[p + 2] << 16)) << 8 >> 8) / 8388608f,
                            _ => BitConverter.ToInt32(b, p) / 2147483648f,
                        };
                    }
                    return;
                }
                pos += size + (size & 1);
            }
            throw new InvalidDataException("WAV file without fmt/data chunk");
        }

        private void ReadOgg(byte[] bytes)
        {
            using var vorbis = new NVorbis.VorbisReader(new MemoryStream(bytes), true);
            channels = vorbis.Channels;
            frequency = vorbis.SampleRate;
            var buffer = new float[Math.Max(4096, (int)Math.Min(vorbis.TotalSamples * channels, int.MaxValue / 2))];
            int total = 0, read;
            while ((read = vorbis.ReadSamples(buffer, total, Math.Min(buffer.Length - total, 65536))) > 0)
            {
                total += read;
                if (total == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            }
            samples = total / channels;
            Array.Resize(ref buffer, samples * channels);
            _data = buffer;
        }
    }

    public class AudioSource : Component
    {
        private float _time, _volume = 1f;
        private bool _timeSet;

        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float time
        {
            get => _time;
            set
            {
                _time = Mathf.Clamp(value, 0f, clip == null ? 0f : clip.length);
                _timeSet = true;
            }
        }

        // Plays from a time set before the call, else from the start.
        public void Play()
        {
            if (!_timeSet) _time = 0f;
            _timeSet = false;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
            _time = 0f;
            _timeSet = false;
        }

        // Stand-in: nothing is heard; the last one-shot is kept for the stand-in game's status.
        public AudioClip LastOneShot { get; private set; }

        public void PlayOneShot(AudioClip clip)
        {
            LastOneShot = clip;
        }

        // The most recent samples up to the play head, times the volume; zeros when silent.
        public void GetOutputData(float[] samples, int channel)
        {
            AudioClip c = clip;
            // The stub reads samples straight from the clip, ending at the play head, so pitch
            // never changes them, unlike Unity's output data, which is what the source actually
            // plays.
            int end = c == null ? 0 : (int)(_time * c.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = end - samples.Length + i;
                if (loop && frame < 0 && c != null) frame += c.samples;
                samples[i] = isPlaying && c != null ? c.Sample(frame, channel) * _volume : 0f;
            }
        }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying || destroyed) return;
            if (clip == null)
            {
                Stop();
                return;
            }
            _time += deltaTime * Math.Max(0f, pitch);
            if (_time < clip.length) return;
            if (loop && clip.length > 0f) _time %= clip.length;
            else Stop();
        }
    }
}
