/*
 * Checks the app's dependency-injection wiring and the licence trial. The first test resolves,
 * from a single scope, every type the container reports as a service in three assemblies, then
 * every property type that app components receive through [Inject]. The second test removes the
 * shared and per-user licence files and steps through locked, trial started and trial used up.
 * Afterwards it puts back whatever shared file existed before.
 */
using System.Reflection;
using HL7Insight.App;
using HL7Insight.App.Services;
using HL7Insight.Core.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace HL7Insight.Tests;

public class AppStartTests
{
    [Fact]
    public void Container_resolves_every_registered_service_and_every_page_injection()
    {
        // A scope is used so scoped registrations can be resolved as well as singletons.
        using var scope = TestApp.Services.CreateScope();
        // IServiceProviderIsService answers whether a type is registered without constructing it,
        // so the scan does not resolve anything it only checks.
        var isService = scope.ServiceProvider.GetRequiredService<IServiceProviderIsService>();
        var assemblies = new[] { typeof(MauiProgram).Assembly, typeof(Data.HL7InsightDbContext).Assembly, typeof(PaidFeatures).Assembly };
        // Open generic definitions are skipped because they cannot be resolved directly, only
        // their closed forms.
        var registered = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => !t.IsGenericTypeDefinition && isService.IsService(t)).ToList();
        // Checking for one known service confirms the scan actually found the app's registrations.
        Assert.Contains(typeof(ResubmitService), registered);
        foreach (var type in registered)
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));

        // Properties are read with non-public binding too, and Distinct resolves each injected
        // type once, however many components ask for it.
        var injected = typeof(MauiProgram).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.GetCustomAttribute<InjectAttribute>() is not null)
            .Select(p => p.PropertyType).Distinct().ToList();
        Assert.NotEmpty(injected);
        // A circuit starts its NavigationManager before any component asks for it.
        ((Microsoft.AspNetCore.Components.Routing.IHostEnvironmentNavigationManager)scope.ServiceProvider
            .GetRequiredService<NavigationManager>()).Initialize("http://127.0.0.1/", "http://127.0.0.1/workspaces");
        // NavigationManager has already been initialised above with a base URI ending in "/" and a
        // current URI under it, so resolving it here does not fail.
        foreach (var type in injected)
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
    }

    [Fact]
    public void Paid_feature_is_locked_until_the_one_trial_starts()
    {
        // Machine-wide licence path, shared by all users of the machine.
        var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvdaVio", "HealthFlow7", "license.json");
        var settings = TestApp.Get<AppSettingsService>();
        var perUser = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "license.json");
        // The existing shared file is kept in memory so the finally block can restore it.
        var before = File.Exists(shared) ? File.ReadAllBytes(shared) : null;
        try
        {
            // Both licence files are removed so LicenseService starts with no licence and an
            // unused trial.
            File.Delete(shared);
            File.Delete(perUser);
            var license = new LicenseService(settings);
            Assert.False(license.IsUnlocked(PaidFeature.Compare));
            Assert.True(license.TrialAvailable);

            Assert.True(license.StartTrial());
            Assert.True(license.IsUnlocked(PaidFeature.Compare));
            Assert.Equal(LicenseTier.Trial, license.Tier);

            // A second StartTrial is refused. A fresh LicenseService over the same settings also
            // reports no trial, so the used trial outlasts the instance that started it.
            Assert.False(license.StartTrial());
            Assert.False(new LicenseService(settings).TrialAvailable);
        }
        finally
        {
            // If no shared file existed before, any file left by the test is removed.
            if (before is not null) File.WriteAllBytes(shared, before);
            else File.Delete(shared);
        }
    }
}
