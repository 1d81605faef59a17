// Each part of the example is a static class of its own in this folder; Main runs them in turn.
namespace GnollHackExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            RecordsExample.Run();
            EssentialsExample.Run();
            PageNavigationExample.Run();
            RadialExample.Run(args.Length > 0 ? args[0] : null);
            return 0;
        }
    }
}
