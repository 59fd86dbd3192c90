/*
 * Lets tests inject simulated outages into catalogued services. Each call is refused unless Start
 * saw the exact command-line flag, the process is not headless, the caller is on the thread that
 * called Start, and no Volund callback is running. Inject validates its inputs, records the outage
 * through ServiceStates and returns a handle. Disposing that handle restores the service and fires
 * Ended.
 */
namespace Volund;

using System;
using System.Linq;
using System.Threading;
using Volund.Registry;

/// <summary>
///   Simulated service outages for tests, enabled by a command-line
///   argument and refused on headless processes.
/// </summary>
public static class TestOutages
{
    public const string Argument = "--volund-test-outages";

    private static bool s_enabled;
    private static bool s_headless;
    /// <summary>
    /// This stays minus one until Start runs, and no managed thread id matches it, so Check refuses
    /// every thread before then.
    /// </summary>
    private static int s_thread = -1;

    internal static Action Ended;

    public static bool Enabled => s_enabled && !s_headless;

    internal static void Start(string[] arguments, bool headless)
    {
        // Only the exact, case-sensitive argument enables outages; a null argument array leaves
        // them disabled.
        s_enabled = arguments != null && arguments.Contains(Argument, StringComparer.Ordinal);
        s_headless = headless;
        s_thread = Thread.CurrentThread.ManagedThreadId;
    }

    private static void Check()
    {
        if (!s_enabled)
        {
            throw new InvalidOperationException(
                "Test outages need the command-line argument --volund-test-outages.");
        }

        if (s_headless)
        {
            throw new InvalidOperationException(
                "Test outages are refused on a dedicated server or headless process.");
        }

        if (Thread.CurrentThread.ManagedThreadId != s_thread)
        {
            throw new InvalidOperationException("Test outages are game-thread only.");
        }

        if (Volund.Control.Callbacks.Guard.InCallback)
        {
            throw new InvalidOperationException(
                "Test outages are refused inside a Volund callback.");
        }
    }

    public static IDisposable Inject(Source owner, string service, string reason)
    {
        Check();
        if (!owner.IsValid)
        {
            throw new ArgumentException("A test outage needs a valid source.", nameof(owner));
        }

        if (!ServiceCatalog.All.Any(s => s.Id == service))
        {
            throw new ArgumentException($"'{service}' is not a Volund service.", nameof(service));
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("Give the outage a reason.", nameof(reason));
        }

        // The plugin GUID is appended to the reason so the recorded outage names the source that
        // injected it.
        var text = reason + ", by " + owner.PluginGuid;
        return new Outage(service, ServiceStates.Inject(service, text));
    }

    public static void Deliver()
    {
        Check();
        ServiceStates.Deliver();
    }

    private sealed class Outage : IDisposable
    {
        private readonly string service;
        private readonly DependencyFailure outage;
        private bool done;

        internal Outage(string service, DependencyFailure outage)
        {
            this.service = service;
            this.outage = outage;
        }

        public void Dispose()
        {
            if (this.done)
            {
                return;
            }

            // Check runs before done is set, so a disposal refused by Check leaves the outage
            // injected and a later disposal from the game thread can still restore it; repeat
            // disposals after that do nothing.
            Check();
            this.done = true;
            ServiceStates.RestoreInjected(this.service, this.outage);
            Ended?.Invoke();
        }
    }
}
