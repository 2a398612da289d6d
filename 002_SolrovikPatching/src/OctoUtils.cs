/*
 * The binary delta between two versions of a file. The basis is cut into fixed blocks indexed by a
 * rolling checksum; the new file is scanned byte by byte, and each run that matches a basis block
 * becomes a copy, everything else literal data. Format: "SLD1", basis length, result length, then
 * records: 1 = copy (basis offset, length), 2 = data (length, bytes).
 */
namespace GameLauncherCore;

public static class OctoUtils
{
	/// <summary>
	/// Capped at 1 GiB because the whole basis is read into memory and indexed with int offsets.
	/// </summary>
	public const long MaximumSupportedBasisBytes = 1L << 30;
	internal static readonly byte[] Magic = "SLD1"u8.ToArray();
	internal const byte CopyRecord = 1, DataRecord = 2;
	/// <summary>
	/// Only block-aligned basis offsets are indexed, so a trailing partial block of the basis is
	/// never a copy source.
	/// </summary>
	private const int BlockSize = 2048;

	public static void CalculateDelta(string basisPath, string newPath, string deltaPath, CancellationToken cancellationToken = default)
	{
		var basis = File.ReadAllBytes(basisPath);
		if (basis.LongLength > MaximumSupportedBasisBytes) throw new InvalidDataException("The basis file is too large for a binary patch.");
		// Several blocks can share a checksum, so every candidate is compared byte for byte before
		// it is used.
		var blocks = new Dictionary<uint, List<int>>();
		for (var offset = 0; offset + BlockSize <= basis.Length; offset += BlockSize)
		{
			var key = Checksum(basis, offset);
			if (!blocks.TryGetValue(key, out var list)) blocks[key] = list = new List<int>();
			list.Add(offset);
		}
		using var input = new FileStream(newPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var writer = new BinaryWriter(new FileStream(deltaPath, FileMode.CreateNew, FileAccess.Write, FileShare.None));
		writer.Write(Magic);
		writer.Write(basis.LongLength);
		writer.Write(input.Length);
		var literal = new MemoryStream();
		// A pending copy run. It grows while matches continue contiguously in the basis, and it is
		// written out only when the run breaks.
		long copyOffset = -1, copyLength = 0;
		void FlushCopy()
		{
			if (copyLength == 0) return;
			writer.Write(CopyRecord); writer.Write(copyOffset); writer.Write(copyLength);
			copyLength = 0;
		}
		void FlushLiteral()
		{
			if (literal.Length == 0) return;
			// GetBuffer writes without copying, and SetLength(0) reuses the same stream for the
			// next run.
			writer.Write(DataRecord); writer.Write((int)literal.Length); writer.Write(literal.GetBuffer(), 0, (int)literal.Length);
			literal.SetLength(0);
		}
		var buffer = new byte[4 * 1024 * 1024];
		int filled = 0, position = 0;
		bool rolling = false;
		uint a = 0, b = 0;
		while (true)
		{
			// When less than one block remains, the unread tail is shifted to the front and the
			// buffer is refilled. Shifting leaves the rolling sums valid because the bytes
			// themselves do not change. The loop ends when even a refill cannot supply a full
			// block.
			if (filled - position < BlockSize)
			{
				cancellationToken.ThrowIfCancellationRequested();
				Buffer.BlockCopy(buffer, position, buffer, 0, filled - position);
				filled -= position; position = 0;
				int read;
				while (filled < buffer.Length && (read = input.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
				if (filled - position < BlockSize) break;
			}
			if (!rolling) { (a, b) = Parts(buffer, position); rolling = true; }
			var match = -1;
			if (blocks.TryGetValue(a | (b << 16), out var candidates))
				foreach (var candidate in candidates)
					if (buffer.AsSpan(position, BlockSize).SequenceEqual(basis.AsSpan(candidate, BlockSize))) { match = candidate; break; }
			if (match >= 0)
			{
				FlushLiteral();
				// Contiguous matches merge: blocks matched at basis offsets 4096 and then 6144
				// become one copy record (4096, 4096).
				if (copyLength > 0 && copyOffset + copyLength == match) copyLength += BlockSize;
				else { FlushCopy(); copyOffset = match; copyLength = BlockSize; }
				position += BlockSize;
				rolling = false;
				continue;
			}
			// A literal byte ends any copy run, so records alternate in file order.
			FlushCopy();
			var leaving = buffer[position];
			literal.WriteByte(leaving);
			// Literal runs are written at 1 MiB so the pending data stays bounded.
			if (literal.Length >= 1 << 20) FlushLiteral();
			position++;
			if (filled - position >= BlockSize)
			{
				// Slides the window one byte. a drops the leaving byte and adds the byte now at
				// position+BlockSize-1. b loses BlockSize·leaving and gains the new a, which gives
				// the same result as Parts on the shifted window. Masking to 16 bits keeps the
				// unsigned wraparound consistent.
				a = (a - leaving + buffer[position + BlockSize - 1]) & 0xFFFF;
				b = (b - (uint)BlockSize * leaving + a) & 0xFFFF;
			}
			else rolling = false;
		}
		FlushCopy();
		// Fewer than BlockSize bytes remain at the end, and they are always written as literal
		// data.
		literal.Write(buffer, position, filled - position);
		FlushLiteral();
	}

	public static void ApplyDelta(string basisPath, string outputPath, string deltaPath, CancellationToken cancellationToken = default)
	{
		using var basis = new FileStream(basisPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = new BinaryReader(new FileStream(deltaPath, FileMode.Open, FileAccess.Read, FileShare.Read));
		// The magic and the recorded basis length must both match before anything is written.
		if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt64() != basis.Length)
			throw new InvalidDataException("The binary patch does not belong to this file.");
		var expected = reader.ReadInt64();
		// CreateNew means an existing output file stops the patch instead of being overwritten.
		using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		var buffer = new byte[1024 * 1024];
		while (reader.BaseStream.Position < reader.BaseStream.Length)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var kind = reader.ReadByte();
			Stream source;
			long remaining;
			if (kind == CopyRecord)
			{
				var offset = reader.ReadInt64();
				remaining = reader.ReadInt64();
				// Each copy range must lie wholly inside the basis file.
				if (offset < 0 || remaining < 0 || offset + remaining > basis.Length) throw new InvalidDataException("The binary patch reads outside its basis.");
				basis.Position = offset;
				source = basis;
			}
			else if (kind == DataRecord) { remaining = reader.ReadInt32(); source = reader.BaseStream; }
			else throw new InvalidDataException("The binary patch is damaged.");
			while (remaining > 0)
			{
				var count = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
				// A short read from either stream means the patch or basis ended early.
				if (count == 0) throw new InvalidDataException("The binary patch is truncated.");
				output.Write(buffer, 0, count);
				remaining -= count;
			}
		}
		// The total written must equal the result length recorded in the header.
		if (output.Length != expected) throw new InvalidDataException("The binary patch produced a file of the wrong size.");
		output.Flush(true);
	}

	/// <summary>
	/// a is the sum of the bytes, and b weights them from BlockSize down to 1. Both are cut to 16
	/// bits, and CalculateDelta updates them incrementally.
	/// </summary>
	private static (uint, uint) Parts(byte[] data, int offset)
	{
		uint a = 0, b = 0;
		for (var i = 0; i < BlockSize; i++)
		{
			a += data[offset + i];
			b += (uint)(BlockSize - i) * data[offset + i];
		}
		return (a & 0xFFFF, b & 0xFFFF);
	}

	private static uint Checksum(byte[] data, int offset)
	{
		var (a, b) = Parts(data, offset);
		return a | (b << 16);
	}
}
