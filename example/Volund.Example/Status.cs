// Host example, service status jobs: the status Api, a test outage (with --volund-test-outages) and
// a throwing hook that disables only its own service, one line per result.
using System;
using System.Collections.Generic;
using Volund;
using Volund.Registry;

internal static class StatusJobs
{
    private static string Require(string service)
    {
        try { Api.Require(service); return "passes"; }
        catch (ServiceUnavailableException e) { return "throws (" + e.Message + ")"; }
    }

    internal static void Run(Action<string> send)
    {
        var changes = new List<string>();
        Action<ServiceStatus> seen = s => changes.Add(s.Service + " " + s.State);
        Api.StatusChanged += seen;
        Console.WriteLine($"status: growth {Api.GetState("growth")}, usable {Api.IsUsable("growth")}, Require {Require("growth")}");
        try
        {
            using (TestOutages.Inject(new Source("volund.example", "status"), "growth", "simulated"))
            {
                send("Update");
                Console.WriteLine($"outage: growth {Api.GetState("growth")}, Require {Require("growth")}");
            }
            send("Update");
            Console.WriteLine($"outage disposed: growth {Api.GetState("growth")}");
        }
        catch (InvalidOperationException e) { Console.WriteLine("outage: refused: " + e.Message); }

        ServiceGate.TryRun("growth", "an example hook", () => throw new InvalidOperationException("example fault"));
        send("Update");
        Console.WriteLine($"fault: growth {Api.GetState("growth")}, admin-list-guard {Api.GetState("admin-list-guard")}; StatusChanged: {string.Join(", ", changes)}");
        Api.StatusChanged -= seen;
    }
}
