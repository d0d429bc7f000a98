namespace RenneTor
{
    /// <summary>
    /// Tells the registered assemblies in which kind of application they run.
    /// </summary>
    public static class EngineApp
    {
        public enum ApplicationTypeEnum
        {
            Simulation,
            Editor,
        }

        public static ApplicationTypeEnum ApplicationType { get; set; }
    }
}
