// Stand-in for the Windows Update agent's COM library (WUApiLib): it reports no update history.
using System;

namespace WUApiLib
{
    public interface IUpdateHistoryEntry
    {
        DateTime Date { get; }
    }

    public interface IUpdateHistoryEntryCollection
    {
        IUpdateHistoryEntry this[int a_index] { get; }
    }

    public interface IUpdateSearcher
    {
        int GetTotalHistoryCount();

        IUpdateHistoryEntryCollection QueryHistory(int a_start, int a_count);
    }

    public interface IUpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
    }

    public class UpdateSession : IUpdateSession, IUpdateSearcher, IUpdateHistoryEntryCollection
    {
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return this;
        }

        public int GetTotalHistoryCount()
        {
            return 0;
        }

        public IUpdateHistoryEntryCollection QueryHistory(int a_start, int a_count)
        {
            return this;
        }

        public IUpdateHistoryEntry this[int a_index]
        {
            // Every index throws, since this stub's history is always empty.
            get { throw new ArgumentOutOfRangeException("a_index"); }
        }
    }
}
