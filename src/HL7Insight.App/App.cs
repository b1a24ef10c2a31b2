/*
 * The MAUI application: its one window holds MainPage, whose BlazorWebView shows the Blazor UI.
 */
namespace HL7Insight.App;

public class App : Application
{
	protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}
