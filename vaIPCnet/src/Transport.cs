using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace vaIPCnet
{
	/// <summary>
	/// The wire: each message is one frame, a 4-byte little-endian length, a kind byte and the
	/// UTF-8 text. A request's text is "class\nmethod\n" and the message's DataContract JSON; a
	/// reply's text is "OK\n" and the reply's JSON (empty for no reply), or "ERROR\n" and the
	/// error.
	/// </summary>
	internal static class Transport
	{
		internal const byte Request = 0, Exit = 1, ProcessId = 2;

		internal const string Ok = "OK\n", Error = "ERROR\n";

		/// <summary>One named pipe per server instance (a local socket on Linux).</summary>
		internal static string PipeName(string instance) => "vaIPC." + instance;

		internal static void WriteFrame(Stream stream, byte kind, byte[] data)
		{
			var frame = new byte[5 + data.Length];
			BitConverter.TryWriteBytes(frame.AsSpan(0, 4), data.Length + 1);
			frame[4] = kind;
			data.CopyTo(frame, 5);
			stream.Write(frame, 0, frame.Length);
			stream.Flush();
		}

		/// <summary>Returns null when the other side closed the channel before a whole frame.</summary>
		internal static byte[] ReadFrame(Stream stream, out byte kind, CancellationToken token)
		{
			kind = 0;
			var header = new byte[4];
			if (!ReadAll(stream, header, token))
				return null;
			int length = BitConverter.ToInt32(header, 0);
			if (length < 1)
				throw new IOException("bad frame length " + length);
			var body = new byte[length];
			if (!ReadAll(stream, body, token))
				return null;
			kind = body[0];
			return body.AsSpan(1).ToArray();
		}

		static bool ReadAll(Stream stream, byte[] buffer, CancellationToken token)
		{
			for (int done = 0; done < buffer.Length;)
			{
				int n = stream.ReadAsync(buffer, done, buffer.Length - done, token).GetAwaiter().GetResult();
				if (n == 0)
					return false;
				done += n;
			}
			return true;
		}

		internal static string ToJson(object value)
		{
			using (var stream = new MemoryStream())
			{
				new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		internal static object FromJson(Type type, string json)
		{
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
				return new DataContractJsonSerializer(type).ReadObject(stream);
		}
	}
}
