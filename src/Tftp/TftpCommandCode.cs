namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// How a TftpCommand runs: Retransmit is the number of attempts.
    /// </summary>
    internal class TftpCommandCode
    {
        public int Retransmit { get; set; }
    }
}
