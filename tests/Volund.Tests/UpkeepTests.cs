/*
 * Drives a fresh plug-in's Update by hand and reads its report file back as JSON. In the fault
 * test a throwing hook makes Api.Require on growth throw at once, yet the file still says
 * available until the next Update writes it. By then StatusChanged has reported growth disabled.
 * In the animator test the local player has only a forward_speed parameter, so one Update disables
 * player-pose and degrades motion.
 */
using System;
using System.Text.Json;
using UnityEngine;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>After the start: the report kept up to date, and the in-game probe of the local player's animator.</summary>
[Collection("plug-in")]
public class UpkeepTests
{
    /// <summary>
    /// Finds the service's entry in the services array by id and returns its state, or null if no
    /// entry has that id.
    /// </summary>
    private static string ReportedState(string service)
    {
        foreach (JsonElement s in JsonDocument.Parse(PluginHost.Report()).RootElement.GetProperty("services").EnumerateArray())
            if (s.GetProperty("id").GetString() == service) return s.GetProperty("state").GetString()!;
        return null!;
    }

    [Fact]
    public void AFaultIsWrittenToTheReportOnTheNextUpdate()
    {
        var plugin = PluginHost.Start();
        PluginHost.Send(plugin, "Update");
        var changed = new System.Collections.Generic.List<ServiceStatus>();
        Action<ServiceStatus> seen = changed.Add;
        Api.StatusChanged += seen;
        Assert.False(ServiceGate.TryRun("growth", "a throwing hook", () => throw new InvalidOperationException("hook")));
        Assert.Equal("available", ReportedState("growth"));
        Assert.Throws<ServiceUnavailableException>(() => Api.Require("growth"));

        PluginHost.Send(plugin, "Update");
        Api.StatusChanged -= seen;
        PluginHost.Send(plugin, "OnDestroy");
        Assert.Contains(changed, s => s.Service == "growth" && s.State == ServiceState.Disabled);
        Assert.Equal("disabled", ReportedState("growth"));
        Assert.Equal("available", ReportedState("admin-list-guard"));
    }

    [Fact]
    public void TheAnimatorProbeDisablesAServiceWhoseParameterTheLocalPlayerLacks()
    {
        var plugin = PluginHost.Start();
        var body = new GameObject("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(Animator), typeof(ZNetView), typeof(Player));
        body.GetComponent<Animator>().AddParameter("forward_speed", AnimatorControllerParameterType.Float);
        body.GetComponent<Player>().SetLocalPlayer();

        PluginHost.Send(plugin, "Update");
        // The static local player is cleared before OnDestroy, so it no longer points at this
        // body.
        Player.m_localPlayer = null;
        PluginHost.Send(plugin, "OnDestroy");
        Assert.Equal(ServiceState.Disabled, Api.GetState("player-pose")); // "crouching" is required
        Assert.Equal(ServiceState.Degraded, Api.GetState("motion")); // its missing parameters are optional
        Assert.Equal("disabled", ReportedState("player-pose"));
    }
}
