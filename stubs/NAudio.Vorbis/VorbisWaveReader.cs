// Stand-in for the NAudio.Vorbis package, which is not served here: a VorbisWaveReader that
// decodes through NVorbis, with only the members AudioService uses.
using System;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis
{
    /// <summary>
    /// An .ogg file as 32-bit IEEE float samples at the file's rate and channel count. Length and
    /// Position count bytes of that format.
    /// </summary>
    public class VorbisWaveReader : WaveStream, ISampleProvider
    {
        private readonly VorbisReader _reader;
        private readonly WaveFormat _waveFormat;
        private float[] _conversionBuffer = new float[0];

        public VorbisWaveReader(string fileName)
        {
            _reader = new VorbisReader(fileName);
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
        }

        public override WaveFormat WaveFormat => _waveFormat;

        public override long Length => _reader.TotalSamples * _waveFormat.BlockAlign;

        public override long Position
        {
            get => _reader.SamplePosition * _waveFormat.BlockAlign;
            set => _reader.SamplePosition = value / _waveFormat.BlockAlign;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            return _reader.ReadSamples(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Whole frames only: NVorbis reads a multiple of the channel count.
            int samples = count / sizeof(float);
            samples -= samples % _waveFormat.Channels;
            if (_conversionBuffer.Length < samples)
                _conversionBuffer = new float[samples];

            int read = Read(_conversionBuffer, 0, samples);
            Buffer.BlockCopy(_conversionBuffer, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
