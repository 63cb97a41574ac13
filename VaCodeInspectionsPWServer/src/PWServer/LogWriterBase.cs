/*
 * Declares an abstract threaded task whose subclasses must implement writing a given task,
 * optionally flushing.
 */
namespace TelvoVan.VaCodeInspections.PWServer
{
    internal abstract class LogWriterBase : ThreadedTask
    {
        internal abstract void Write(TaskBase task, bool flush);

        protected LogWriterBase()
        {
        }
    }
}
