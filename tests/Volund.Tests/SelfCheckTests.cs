/*
 * Runs the self-check against the loaded assemblies with one method taken off one type. It then
 * checks that growth is disabled while admin-list-guard stays available. WithoutMember passes
 * every query to a view of the loaded assemblies. For the named type only, it removes the methods
 * with the given name from the view it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Checking;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>The self-check over the loaded host assemblies, with one host member taken away.</summary>
[Collection("plug-in")]
public class SelfCheckTests
{
    /// <summary>The loaded assemblies, less one method of one type.</summary>
    private sealed class WithoutMember(string type, string member) : IMetadataView
    {
        private readonly ReflectionView _loaded = ReflectionView.FromLoadedAssemblies();

        public bool HasAssembly(string assembly) => _loaded.HasAssembly(assembly);

        public TypeView FindType(string assembly, string canonicalName)
        {
            TypeView view = _loaded.FindType(assembly, canonicalName);
            // Each lookup of the named type returns a view without those methods, and other types
            // and assemblies pass through unchanged.
            if (view != null && canonicalName == type) view.Methods.RemoveAll(m => m.Name == member);
            return view;
        }

        public IReadOnlyList<string> FindTypesBySimpleName(string assembly, string simpleName) => _loaded.FindTypesBySimpleName(assembly, simpleName);

        public bool? TypeUsesString(string assembly, string canonicalType, string literal) => _loaded.TypeUsesString(assembly, canonicalType, literal);
    }

    [Fact]
    public void AMissingRequiredMemberDisablesOnlyItsService()
    {
        typeof(Plant).ToString(); // the host game's assembly is loaded
        var check = new SelfCheck(Catalog.Main, _ => { }, _ => { });
        CheckReport report = check.Run(new WithoutMember("Plant", "TimeSincePlanted"), new GameIdentity());

        // Each service id must appear exactly once in the report, since Single throws otherwise.
        ServiceState State(string id) => report.Services.Single(s => s.Service == id).State;
        Assert.Equal(ServiceState.Disabled, State("growth"));
        Assert.Equal(ServiceState.Available, State("admin-list-guard"));
        Assert.Contains(report.Results, r => r.Entry.Id == "growth.plant-age" && r.IsFailure);
    }
}
