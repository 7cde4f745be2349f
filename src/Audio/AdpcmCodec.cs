using System;

namespace PeakCompanion.Audio;

/// <summary>
/// IMA-ADPCM（4 bit/样本）语音压缩，用于 Photon 广播伴侣语音。
/// 数据格式：4 字节头（int16 初始预测值、byte 初始步长索引、1 字节保留），
/// 之后每字节两个样本，低 4 位在前。样本数由发送方另行传递。
/// </summary>
public static class AdpcmCodec
{
    /// <summary>每个 Photon 语音分片的字节数（与 PhotonSync 的分片大小一致）。</summary>
    private const int ChunkBytes = 8192;
    private const int HeaderBytes = 4;

    private static readonly int[] IndexTable =
    {
        -1, -1, -1, -1, 2, 4, 6, 8,
        -1, -1, -1, -1, 2, 4, 6, 8,
    };

    private static readonly int[] StepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
        19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
        50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
        130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
        337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
        5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
        15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
    };

    /// <summary>
    /// 交错浮点样本 → 单声道 → 线性插值重采样到 dstRate → PCM16。
    /// maxChunks &gt; 0 时截断长度，保证编码后的 ADPCM 不超过 maxChunks 个分片。
    /// </summary>
    public static short[] DownmixAndResampleToPcm16(float[] samples, int channels, int sampleRate, int dstRate, int maxChunks)
    {
        if (samples == null || samples.Length == 0 || sampleRate <= 0 || dstRate <= 0)
            return null;
        if (channels < 1)
            channels = 1;

        float[] mono = Downmix(samples, channels);
        float[] resampled = ResampleLinear(mono, sampleRate, dstRate);

        int count = resampled.Length;
        if (maxChunks > 0)
        {
            long maxSamples = ((long)maxChunks * ChunkBytes - HeaderBytes) * 2;
            if (count > maxSamples)
                count = (int)maxSamples;
        }

        var pcm = new short[count];
        for (int i = 0; i < count; i++)
            pcm[i] = FloatToPcm16(resampled[i]);
        return pcm;
    }

    /// <summary>PCM16 单声道 → IMA-ADPCM 数据块（含 4 字节头）。</summary>
    public static byte[] EncodeImaAdpcm(short[] pcm)
    {
        if (pcm == null || pcm.Length == 0)
            return null;

        var output = new byte[HeaderBytes + (pcm.Length + 1) / 2];
        int predictor = pcm[0];
        int index = InitialStepIndex(pcm);
        output[0] = (byte)(predictor & 0xFF);
        output[1] = (byte)((predictor >> 8) & 0xFF);
        output[2] = (byte)index;
        output[3] = 0;

        for (int i = 0; i < pcm.Length; i++)
        {
            int step = StepTable[index];
            int diff = pcm[i] - predictor;
            int code = 0;
            if (diff < 0)
            {
                code = 8;
                diff = -diff;
            }

            // 逐位逼近差值，并按解码端完全相同的方式更新预测值，保证两端不漂移。
            int delta = step >> 3;
            if (diff >= step) { code |= 4; diff -= step; delta += step; }
            step >>= 1;
            if (diff >= step) { code |= 2; diff -= step; delta += step; }
            step >>= 1;
            if (diff >= step) { code |= 1; delta += step; }

            predictor += (code & 8) != 0 ? -delta : delta;
            predictor = Clamp(predictor, short.MinValue, short.MaxValue);
            index = Clamp(index + IndexTable[code], 0, StepTable.Length - 1);

            int byteIdx = HeaderBytes + (i >> 1);
            if ((i & 1) == 0)
                output[byteIdx] = (byte)code;
            else
                output[byteIdx] |= (byte)(code << 4);
        }

        return output;
    }

    /// <summary>
    /// 按开头 32 个样本的最大相邻差选初始步长，免得从最小步长慢慢爬坡、开头失真。
    /// 索引写进头部，解码端从同一索引起步。
    /// </summary>
    private static int InitialStepIndex(short[] pcm)
    {
        int maxDiff = 0;
        int n = Math.Min(pcm.Length, 32);
        for (int i = 1; i < n; i++)
            maxDiff = Math.Max(maxDiff, Math.Abs(pcm[i] - pcm[i - 1]));
        int index = 0;
        while (index < StepTable.Length - 1 && StepTable[index] < maxDiff / 2)
            index++;
        return index;
    }

    /// <summary>IMA-ADPCM 数据块 → 单声道浮点样本（-1..1）。sampleCount 超出数据时按实际可解码数量截断。</summary>
    public static float[] DecodeImaAdpcm(byte[] blob, int sampleCount)
    {
        if (blob == null || blob.Length <= HeaderBytes || sampleCount <= 0)
            return null;

        int available = (blob.Length - HeaderBytes) * 2;
        int count = Math.Min(sampleCount, available);
        var output = new float[count];

        int predictor = (short)(blob[0] | (blob[1] << 8));
        int index = Clamp(blob[2], 0, StepTable.Length - 1);

        for (int i = 0; i < count; i++)
        {
            byte b = blob[HeaderBytes + (i >> 1)];
            int code = (i & 1) == 0 ? b & 0x0F : b >> 4;

            int step = StepTable[index];
            int delta = step >> 3;
            if ((code & 4) != 0) delta += step;
            if ((code & 2) != 0) delta += step >> 1;
            if ((code & 1) != 0) delta += step >> 2;

            predictor += (code & 8) != 0 ? -delta : delta;
            predictor = Clamp(predictor, short.MinValue, short.MaxValue);
            index = Clamp(index + IndexTable[code], 0, StepTable.Length - 1);

            output[i] = predictor / 32768f;
        }

        return output;
    }

    /// <summary>交错多声道 → 单声道（各声道取平均）；单声道原样返回。</summary>
    public static float[] Downmix(float[] samples, int channels)
    {
        if (samples == null)
            return null;
        if (channels <= 1)
            return samples;
        int frames = samples.Length / channels;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0f;
            int baseIdx = f * channels;
            for (int c = 0; c < channels; c++)
                sum += samples[baseIdx + c];
            mono[f] = sum / channels;
        }
        return mono;
    }

    /// <summary>单声道线性插值重采样；采样率相同时原样返回。</summary>
    public static float[] ResampleLinear(float[] mono, int srcRate, int dstRate)
    {
        if (mono == null || srcRate <= 0 || dstRate <= 0 || srcRate == dstRate || mono.Length == 0)
            return mono;
        int outLen = (int)((long)mono.Length * dstRate / srcRate);
        var output = new float[outLen];
        double ratio = (double)srcRate / dstRate;
        for (int i = 0; i < outLen; i++)
        {
            double pos = i * ratio;
            int i0 = (int)pos;
            int i1 = Math.Min(i0 + 1, mono.Length - 1);
            float t = (float)(pos - i0);
            output[i] = mono[i0] + (mono[i1] - mono[i0]) * t;
        }
        return output;
    }

    public static short FloatToPcm16(float v)
    {
        if (float.IsNaN(v))
            return 0;
        int s = (int)Math.Round(v * 32767f);
        return (short)Clamp(s, short.MinValue, short.MaxValue);
    }

    private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
}
