// Stand-in for the maker's framework (TalmeRo.Interop.DataObjects): the items selected for a drag.
using System;
using System.Collections.Generic;

namespace TalmeRo.Interop.DataObjects
{
    public interface ISelectedItem
    {
        string FileName { get; }

        string SourceFileName { get; }

        DateTime WriteTime { get; }

        long FileSize { get; }
    }

    public interface ISelectedItemCollection
    {
        IEnumerable<ISelectedItem> SelectedItemMessages { get; }

        string SelectedItemCollectionAsText { get; }
    }
}
