using System;

namespace JalviNo.eShop.BaseLib
{
    /// <summary>
    /// 一个后台任务:由attrTag对应的handler处理,以tid为名备份为加密的dat文件
    /// </summary>
    public class WorkTask
    {
        #region [ constructor ]

        /// <summary>
        /// 新任务获得唯一的tid与按文本排序即按时间排序的创建时间戳
        /// </summary>
        public WorkTask()
        {
            tid = Guid.NewGuid().ToString("N");
            timeStamp = DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        #endregion

        #region [ properties ]

        /// <summary>
        /// 任务Id,也是备份文件名
        /// </summary>
        public string tid { get; set; }
        /// <summary>
        /// 创建时间戳
        /// </summary>
        public string timeStamp { get; set; }
        /// <summary>
        /// 处理该任务的handler的标签
        /// </summary>
        public string attrTag { get; set; }
        /// <summary>
        /// 任务数据
        /// </summary>
        public string data { get; set; }
        /// <summary>
        /// 已尝试次数
        /// </summary>
        public int tryCount { get; set; }
        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int maxTry { get; set; }
        /// <summary>
        /// 是否来自持久化数据
        /// </summary>
        public bool isFromPersistence { get; set; }

        #endregion
    }
}
