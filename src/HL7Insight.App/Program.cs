/*
 * Entry point: builds the app's container and runs it.
 */
namespace HL7Insight.App;

public static class Program
{
	public static void Main() => MauiProgram.CreateMauiApp().Run();
}
