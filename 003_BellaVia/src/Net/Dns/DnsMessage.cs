/*
 * Turns DNS messages into objects and back. Parse reads the header, the questions and then the
 * answer, authority and additional sections in wire order, all moving one shared offset through
 * the byte array. readName follows compression pointers. readRecordData rewrites any names inside
 * known record data in full, so a parsed record no longer depends on the message it came from.
 * Encode writes everything through a single MessageWriter, which compresses question and owner
 * names against names written earlier in the same message. A parse-then-encode round trip
 * therefore keeps every name and value, though its byte layout can differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaVia.Net.Dns
{
    /// <summary>
    /// A DNS message in the wire format of RFC 1035: the header, the questions and the answer,
    /// authority and additional sections. Compressed names are read; names are compressed again
    /// when written, except inside record data, where they are always written out in full.
    /// </summary>
    public class DnsMessage : DnsMessageBase
    {
        /// <summary>
        /// The header is six 16-bit fields: ID, flags and the four section counts.
        /// </summary>
        private const int HeaderLength = 12;
        /// <summary>
        /// 255 is the longest name in wire octets. 63 is the longest label, since the top two bits
        /// of a length byte mark a pointer.
        /// </summary>
        private const int MaxNameLength = 255;
        private const int MaxLabelLength = 63;

        /// <summary>
        /// Empty lists let a new message encode with all four counts at zero.
        /// </summary>
        public DnsMessage()
        {
            this.Questions = new List<DnsQuestion>();
            this.AnswerRecords = new List<DnsRecord>();
            this.AuthorityRecords = new List<DnsRecord>();
            this.AdditionalRecords = new List<DnsRecord>();
        }

        public List<DnsQuestion> Questions { get; private set; }

        public List<DnsRecord> AnswerRecords { get; private set; }

        public List<DnsRecord> AuthorityRecords { get; private set; }

        public List<DnsRecord> AdditionalRecords { get; private set; }

        /// <summary>
        /// Reads a message from the first length bytes of a receive buffer.
        /// </summary>
        public static DnsMessage Parse(byte[] buffer, int length)
        {
            // The copy makes data.Length the message length, so every bounds check stops at the
            // received bytes and never reads stale bytes of a larger receive buffer.
            byte[] data = new byte[length];
            Array.Copy(buffer, data, length);
            return Parse(data);
        }

        /// <summary>
        /// Reads a message; throws FormatException when the data is not a whole message.
        /// </summary>
        public static DnsMessage Parse(byte[] data)
        {
            if (data == null || data.Length < HeaderLength)
            {
                throw new FormatException("Message is shorter than its header.");
            }

            DnsMessage message = new DnsMessage();
            message.TransactionID = readUShort(data, 0);
            message.SetFlags(readUShort(data, 2));
            // The counts come straight from the header and are not trusted: every read is bounds
            // checked, so a count larger than the data ends in FormatException.
            int questionCount = readUShort(data, 4);
            int answerCount = readUShort(data, 6);
            int authorityCount = readUShort(data, 8);
            int additionalCount = readUShort(data, 10);

            int offset = HeaderLength;
            for (int i = 0; i < questionCount; i++)
            {
                string name = readName(data, ref offset);
                // Type and class are the 4 bytes right after the name; readUShort at offset + 2
                // checks that both fit.
                RecordType recordType = (RecordType)readUShort(data, offset);
                RecordClass recordClass = (RecordClass)readUShort(data, offset + 2);
                offset += 4;
                message.Questions.Add(new DnsQuestion(name, recordType, recordClass));
            }

            // The sections are read in wire order, so the order of these calls matters.
            readRecords(data, ref offset, answerCount, message.AnswerRecords);
            readRecords(data, ref offset, authorityCount, message.AuthorityRecords);
            readRecords(data, ref offset, additionalCount, message.AdditionalRecords);

            return message;
        }

        public override byte[] Encode()
        {
            MessageWriter writer = new MessageWriter();
            writer.WriteUShort(TransactionID);
            writer.WriteUShort(GetFlags());
            // checked throws OverflowException instead of writing a count that wrapped past 65535.
            writer.WriteUShort(checked((ushort)Questions.Count));
            writer.WriteUShort(checked((ushort)AnswerRecords.Count));
            writer.WriteUShort(checked((ushort)AuthorityRecords.Count));
            writer.WriteUShort(checked((ushort)AdditionalRecords.Count));

            foreach (DnsQuestion question in Questions)
            {
                // Questions are compressed as well, so a later record with the same name becomes a
                // 2-byte pointer. For example, a question name at offset 12 turns a matching
                // answer name into C0 0C.
                writer.WriteName(question.Name, true);
                writer.WriteUShort((ushort)question.RecordType);
                writer.WriteUShort((ushort)question.RecordClass);
            }

            foreach (DnsRecord record in AnswerRecords.Concat(AuthorityRecords).Concat(AdditionalRecords))
            {
                writer.WriteName(record.Name, true);
                writer.WriteUShort((ushort)record.RecordType);
                writer.WriteUShort((ushort)record.RecordClass);
                // The shift and the casts keep all 32 bits, so a negative value such as -1 goes
                // out as FF FF FF FF, just as it was read.
                writer.WriteUShort((ushort)(record.TimeToLive >> 16));
                writer.WriteUShort((ushort)record.TimeToLive);
                writer.WriteUShort(checked((ushort)record.Data.Length));
                writer.WriteBytes(record.Data);
            }

            return writer.ToArray();
        }

        private static void readRecords(byte[] data, ref int offset, int count, List<DnsRecord> records)
        {
            for (int i = 0; i < count; i++)
            {
                string name = readName(data, ref offset);
                RecordType recordType = (RecordType)readUShort(data, offset);
                RecordClass recordClass = (RecordClass)readUShort(data, offset + 2);
                // The high half shifts into the sign bit, so 0x80000000 reads as a negative int.
                int timeToLive = (readUShort(data, offset + 4) << 16) | readUShort(data, offset + 6);
                int dataLength = readUShort(data, offset + 8);
                // Type, class, the 4-byte TTL and the 2-byte data length make 10 fixed bytes. The
                // read at offset + 8 has already checked that they fit.
                offset += 10;
                if (offset + dataLength > data.Length)
                {
                    throw new FormatException("Record data runs past the end of the message.");
                }
                records.Add(new DnsRecord(name, recordType, recordClass, timeToLive, readRecordData(data, recordType, offset, dataLength)));
                offset += dataLength;
            }
        }

        /// <summary>
        /// Copies the record data, writing each name in it out in full. The layouts are those of
        /// RFC 1035 (NS, CNAME, PTR, MX, SOA) and RFC 2782 (SRV): fixed bytes before the names,
        /// the names, then fixed bytes after them.
        /// </summary>
        private static byte[] readRecordData(byte[] data, RecordType recordType, int start, int length)
        {
            // MX starts with a 2-byte preference. SRV starts with priority, weight and port, 6
            // bytes in all. SOA has two names followed by five 32-bit fields, 20 bytes, the last
            // of which is the minimum.
            int fixedBefore = 0, names = 0, fixedAfter = 0;
            switch (recordType)
            {
                case RecordType.Ns:
                case RecordType.CName:
                case RecordType.Ptr:
                    names = 1;
                    break;
                case RecordType.Mx:
                    fixedBefore = 2;
                    names = 1;
                    break;
                case RecordType.Srv:
                    fixedBefore = 6;
                    names = 1;
                    break;
                case RecordType.Soa:
                    names = 2;
                    fixedAfter = 20;
                    break;
            }

            // Data without names, including any type not listed, is copied as it stands into its
            // own array.
            if (names == 0)
            {
                byte[] copy = new byte[length];
                Array.Copy(data, start, copy, 0, length);
                return copy;
            }

            int end = start + length;
            if (fixedBefore > length)
            {
                throw new FormatException("Record data is too short for its type.");
            }
            MessageWriter writer = new MessageWriter();
            writer.WriteBytes(data.Skip(start).Take(fixedBefore).ToArray());
            int offset = start + fixedBefore;
            for (int i = 0; i < names; i++)
            {
                // Names are read from the whole message, so a pointer to an earlier name still
                // resolves. They are written without compression because this writer's offsets
                // would count from the start of the record data, not the message.
                writer.WriteName(readName(data, ref offset), false);
            }
            // The names must end exactly where the fixed tail begins. This also catches a name
            // that ran past the record into the next one.
            if (offset + fixedAfter != end)
            {
                throw new FormatException("Record data does not match its type.");
            }
            writer.WriteBytes(data.Skip(offset).Take(fixedAfter).ToArray());
            return writer.ToArray();
        }

        /// <summary>
        /// Reads a name at offset and moves offset past it. A compression pointer must point to
        /// an earlier place in the message, so a name cannot loop.
        /// </summary>
        private static string readName(byte[] data, ref int offset)
        {
            List<string> labels = new List<string>();
            // position walks the name and may jump. offset moves only once: past the first
            // pointer, or past the closing zero byte.
            int position = offset;
            // Starting at 1 counts the closing zero byte.
            int nameLength = 1;
            bool jumped = false;

            while (true)
            {
                if (position >= data.Length)
                {
                    throw new FormatException("Name runs past the end of the message.");
                }
                int labelLength = data[position];
                if ((labelLength & 0xC0) == 0xC0)
                {
                    if (position + 1 >= data.Length)
                    {
                        throw new FormatException("Compression pointer runs past the end of the message.");
                    }
                    // A pointer has 14 bits of offset: C0 0C points to byte 12.
                    int pointer = ((labelLength & 0x3F) << 8) | data[position + 1];
                    // Every jump must go strictly backward from the current position, so the walk
                    // always ends.
                    if (pointer >= position)
                    {
                        throw new FormatException("Compression pointer does not point backwards.");
                    }
                    if (!jumped)
                    {
                        offset = position + 2;
                        jumped = true;
                    }
                    position = pointer;
                    continue;
                }
                // The label types 01 and 10 are rejected.
                if ((labelLength & 0xC0) != 0)
                {
                    throw new FormatException("Unknown label type.");
                }

                position++;
                if (labelLength == 0)
                {
                    break;
                }
                nameLength += labelLength + 1;
                // The same check stops a label that would read past the end of the data.
                if (nameLength > MaxNameLength || position + labelLength > data.Length)
                {
                    throw new FormatException("Name is too long.");
                }
                char[] label = new char[labelLength];
                for (int i = 0; i < labelLength; i++)
                {
                    // Each byte becomes one char, which mirrors how MessageWriter writes each char
                    // back as one byte.
                    label[i] = (char)data[position + i];
                }
                labels.Add(new string(label));
                position += labelLength;
            }

            if (!jumped)
            {
                offset = position;
            }
            return string.Join(".", labels);
        }

        private static ushort readUShort(byte[] data, int offset)
        {
            if (offset + 2 > data.Length)
            {
                throw new FormatException("Field runs past the end of the message.");
            }
            // Fields are big-endian.
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>
        /// Builds wire data. Names written with compression point to the same name ending written
        /// before, compared without regard to case.
        /// </summary>
        private class MessageWriter
        {
            private List<byte> buffer = new List<byte>();
            /// <summary>
            /// Maps each name ending already written to its offset in buffer, compared without
            /// regard to case.
            /// </summary>
            private Dictionary<string, int> nameOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public void WriteUShort(ushort value)
            {
                buffer.Add((byte)(value >> 8));
                buffer.Add((byte)value);
            }

            public void WriteBytes(byte[] value)
            {
                buffer.AddRange(value);
            }

            public void WriteName(string name, bool compress)
            {
                // A trailing dot is dropped. An empty name or "." becomes the root, a single zero
                // byte.
                string trimmed = name.TrimEnd('.');
                string[] labels = trimmed.Length == 0 ? new string[0] : trimmed.Split('.');
                for (int i = 0; i < labels.Length; i++)
                {
                    // Endings are tried from the whole name down to the last label. The first
                    // match writes a pointer and ends the name, with no zero byte, since the name
                    // it points to already ends in one.
                    string ending = string.Join(".", labels, i, labels.Length - i);
                    int pointer;
                    if (compress && nameOffsets.TryGetValue(ending, out pointer))
                    {
                        WriteUShort((ushort)(0xC000 | pointer));
                        return;
                    }
                    // Only offsets below 0x4000 are recorded, because a pointer holds 14 bits.
                    if (compress && buffer.Count < 0x4000)
                    {
                        nameOffsets[ending] = buffer.Count;
                    }
                    // An empty label, as in "a..b", or one longer than 63 bytes cannot be written.
                    if (labels[i].Length == 0 || labels[i].Length > MaxLabelLength)
                    {
                        throw new ArgumentException("Name has an empty or too long label.");
                    }
                    buffer.Add((byte)labels[i].Length);
                    foreach (char c in labels[i])
                    {
                        buffer.Add((byte)c);
                    }
                }
                buffer.Add(0);
            }

            public byte[] ToArray()
            {
                return buffer.ToArray();
            }
        }
    }
}
