namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// The MSX sound hardware, stepped in chip clocks: an AY-3-8910 PSG (three square-wave tone
/// channels, a 17-bit noise generator, the envelope generator, the mixer register and its
/// logarithmic volume table) and a Konami SCC (five channels playing 32-byte signed wave tables;
/// the fourth and fifth share a table). Output passes the MSX's DC-blocking coupling and the
/// profile's filter, then is added into a stereo buffer.
/// </summary>
internal sealed class MsxSoundChips
{
    const double PsgClock = 3579545.0 / 2;
    const double SccClock = 3579545.0;
    const float PsgGain = 0.25f;
    const float SccGain = 0.2f;

    // 16 steps of 3 dB, level 0 silent.
    static readonly float[] Levels = [.. Enumerable.Range(0, 16).Select(i => i == 0 ? 0f : MathF.Pow(2f, (i - 15) / 2f))];

    readonly byte[] _psg = new byte[16];
    readonly double[] _toneCount = new double[3];
    readonly bool[] _toneHigh = new bool[3];
    double _noiseCount;
    int _lfsr = 1;
    double _envelopeCount;
    int _envelopeStep;
    bool _envelopeUp, _envelopeHeld;
    int _envelopeLevel;

    readonly sbyte[,] _waves = new sbyte[4, 32];
    readonly byte[] _scc = new byte[16];
    readonly double[] _sccCount = new double[5];
    readonly int[] _sccPosition = new int[5];

    readonly int _oversample;
    readonly double _psgStep, _sccStep;
    readonly float[] _psgLeft = new float[3], _psgRight = new float[3], _sccLeft = new float[5], _sccRight = new float[5];
    readonly float _dcPole, _lowPass;
    float _dcInLeft, _dcInRight, _dcOutLeft, _dcOutRight, _lowLeft, _lowRight;

    public MsxSoundChips(AudioProfile profile, int sampleRate)
    {
        _oversample = profile.Oversample;
        _psgStep = PsgClock / ((double)sampleRate * _oversample);
        _sccStep = SccClock / ((double)sampleRate * _oversample);
        // PSG A, B, C from left to right; SCC 1-5 likewise.
        for (int c = 0; c < 3; c++) Pan(c - 1, profile.StereoWidth, out _psgLeft[c], out _psgRight[c]);
        for (int c = 0; c < 5; c++) Pan((c - 2) / 2f, profile.StereoWidth, out _sccLeft[c], out _sccRight[c]);
        _dcPole = (float)Math.Exp(-2 * Math.PI * 20 / sampleRate);
        _lowPass = profile.LowPassHz > 0 ? (float)(1 - Math.Exp(-2 * Math.PI * profile.LowPassHz / sampleRate)) : 1f;
    }

    static void Pan(float position, float width, out float left, out float right)
    {
        float pan = position * width;
        left = pan > 0 ? 1 - pan : 1;
        right = pan < 0 ? 1 + pan : 1;
    }

    public void Write(MsxChip chip, int register, int value)
    {
        if (chip == MsxChip.Psg)
        {
            _psg[register & 15] = (byte)value;
            if ((register & 15) == 13)
            {
                // Writing the shape restarts the envelope.
                _envelopeCount = 0;
                _envelopeStep = 0;
                _envelopeHeld = false;
                _envelopeUp = (value & 4) != 0;
                _envelopeLevel = _envelopeUp ? 0 : 15;
            }
            return;
        }
        if (register < 0x80)
            _waves[register >> 5, register & 31] = (sbyte)value;
        else if (register < 0xA0)
            _scc[register & 15] = (byte)value;
    }

    /// <summary>Adds <paramref name="frames"/> stereo frames, scaled by the gains, from frame <paramref name="offset"/>.</summary>
    public void Render(float[] buffer, int offset, int frames, float gainLeft, float gainRight)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            float left = 0, right = 0;
            for (int step = 0; step < _oversample; step++)
            {
                StepPsg();
                StepScc();
                for (int c = 0; c < 3; c++)
                {
                    float output = PsgOutput(c);
                    left += output * _psgLeft[c];
                    right += output * _psgRight[c];
                }
                for (int c = 0; c < 5; c++)
                {
                    float output = SccOutput(c);
                    left += output * _sccLeft[c];
                    right += output * _sccRight[c];
                }
            }
            left /= _oversample;
            right /= _oversample;

            float blockedLeft = left - _dcInLeft + _dcPole * _dcOutLeft;
            float blockedRight = right - _dcInRight + _dcPole * _dcOutRight;
            _dcInLeft = left; _dcInRight = right;
            _dcOutLeft = blockedLeft; _dcOutRight = blockedRight;
            _lowLeft += _lowPass * (blockedLeft - _lowLeft);
            _lowRight += _lowPass * (blockedRight - _lowRight);

            buffer[(offset + frame) * 2] += _lowLeft * gainLeft;
            buffer[(offset + frame) * 2 + 1] += _lowRight * gainRight;
        }
    }

    void StepPsg()
    {
        // A tone channel flips every 8 x period clocks: f = clock / (16 x period).
        for (int c = 0; c < 3; c++)
        {
            int period = Math.Max(1, _psg[c * 2] | (_psg[c * 2 + 1] & 15) << 8);
            double half = 8.0 * period;
            _toneCount[c] += _psgStep;
            if (_toneCount[c] >= half)
            {
                long flips = (long)(_toneCount[c] / half);
                _toneCount[c] -= flips * half;
                if ((flips & 1) != 0) _toneHigh[c] = !_toneHigh[c];
            }
        }

        double noisePeriod = 16.0 * Math.Max(1, _psg[6] & 31);
        for (_noiseCount += _psgStep; _noiseCount >= noisePeriod; _noiseCount -= noisePeriod)
            _lfsr = (_lfsr >> 1) | (((_lfsr ^ (_lfsr >> 3)) & 1) << 16);

        // One envelope step every 16 x period clocks, 16 steps a cycle.
        double envelopePeriod = 16.0 * Math.Max(1, _psg[11] | _psg[12] << 8);
        for (_envelopeCount += _psgStep; _envelopeCount >= envelopePeriod; _envelopeCount -= envelopePeriod)
            StepEnvelope();
    }

    void StepEnvelope()
    {
        if (_envelopeHeld) return;
        if (++_envelopeStep < 16)
        {
            _envelopeLevel = _envelopeUp ? _envelopeStep : 15 - _envelopeStep;
            return;
        }
        int shape = _psg[13];
        bool repeat = (shape & 8) != 0, alternate = (shape & 2) != 0, hold = (shape & 1) != 0;
        if (!repeat)
        {
            // Shapes 0-7 fall (or rise) once, then stay silent.
            _envelopeHeld = true;
            _envelopeLevel = 0;
        }
        else if (hold)
        {
            _envelopeHeld = true;
            _envelopeLevel = _envelopeUp != alternate ? 15 : 0;
        }
        else
        {
            _envelopeStep = 0;
            if (alternate) _envelopeUp = !_envelopeUp;
            _envelopeLevel = _envelopeUp ? 0 : 15;
        }
    }

    float PsgOutput(int channel)
    {
        int mixer = _psg[7];
        bool tone = _toneHigh[channel] || (mixer >> channel & 1) != 0;
        bool noise = (_lfsr & 1) != 0 || (mixer >> (channel + 3) & 1) != 0;
        if (!tone || !noise) return 0;
        int amplitude = _psg[8 + channel];
        return Levels[(amplitude & 0x10) != 0 ? _envelopeLevel : amplitude & 15] * PsgGain;
    }

    void StepScc()
    {
        // A channel moves one wave sample every (period + 1) clocks: f = clock / (32 x (period + 1)).
        for (int c = 0; c < 5; c++)
        {
            double length = (_scc[c * 2] | (_scc[c * 2 + 1] & 15) << 8) + 1;
            _sccCount[c] += _sccStep;
            if (_sccCount[c] >= length)
            {
                long steps = (long)(_sccCount[c] / length);
                _sccCount[c] -= steps * length;
                _sccPosition[c] = (int)((_sccPosition[c] + steps) & 31);
            }
        }
    }

    float SccOutput(int channel)
    {
        if ((_scc[15] >> channel & 1) == 0) return 0;
        return _waves[Math.Min(channel, 3), _sccPosition[channel]] / 128f * (_scc[10 + channel] & 15) / 15f * SccGain;
    }
}
