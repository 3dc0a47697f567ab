using System;
using System.IO;
using System.Net.Security;

using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// When the input bandwidthLimit is reached by the output Stream,
    /// we need to have a slow down system to not let the buffer be oversized,
    /// that's what this class does after every packet sent
    /// </summary>
    public class ThrottledSslStream : SslStream
    {
         private int _packetSecond = 10;

        private readonly IServerConfiguration _configuration;

        /// <summary>
        /// Throttling bandwidth of the stream in o/s
        /// </summary>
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
                // Clamps instead of throwing: 0 becomes 2 and 100 becomes 30. This also keeps the
                // divisor in MaxPartSize non-zero.
                var local = value;
                if (local < 2)
                    local = 2;
                if (local > 30)
                    local = 30;
                _packetSecond = local;
            }
        }
        
        public ThrottledSslStream(Stream innerStream, IServerConfiguration config)
            : base(innerStream)
        {
            _configuration = config;
        }

        /// <summary>
        /// This overload passes true for leaveInnerStreamOpen, so disposing this stream leaves the
        /// inner stream open.
        /// </summary>
        public ThrottledSslStream(Stream innerStream, IServerConfiguration config, RemoteCertificateValidationCallback userCertificateValidationCallback)
            : base(innerStream, true, userCertificateValidationCallback)
        {
            _configuration = config;
        }

        /// <summary>
        /// Write report the packet size that should be send, in throttled mode
        /// the write size is equal to _packetSecond * bandwidth
        /// (Sustainable speed is around 60/80ko/s depending on the computer 
        /// regardless of bandwidth).
        /// </summary>
        /// <returns>An integer representing the maximum packetSize</returns>
        public int MaxPartSize()
        {
            // Example: Bandwith 100000 o/s at 10 packets per second gives 10000-byte chunks. A
            // zero or negative Bandwith means unthrottled, with chunks up to 16 MiB.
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
                // The chunk size is fixed once per Write. Cancellation is checked before each
                // chunk, so a stop request ends the write after at most one more chunk. Progress
                // is added only after a chunk has been written.
                int chunk = Math.Min(bufferSize, count - sent);
                base.Write(buffer, offset + sent, chunk);
                sent += chunk;

                _configuration.Progress += chunk;

                if (Bandwith > 0)
                {
                    // Pauses in proportion to the bytes just sent. Example: 10000 bytes at 100000
                    // o/s waits 1000*10000/100000 = 100 ms. Each chunk takes its own share of a
                    // second, so the average rate tends toward Bandwith.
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
