/*
 * Checks a FIX account by doing a real, brief logon and returning a flag plus a message. Every
 * read goes through a Framer until a Logon or Logout reply arrives; other message types are
 * ignored and reading continues. Every failure, including the six-second cutoff, becomes a false
 * result rather than an exception.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace MineTia.Core.Fix;

/// <summary>Connect-probe: TCP connect → Logon(A) → wait for Logon or Logout(5) → logout → done.
/// A real FIX logon, just short-lived. Tight 6s timeout for a fast fail.</summary>
public static class FixProbe
{
    public static async Task<(bool ok, string info)> TestAsync(FixAccount acc, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient { NoDelay = true };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on either the caller's token or the six-second limit; the
            // catch filter below tells the two apart.
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            await client.ConnectAsync(acc.Host, acc.Port, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();

            // Fields 98=0, 108=30 and 141=Y request no encryption, a 30-second heartbeat and a
            // sequence reset, which is why the logon goes out as seq 1 and the logout as seq 2.
            var logon = FixCodec.Encode(FixCodec.Logon, acc.EffectiveSenderCompId, acc.TargetCompId, 1,
                new[] { (98, "0"), (108, "30"), (141, "Y"), (553, acc.Username), (554, acc.Password) },
                senderSubId: acc.SenderSubId, targetSubId: acc.TargetSubId);
            await stream.WriteAsync(logon, cts.Token).ConfigureAwait(false);

            var framer = new FixCodec.Framer();
            var buf = new byte[8192];
            while (true)
            {
                int n = await stream.ReadAsync(buf, cts.Token).ConfigureAwait(false);
                if (n == 0) return (false, "server closed connection during logon");
                foreach (var m in framer.Push(buf.AsSpan(0, n)))
                {
                    if (m.MsgType == FixCodec.Logon)
                    {
                        // Graceful: send our Logout, then close.
                        var lo = FixCodec.Encode(FixCodec.Logout, acc.EffectiveSenderCompId, acc.TargetCompId, 2,
                            Array.Empty<(int, string)>());
                        // A failed Logout write is ignored, so a completed logon still reports
                        // success.
                        try { await stream.WriteAsync(lo, cts.Token).ConfigureAwait(false); } catch { }
                        return (true, $"Logon OK · {sw.ElapsedMilliseconds} ms · FIX.4.4 ✓");
                    }
                    if (m.MsgType == FixCodec.Logout)
                        return (false, "Logon rejected: " + (m.First(FixTags.Text) ?? "no reason given"));
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal timeout reaches this branch; a cancelled caller token fails the
            // filter, and the general catch reports it with its own message.
            return (false, "timeout — no logon response in 6s");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
