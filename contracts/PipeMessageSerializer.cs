using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SELROVEL.GenPlan.GeoMapping.Worker.Contracts
{
    /// <summary>
    /// Each message on the pipe is one frame: a 4-byte little-endian length, then that many bytes
    /// of UTF-8 JSON. Payloads and results travel inside the messages as JSON strings.
    /// </summary>
    public static class PipeMessageSerializer
    {
        private const int MaxMessageBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Throws EndOfStreamException when the stream ends before a frame starts, and
        /// InvalidDataException for a frame cut short or a length out of range.
        /// </summary>
        public static T Read<T>(Stream stream) where T : class
        {
            byte[] header = new byte[4];
            int headerBytes = ReadFully(stream, header);
            if (headerBytes == 0)
                throw new EndOfStreamException("Канал закрыт до начала сообщения.");
            if (headerBytes < header.Length)
                throw new InvalidDataException("Заголовок сообщения обрезан.");
            int length = BitConverter.ToInt32(header, 0);
            if (length <= 0 || length > MaxMessageBytes)
                throw new InvalidDataException("Недопустимая длина сообщения: " + length + ".");
            byte[] body = new byte[length];
            if (ReadFully(stream, body) < length)
                throw new InvalidDataException("Сообщение обрезано.");
            return FromJson<T>(body);
        }

        public static void Write<T>(Stream stream, T message)
        {
            byte[] body = ToJson(message);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// A blank payload, or one that reads as null, is refused with InvalidDataException.
        /// </summary>
        public static T DeserializePayload<T>(string payload) where T : class
        {
            if (string.IsNullOrWhiteSpace(payload))
                throw new InvalidDataException("Параметры операции пусты.");
            return FromJson<T>(Encoding.UTF8.GetBytes(payload)) ??
                   throw new InvalidDataException("Параметры операции равны null.");
        }

        public static string SerializePayload<T>(T payload)
        {
            return Encoding.UTF8.GetString(ToJson(payload));
        }

        private static T FromJson<T>(byte[] json) where T : class
        {
            using (var buffer = new MemoryStream(json))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(buffer);
        }

        private static byte[] ToJson<T>(T value)
        {
            using (var buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(buffer, value);
                return buffer.ToArray();
            }
        }

        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }
    }
}
