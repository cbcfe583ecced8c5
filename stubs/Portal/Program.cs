// Stand-in for the account portal, as a console program: `Portal.exe --port N [--data FILE]`
// serves PortalStandIn on http://127.0.0.1:N/ until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace Portal;

static class Program
{
    static int Main(string[] args)
    {
        var port = 8765;
        var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json");
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port")
                port = int.Parse(args[++i]);
            else if (args[i] == "--data")
                data = args[++i];
        }

        using var portal = PortalStandIn.Start(port, data);
        portal.Log = line => Console.WriteLine("[portal] " + line);
        Console.WriteLine($"[portal] stand-in on {portal.Root} (data {data}); no payment is ever taken.");
        Console.WriteLine($"[portal]   pay the open checkout:   curl -d email=NEW@example.test -d password=PW {portal.Root}stub/checkout-paid");
        Console.WriteLine($"[portal]   finish Apple/Google:     curl -d provider=apple -d email=paid@example.test {portal.Root}stub/provider-signin");
        Console.WriteLine($"[portal]   confirm account delete:  curl -d email=paid@example.test {portal.Root}stub/delete-confirm");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
