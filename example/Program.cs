using System;
using System.Threading;

namespace JalviNo.eShop.BaseLib.Example
{
    /// <summary>
    /// Writes each task's data to the console.
    /// </summary>
    [Task("echo")]
    public class EchoHandler : ITaskHandler
    {
        /// <summary>
        /// Counts down the texts still to be written.
        /// </summary>
        public static CountdownEvent Pending;

        public bool exec(WorkTask task)
        {
            Console.WriteLine(task.data);
            Pending.Signal();
            return true;
        }
    }

    /// <summary>
    /// Example.exe &lt;store folder&gt; &lt;text&gt;...: runs one task per text through the task center.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <store folder> <text>...");
                return 1;
            }
            EchoHandler.Pending = new CountdownEvent(args.Length - 1);
            WorkTaskCenter center = WorkTaskCenter.Instance
                .setDbRoot(args[0])
                .registLogger(log => Console.WriteLine(log))
                .registTaskHander(new EchoHandler());
            center.start();
            for (int i = 1; i < args.Length; i++)
            {
                center.addTask(new WorkTask { attrTag = "echo", data = args[i], maxTry = 0 });
            }
            EchoHandler.Pending.Wait();
            center.End();
            return 0;
        }
    }
}
