
/// <summary>
/// Entry class holds no state; all work goes to TorveTorApp.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // Command-line args are never passed on to the app.
        new TorveTor.TorveTorApp().Execute();
    }
}
