// Stand-in for the CircularBuffer library's voice stream: a ring buffer of 16-bit samples read back as floats.
using System;

namespace CircularBuffer
{
	public class VoiceAudioStream
	{
		readonly short[] buffer;
		int start, count;

		public VoiceAudioStream(int capacity)
		{
			buffer = new short[capacity];
		}

		/// <summary>Adds little-endian 16-bit samples; when full, the oldest samples are overwritten.</summary>
		public void WriteBytes(byte[] data, int offset, int length)
		{
			for (int i = offset; i + 1 < offset + length; i += 2)
			{
				buffer[(start + count) % buffer.Length] = (short)(data[i] | (data[i + 1] << 8));
				if (count < buffer.Length)
					count++;
				else
					start = (start + 1) % buffer.Length;
			}
		}

		/// <summary>Takes up to length samples as floats in -1..1 and returns how many were read.</summary>
		public int Read(float[] data, int offset, int length)
		{
			int n = Math.Min(length, count);
			for (int i = 0; i < n; i++)
			{
				data[offset + i] = buffer[start] / 32768f;
				start = (start + 1) % buffer.Length;
			}
			count -= n;
			return n;
		}
	}
}
