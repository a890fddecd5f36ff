/*
 * Enumerates the updater's action stages, from NotInited through UpdateDownloading.
 */
namespace CalriZo.GalsaTra.Updater
{
    public enum ActionStates
    {
        NotInited,
        CheckingVersionState,
        ReadyToStart,
        MakingDiffStructure,
        IdelForUpdate,
        UpdateCheckingFiles,
        UpdateDownloading
    }
}
