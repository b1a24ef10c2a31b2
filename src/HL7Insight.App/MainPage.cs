/*
 * The window's page: a BlazorWebView that loads wwwroot/index.html and mounts Components.Routes
 * at #app.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace HL7Insight.App;

public class MainPage : ContentPage
{
	public MainPage()
	{
		var view = new BlazorWebView { HostPage = "wwwroot/index.html", StartPath = "/workspaces" };
		view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
		view.RootComponents.Add(new RootComponent { Selector = "head::after", ComponentType = typeof(Microsoft.AspNetCore.Components.Web.HeadOutlet) });
		Content = view;
	}
}
