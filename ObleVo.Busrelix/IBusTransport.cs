/*
 * A disposable bus link with a settable baud rate that trades one request for one reply.
 */
namespace ObleVo.Busrelix;

public interface IBusTransport : IDisposable
{
    int BaudRate { get; set; }
    Task<BusReply> ExchangeAsync(byte[] request, CancellationToken cancellation);
}
