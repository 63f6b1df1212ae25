/*
 * Frames strings on a stream so the reader knows where each message ends. WriteString sends the
 * byte count, then the text, then flushes. ReadString reads the count and then exactly that many
 * bytes.
 */
using System;
using System.IO;
using System.Text;

namespace AppV_SelfServe
{
    /// <summary>
    /// Messages on the "PullApps" pipe: a 4-byte length, then the UTF-16 text.
    /// </summary>
    public class AVSS_Messaging
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding = new UnicodeEncoding();

        public AVSS_Messaging(Stream ioStream)
        {
            this.ioStream = ioStream;
        }

        public string ReadString()
        {
            // The prefix counts bytes, not characters: "Hi" is 4 bytes of UTF-16. A zero prefix
            // yields an empty string.
            int length = BitConverter.ToInt32(ReadBytes(4), 0);
            return streamEncoding.GetString(ReadBytes(length));
        }

        public void WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            ioStream.Write(BitConverter.GetBytes(outBuffer.Length), 0, 4);
            ioStream.Write(outBuffer, 0, outBuffer.Length);
            ioStream.Flush();
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked for, so the loop runs until count bytes
                // have arrived. A return of 0 means the other end has closed.
                int read = ioStream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("The pipe closed in the middle of a message.");
                }
                offset += read;
            }
            return buffer;
        }
    }
}
