/*
 * Stand-in for the MAUI controls the app's start pieces use: an Application that makes a Window, the Window's
 * Page, and a ContentPage whose Content is a View (the BlazorWebView).
 */
namespace Microsoft.Maui
{
    public interface IActivationState { }
}

namespace Microsoft.Maui.Controls
{
    public class Application
    {
        protected internal virtual Window CreateWindow(IActivationState? activationState) =>
            throw new NotImplementedException("The app's Application overrides CreateWindow.");
    }

    public class Window
    {
        public Window() { }
        public Window(Page page) { Page = page; }
        public Page? Page { get; set; }
    }

    public class Page { }

    public class View { }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }
}
