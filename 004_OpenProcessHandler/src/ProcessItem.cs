namespace OpenProcessHandler
{
    /// <summary>
    /// Pairs a process with the ID of its parent process.
    /// </summary>
    internal class ProcessItem<TProcess, TParentID>
    {
        public TProcess Process { get; private set; }

        public TParentID ParentID { get; private set; }

        public ProcessItem(TProcess process, TParentID parentID)
        {
            this.Process = process;
            this.ParentID = parentID;
        }
    }
}
