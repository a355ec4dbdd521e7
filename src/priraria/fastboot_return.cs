namespace priraria
{
    /// <summary>
    /// What one fastboot run gave: its stdout and stderr together, and its exit code.
    /// </summary>
    public class fastboot_return
    {
        public string output = "";
        public int exitCode = 0;
    }
}
