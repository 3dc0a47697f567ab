using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Where tests/peers/setup.sh starts the peers.
    /// </summary>
    public static class Peers
    {
        public const string State = "/tmp/evdanor-peers";
        public static readonly string Received = Path.Combine(State, "standin", "received");
        public const int StandInHttp = 18080;
        public const int StandInHttps = 18443;
        public const int StandInMutualTls = 18444;
    }
}
