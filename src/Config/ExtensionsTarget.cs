/*
 * Maps each CalreZoConfig.Target value to a display string for logging, with a fallback text for
 * any value that is neither Test nor Production.
 */
namespace QuataDor.Config
{
    public static class ExtensionsTarget
    {
        public static string GetValue(this CalreZoConfig.Target target) // this gives you an extension
        {
            switch (target)
            {
                case CalreZoConfig.Target.Test:
                    return "Test";
                case CalreZoConfig.Target.Production:
                    return "Production";
                default:
                    return "Inconnu";
            }
        }
    }
}
