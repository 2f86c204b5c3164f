/*
 * Marks a handler class with the single task tag it serves. AttributeUsage restricts it to
 * classes.
 */
using System;

namespace JalviNo.eShop.BaseLib
{
    /// <summary>
    /// 标记handler处理的任务标签,如[Task("mail")]
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TaskAttribute : Attribute
    {
        public TaskAttribute(string tagName)
        {
            TagName = tagName;
        }

        /// <summary>
        /// handler处理的任务标签
        /// </summary>
        public string TagName { get; }
    }
}
