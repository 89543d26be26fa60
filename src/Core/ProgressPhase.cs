/*
 * Tags progress reports with the stage they describe, such as hashing.
 */
namespace SolvaTro.Core
{
    public enum ProgressPhase
    {
        Hashing,
        Copying,
        Downloading,
        Applying,
        SelfUpdate,
    }
}
