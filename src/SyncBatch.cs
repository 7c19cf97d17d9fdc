/*
 * Holds a named batch of SyncItem objects with a source and a total, exposed through plain getter
 * and setter pairs that do no checks.
 */
using System.Collections.Generic;

public sealed class SyncBatch
{
    private string _name;
    private string _source;
    private long _total;
    /// <summary>
    /// Starts as null until SetItems is called; GetItems hands back the stored list itself, so
    /// changes made through it show up in this batch.
    /// </summary>
    private List<SyncItem> _items;

    public string GetName()
    {
        return _name;
    }

    public void SetName(string value)
    {
        _name = value;
    }

    public string GetSource()
    {
        return _source;
    }

    public void SetSource(string value)
    {
        _source = value;
    }

    public long GetTotal()
    {
        return _total;
    }

    public void SetTotal(long value)
    {
        _total = value;
    }

    public List<SyncItem> GetItems()
    {
        return _items;
    }

    public void SetItems(List<SyncItem> value)
    {
        _items = value;
    }
}
