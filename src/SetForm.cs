namespace Zimu
{
    /// <summary>
    /// Holds the shared memory that the caption overlay reads.
    /// </summary>
    public class SetForm
    {
        public static SharedMemory sharedMemory = new SharedMemory("zimu_caption");
    }
}
