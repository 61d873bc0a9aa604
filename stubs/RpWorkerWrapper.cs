// Stand-in for RpWorkerWrapper, the worker router's interfaces (a host program): the calls the
// router makes on a worker component, and the callback through which the component reports back.
namespace RpWorkerWrapper
{
    /// <summary>
    /// The router's callback; a component gets it through WorkerWrapperCallback.
    /// </summary>
    public interface IWorkerCB
    {
        /// <summary>
        /// Reports that the component has finished a task of an order.
        /// </summary>
        void TaskComplete(int nOrderID, string bstrTaskName, bool bSuccess, int reason, bool bWriteXml);
    }

    public interface IWorkerComponent
    {
        void InitComponent(string bstrInitString);
        void DoTask(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason);
        object WorkerWrapperCallback { get; set; }
        void NotifyTaskInfo(int nOrderID, string bstrTaskName, string bstrTaskInfo);
        void QuitTask(int nOrderID, string bstrTaskName, bool bStopImmediately);
    }

    public interface IWorkerComponent2 : IWorkerComponent
    {
        void DoTask2(int nOrderID, string bstrTaskName, int nPriority, out bool bWorkingAsync, out bool bSuccess, out int reason);
        void ChangeOrderPriority(int nOrderID, int nNewPriority);
    }
}
