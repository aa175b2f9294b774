namespace Platform.Utility
{
    /// <summary>
    /// The console the logging backend echoes to.
    /// </summary>
    public static class Console
    {
        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }
    }
}
