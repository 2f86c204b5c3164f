namespace JalviNo.eShop.BaseLib
{
    /// <summary>
    /// 任务处理handler,用TaskAttribute标记其处理的标签
    /// </summary>
    public interface ITaskHandler
    {
        /// <summary>
        /// 处理任务,完成时返回true
        /// </summary>
        bool exec(WorkTask task);
    }
}
