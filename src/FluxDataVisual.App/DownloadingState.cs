/*
 * Lists the states a device data download can end in.
 */
namespace FluxDataVisual.App
{
    /// <summary>
    /// 下载数据的结果
    /// </summary>
    public enum DownloadingState
    {
        Idle,
        Success,
        Failed,
        NotCompleted,
        NoData
    }
}
