// Stand-in for FiveM's CitizenFX.Core (see the README): the screen calls, recorded as readable
// lines in place of a renderer.
namespace CitizenFX.Core.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500)
        {
            Simulation.Record("subtitle \"" + message + "\" for " + duration + " ms");
        }
    }
}
