/*
 * Starts the responder for instance "room-7" on port 4222, then uses a separate multicast client
 * as the querier. It asks for an unrelated service type and expects nothing about it back. It then
 * asks for the responder's own type and expects PTR, SRV, TXT and A records. Finally it stops the
 * responder and expects the same query to draw no answer. The client's event handler fills one
 * shared queue, which is cleared before each query so that each check sees only the replies to
 * that query. The fixed delays give multicast traffic time to arrive.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Makaretu.Dns;
using Welvitec.MdnsResponder.Lib;

namespace MdnsResponder.Tests;

/// <summary>
/// The responder multicasts on every interface it finds: these tests refuse to run anywhere but
/// in a network namespace that holds only lo (tests/run.sh makes one).
/// </summary>
public class MdnsResponderTests
{
    [Fact]
    public async Task Started_AnswersItsServiceType_NotOthers_AndStopsAnswering()
    {
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
            "mDNS tests run only in a network namespace that holds just lo (tests/run.sh)");
        var responder = new Welvitec.MdnsResponder.Lib.MdnsResponder(new MdnsResponderOptions
        {
            InstanceName = "room-7",
            Port = 4222,
            TxtRecords = new Dictionary<string, string> { ["serial"] = "SN-7" },
        });
        var answers = new ConcurrentQueue<Message>();
        using var client = new MulticastService();
        // The handler runs on the client's receive side while the test thread reads and clears the
        // queue, hence a concurrent queue.
        client.AnswerReceived += (_, e) => answers.Enqueue(e.Message);
        client.Start();

        await responder.StartAsync(CancellationToken.None);
        // Half a second lets the announcements sent on start arrive, so the clear below removes
        // them instead of leaving them to leak into the next check.
        await Task.Delay(500);
        answers.Clear();
        client.SendQuery("_other._tcp.local", type: DnsType.PTR);
        await Task.Delay(1000);
        // Only answers naming the other type count here, so stray traffic about the responder's
        // own type does not fail this check.
        Assert.DoesNotContain(answers, m => m.Answers.Any(r => r.Name.ToString().Contains("_other")));

        client.SendQuery("_welvitec-wpdiscovery._tcp.local", type: DnsType.PTR);
        // The re-announce sends twice, 1 s apart: both are in before the responder stops.
        await Task.Delay(1500);
        // SRV, TXT and A records may come in the additional section rather than as answers, so
        // both sections are pooled.
        var records = answers.SelectMany(m => m.Answers.Concat(m.AdditionalRecords)).ToList();
        // The same PTR can arrive more than once, for instance from both re-announce sends, so
        // Distinct collapses repeats and Single then demands exactly one instance name.
        var ptr = Assert.Single(records.OfType<PTRRecord>().Where(r => r.Name.ToString() == "_welvitec-wpdiscovery._tcp.local").Select(r => r.DomainName.ToString()).Distinct());
        Assert.Equal("room-7._welvitec-wpdiscovery._tcp.local", ptr);
        Assert.Contains(records.OfType<SRVRecord>(), r => r.Port == 4222);
        // The configured pair must appear in "key=value" form, next to a platform entry that the
        // options never set.
        Assert.Contains(records.OfType<TXTRecord>(), r => r.Strings.Contains("serial=SN-7") && r.Strings.Contains("platform=windows"));
        Assert.Contains(records, r => r is ARecord);

        await responder.StopAsync(CancellationToken.None);
        answers.Clear();
        client.SendQuery("_welvitec-wpdiscovery._tcp.local", type: DnsType.PTR);
        await Task.Delay(1000);
        // Any answer at all fails here, not just one about this type, so the stopped responder
        // must go fully silent.
        Assert.Empty(answers);
    }
}
