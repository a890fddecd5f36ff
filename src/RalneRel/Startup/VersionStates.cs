/*
 * Version-check results; the tests expect CheckUpdate to return true for NeedFirstInstall and
 * NeedUpdate.
 */
namespace CalriZo.GalsaTra.Updater
{
    public enum VersionStates
    {
        Error,
        NeedFirstInstall,
        NeedUpdate,
        Newest
    }
}
