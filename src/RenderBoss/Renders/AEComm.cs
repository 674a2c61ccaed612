using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace RenderBoss
{
    /// <summary>
    /// One message that After Effects' side of a render thread writes to its ae&lt;N&gt;.out file: one JSON
    /// object a line. timestamp is Unix milliseconds; frameNumber counts the frames done in the current
    /// render queue item (outputIndex) and elapsed is the last frame's time in milliseconds. info is an
    /// After Effects console line, and log a line of the render script, "=&gt; ..." being a command.
    /// </summary>
    public class AECommPacket
    {
        public int threadNumber;
        public long timestamp;
        public long frameNumber = -1;
        public long elapsed;
        public long memoryInUse;
        public int outputIndex;
        public string outputFile;
        public bool renderingVideo;
        public string info;
        public string log;
    }

    /// <summary>
    /// Reads the packets that one ae&lt;N&gt;.out file gained since the last read. A line still being
    /// written is left for the next read.
    /// </summary>
    public class AEComm
    {
        readonly string path;
        long position;

        public AEComm(string path)
        {
            this.path = path;
        }

        public AECommPacket[] readPending()
        {
            if (!File.Exists(path)) return new AECommPacket[0];
            var packets = new List<AECommPacket>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A shorter file is a new one (the threads' files are cleared before each render).
                if (stream.Length < position) position = 0;
                stream.Seek(position, SeekOrigin.Begin);
                byte[] bytes = new byte[stream.Length - position];
                int read = stream.Read(bytes, 0, bytes.Length);
                int end = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (read == 0 || end < 0) return packets.ToArray();
                position += end + 1;
                foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    try
                    {
                        packets.Add(JsonConvert.DeserializeObject<AECommPacket>(line));
                    }
                    catch (JsonException e)
                    {
                        Logger.Add(e, "Reading AE packet from " + path + ": " + line, false, false);
                    }
                }
            }
            return packets.ToArray();
        }
    }
}
