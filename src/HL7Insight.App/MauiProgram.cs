/*
 * Builds the app's service container and starts background work. It registers the Blazor WebView
 * host, MudBlazor, settings, state, repositories and analysis services, all as singletons, so each
 * is shared for the app's lifetime. The database context factory gets its provider and connection
 * string through AppDbContextConfigurer, which reads them from AppSettingsService. After the
 * container is built, database initialization and licence revalidation start without being
 * awaited.
 */
using CommunityToolkit.Maui;
using MudBlazor.Services;
using HL7Insight.App.Services;
using HL7Insight.App.Services.Ai;
using HL7Insight.Core.Ai;
using HL7Insight.Data;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// Redirect WebView2 user-data (network cache etc.) into a per-app
		// folder under the app data directory.
		Environment.SetEnvironmentVariable(
			"WEBVIEW2_USER_DATA_FOLDER",
			Path.Combine(FileSystem.AppDataDirectory, "WebView2"));

		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
			});

		builder.Services.AddMauiBlazorWebView();
		builder.Services.AddMudServices();

		builder.Services.AddSingleton<AppSettingsService>();
		builder.Services.AddSingleton<AppState>();
		builder.Services.AddSingleton<JobRunner>();
		builder.Services.AddSingleton<LicenseService>();
		builder.Services.AddSingleton<IDbContextConfigurer>(sp => new AppDbContextConfigurer(sp.GetRequiredService<AppSettingsService>()));
		// The factory is registered as a singleton so that the singleton repositories below can
		// take it as a dependency.
		builder.Services.AddDbContextFactory<HL7InsightDbContext>((sp, options) =>
		{
			sp.GetRequiredService<IDbContextConfigurer>().Configure(options);
		}, ServiceLifetime.Singleton);
		builder.Services.AddSingleton<DatabaseInitializer>();

		builder.Services.AddSingleton<WorkspaceRepository>();
		builder.Services.AddSingleton<MessageRepository>();
		builder.Services.AddSingleton<StatsRepository>();
		builder.Services.AddSingleton<BaselineRepository>();
		builder.Services.AddSingleton<ComparisonRepository>();
		builder.Services.AddSingleton<RegressionRepository>();
		builder.Services.AddSingleton<SavedSearchRepository>();
		builder.Services.AddSingleton<ResubmitHistoryRepository>();
		builder.Services.AddSingleton<WorkspaceStatsService>();

		builder.Services.AddSingleton<ConfiguredAiService>();
		// The interface resolves to the same ConfiguredAiService instance, so code that asks for
		// IAiService and code that asks for the concrete type share one object and its state.
		builder.Services.AddSingleton<IAiService>(sp => sp.GetRequiredService<ConfiguredAiService>());
		builder.Services.AddSingleton<DocumentationService>();
		builder.Services.AddSingleton<ImportService>();
		builder.Services.AddSingleton<SearchService>();
		builder.Services.AddSingleton<DiagnosisService>();
		builder.Services.AddSingleton<CompareService>();
		builder.Services.AddSingleton<AnomalyService>();
		builder.Services.AddSingleton<MllpService>();
		builder.Services.AddSingleton<ResubmitService>();
		builder.Services.AddSingleton<RegressionService>();

		// Both background tasks below resolve services, so they can only start once the container
		// is built.
		var app = builder.Build();

		// Fire the initializer asynchronously so it does not block startup.
		_ = app.Services.GetRequiredService<DatabaseInitializer>().InitializeAsync();

		// Revalidate the license in the background — never blocks startup.
		_ = app.Services.GetRequiredService<LicenseService>().RevalidateAsync();

		return app;
	}
}

/// <summary>
/// Adapts AppSettingsService to IDbContextConfigurer. Kind and ConnectionString read the settings
/// each time they are accessed. Configure passes the builder to a configurer that the settings
/// service creates on each call.
/// </summary>
internal sealed class AppDbContextConfigurer : IDbContextConfigurer
{
	private readonly AppSettingsService _settings;
	public AppDbContextConfigurer(AppSettingsService settings) { _settings = settings; }
	public DbProviderKind Kind => _settings.Current.Provider;
	public string ConnectionString => _settings.ActiveConnectionString;
	public void Configure(Microsoft.EntityFrameworkCore.DbContextOptionsBuilder builder) => _settings.CreateConfigurer().Configure(builder);
}
