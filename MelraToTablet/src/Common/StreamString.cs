using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MelraTo.Common
{
	/// <summary>
	/// Reads and writes strings over the pipe stream, each one as a two-byte big-endian length
	/// followed by that many bytes of UTF-16 text.
	/// </summary>
	public class StreamString
	{
		private readonly Stream _ioStream;
		private readonly UnicodeEncoding _streamEncoding = new UnicodeEncoding();

		public StreamString(Stream ioStream)
		{
			_ioStream = ioStream;
		}

		/// <summary>
		/// Gives null at the end of the stream.
		/// </summary>
		public async Task<string> ReadStringAsync()
		{
			var lengthBytes = await ReadExactlyAsync(2);
			if (lengthBytes == null)
				return null;

			var buffer = await ReadExactlyAsync(lengthBytes[0] * 256 + lengthBytes[1]);
			return buffer == null ? null : _streamEncoding.GetString(buffer);
		}

		public async Task WriteStringAsync(string outString)
		{
			byte[] outBuffer = _streamEncoding.GetBytes(outString);
			var message = new byte[outBuffer.Length + 2];
			message[0] = (byte)(outBuffer.Length / 256);
			message[1] = (byte)(outBuffer.Length & 255);
			outBuffer.CopyTo(message, 2);
			await _ioStream.WriteAsync(message, 0, message.Length);
			await _ioStream.FlushAsync();
		}

		private async Task<byte[]> ReadExactlyAsync(int count)
		{
			var buffer = new byte[count];
			for (int read = 0; read < count; )
			{
				int n = await _ioStream.ReadAsync(buffer, read, count - read);
				if (n == 0)
					return null;
				read += n;
			}
			return buffer;
		}
	}
}
