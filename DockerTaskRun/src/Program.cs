namespace DockerTaskRun
{
    /// <summary>
    /// Container entry: runs one task configured by environment variables.
    /// </summary>
    class Program
    {
        static Task<int> Main(string[] args)
        {
            return taskLib.DockerProgram.Main(args, dbMngLib.Utils.IsFRCOnly());
        }
    }
}
