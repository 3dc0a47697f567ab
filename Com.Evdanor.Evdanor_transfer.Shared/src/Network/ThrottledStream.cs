using System;
using System.Net.Sockets;

using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// Plain-socket counterpart of ThrottledSslStream. It splits each write into chunks paced by
    /// the configuration's Bandwith and counts them into Progress.
    /// </summary>
    public class ThrottledStream : NetworkStream
    {
        private int _packetSecond = 10;

        private readonly IServerConfiguration _configuration;
        
        public int Bandwith => _configuration.Bandwith;

        /// <summary>
        /// PacketPerSecond is required to limit the packet Size of
        /// followings writes, the lower this number is, the larger the
        /// packets are... But the more accrated the bandwith will be !
        /// Acceptable values are between 2 and 30 !
        /// The bandwith is then Bandwith = _packetSecond * sizeof(Packets) o/s
        /// </summary>
        public int PacketPerSecond
        {
            get => _packetSecond;
            set
            {
                // The value is held to 2..30, which keeps the division in MaxPartSize defined.
                var local = value;
                if (local < 2)
                    local = 2;
                if (local > 30)
                    local = 30;
                _packetSecond = local;
            }
        }

        public ThrottledStream(Socket socket, IServerConfiguration config) : base(socket)
        {
            _configuration = config;
        }

        /// <summary>
        /// Write report the packet size that should be send, in throttled mode
        /// the write size is equal to _packetSecond * bandwidth
        /// (Sustainable speed is around 60/80ko/s depending on the computer regardless of bandwidth).
        /// </summary>
        /// <returns>An integer representing the maximum packetSize</returns>
        public int MaxPartSize()
        {
            // Bandwith is read live from the configuration, so a change applies from the next
            // Write on.
            int writePartSize;
            if (Bandwith > 0)
                writePartSize =  Bandwith / PacketPerSecond;
            else
                writePartSize = 16*1024*1024; // 16 Mo
            return writePartSize;
        }
        /// <summary>
        /// Version of the Write Stream that Wait after reaching the bandwith limit
        /// on the uploaded size.
        /// Once the upload is finished, the average speed will be 
        /// approximatively equal to bandWidthLimit.
        /// </summary>
        /// <inheritdoc />
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int sent = 0;
            int bufferSize = MaxPartSize();
            LoggerManager.Log.Trace("Uploading " + count + " byte under a " + Bandwith + " o/s upload !");
            while (sent < count)
            {
                LoggerManager.Log.Write(LoggerLevel.MegaTrace, "Bandwith : " + Bandwith + " state :  " + (sent / 1024) + " / " + (count / 1024) + "ko");
                if (_configuration.Task.ShouldClose())
                    throw new Exception("Uploading stopped due to the programm's end !");
                // The last chunk takes whatever remains. Example: 25000 bytes in 10000-byte chunks
                // is written as 10000, 10000, 5000.
                int chunk = Math.Min(bufferSize, count - sent);
                base.Write(buffer, offset + sent, chunk);
                sent += chunk;
                
                _configuration.Progress += chunk;
                
                if (Bandwith > 0)
                {
                    // Waits chunk/Bandwith seconds per chunk: 5000 bytes at 50000 o/s waits 100 ms.
                    // When unthrottled, only a 1 ms pause separates chunks.
                    _configuration.Task.Wait((int)(1000L * chunk / Bandwith));
                }
                else
                {
                    _configuration.Task.Wait(1);
                }
            }
        }
    }
}
